using System.Text.Json;

namespace NorneVik.Core;

/// <summary>
/// Mirrors the Swift `InsightRow`: one aggregated insight (a measured
/// tendency or a recurring correction) with the detail metadata the History
/// expand strip renders.
///
/// `Detail` values are deliberately loose — numbers, text and booleans mix in
/// one payload — so they decode into an `InsightPart`, which keeps a number as
/// a number, text as text, turns a boolean into 1/0 and rejects an
/// unrecognized value.
/// </summary>
public sealed record InsightRow(
    string Id, string Label, double Value, string Group,
    IReadOnlyDictionary<string, InsightPart> Detail);

/// <summary>
/// Number holds decoded numbers and booleans and String holds text. A detail value from FromElement
/// sets at most one of the two, and JSON null yields None with neither set.
/// </summary>
public readonly record struct InsightPart(double? Number, string String)
{
    /// <summary>
    /// A decimal number keeps its number, integral text keeps its text, and
    /// booleans become 1/0.
    /// </summary>
    public static InsightPart FromElement(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Number => new InsightPart(e.GetDouble(), null),
        JsonValueKind.String => new InsightPart(null, e.GetString()),
        JsonValueKind.Null => None,
        JsonValueKind.True => new InsightPart(1, null),
        JsonValueKind.False => new InsightPart(0, null),
        _ => throw new JsonException($"unexpected part {e.ValueKind}"),
    };

    /// <summary>
    /// The detail value as the History expand strip shows it: whole numbers as
    /// `3`, not `3.0`.
    /// </summary>
    public string? Text => String ?? (Number is { } n
        ? (Math.Round(n) == n
            ? ((long)n).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : n.ToString(System.Globalization.CultureInfo.InvariantCulture))
        : null);

    /// <summary>No number and no text.</summary>
    public static readonly InsightPart None = new(null, null);
}
