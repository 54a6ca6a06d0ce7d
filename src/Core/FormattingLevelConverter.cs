using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorneVik.Core;

/// Reads and writes a formatting level as its wire string.
/// An unrecognized value still restores the default.
public sealed class FormattingLevelConverter : JsonConverter<FormattingLevel>
{
	public override FormattingLevel Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
	{
		// A number, null or other non-string token reads as null here instead of throwing, so it
		// also falls back to the default.
		string raw = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
		// Light is the fallback for any unknown or missing value.
		return FormattingLevelInfo.Parse(raw) ?? FormattingLevel.Light;
	}

	public override void Write(Utf8JsonWriter writer, FormattingLevel value, JsonSerializerOptions options) =>
		writer.WriteStringValue(FormattingLevelInfo.WireValue(value));
}
