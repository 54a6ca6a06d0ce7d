using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorneVik.Core;

/// <summary>
/// A next phrase to try saying, with its English rendering. The wire's optional
/// <c>role</c> field is kept when it is a string.
/// </summary>
public sealed record TryNext(
    [property: JsonPropertyName("said")] string Said,
    [property: JsonPropertyName("english")] string English,
    [property: JsonPropertyName("role")] string? Role = null)
{
    /// <summary>Parses one next-step object. Null unless both <c>said</c> and
    /// <c>english</c> are strings — a half-formed step is dropped, not normalised.</summary>
    public static TryNext? FromElement(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        if (!e.TryGetProperty("said", out var said) || said.ValueKind != JsonValueKind.String) return null;
        if (!e.TryGetProperty("english", out var english) || english.ValueKind != JsonValueKind.String) return null;
        // A role that is absent or not a string is read as null rather than failing the whole
        // step.
        var role = e.TryGetProperty("role", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
        // Both strings were type-checked above, so GetString cannot return null here.
        return new TryNext(said.GetString()!, english.GetString()!, role);
    }
}
