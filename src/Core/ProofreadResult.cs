using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorneVik.Core;

/// <summary>
/// The structured outcome of a proofread, as read from the wire.
/// </summary>
/// <param name="Language">The reply's language; "en" when absent.</param>
/// <param name="Corrected">The whole text corrected, or null when the wire has none.</param>
/// <param name="Tip">The one headline fix, or null when the wire has none.</param>
/// <param name="Also">Secondary fixes. May be empty.</param>
/// <param name="Clean">True when the wire marks the proofread as clean.</param>
public sealed record ProofreadResult(
    string Language, string? Corrected, CoachTip? Tip, IReadOnlyList<CoachAside> Also,
    bool Clean)
{
    /// <summary>This result as the shared tip-or-clean-bill shape, for the code
    /// paths that do not care which it is (history rows, session totals).</summary>
    public CoachResult Findings => new(Language, Tip, Also);

    /// <summary>
    /// Lenient reader: every field that is missing or of the wrong kind falls back to a default, so
    /// a partial reply still yields a result.
    /// </summary>
    public static ProofreadResult FromElement(JsonElement root)
    {
        // A missing or non-string language becomes "en", so Language is never null.
        var language = root.TryGetProperty("language", out var lang) && lang.ValueKind == JsonValueKind.String
            ? lang.GetString()! : "en";
        var corrected = root.TryGetProperty("corrected", out var corr) && corr.ValueKind == JsonValueKind.String
            ? corr.GetString() : null;
        // A tip that is present but not an object is treated as absent rather than thrown on.
        var tip = root.TryGetProperty("tip", out var t) && t.ValueKind == JsonValueKind.Object
            ? CoachTipConverter.FromElement(t) : null;
        // Each array item goes to the aside reader, which throws when an item lacks before or
        // after, so one malformed aside fails the whole result.
        var also = root.TryGetProperty("also", out var alsoEl) && alsoEl.ValueKind == JsonValueKind.Array
            ? alsoEl.EnumerateArray().Select(CoachAsideConverter.FromElement).ToArray()
            : Array.Empty<CoachAside>();
        // Only a literal JSON true counts; false, a string "true", or absence all give false.
        var clean = root.TryGetProperty("clean", out var c) && c.ValueKind == JsonValueKind.True;
        return new ProofreadResult(language, corrected, tip, also, clean);
    }
}

/// <summary>
/// A <see cref="CoachTip"/> on the proofread wire: the shared <c>kind /
/// score / headline / explanation / alternatives</c> shape, plus the quoted
/// <c>before</c>/<c>after</c> span pair and the verbatim <c>form</c> enum.
/// </summary>
public sealed class CoachTipConverter : JsonConverter<CoachTip>
{
    public override CoachTip Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        // The reader is buffered into a document so that fields can be looked up in any order, not
        // just the order they arrive in.
        using var doc = JsonDocument.ParseValue(ref reader);
        return FromElement(doc.RootElement);
    }

    /// <summary>
    /// Reads every field, including the <c>before</c>/<c>after</c> span, form and
    /// target, from the tip object itself.
    /// </summary>
    public static CoachTip FromElement(JsonElement e)
    {
        // A kind that is present but not a string makes GetString throw; only absence is passed on
        // as null.
        var kind = CoachKindInfo.Parse(e.TryGetProperty("kind", out var kEl) ? kEl.GetString() : null);
        // A non-numeric score is passed as null for Clamp to settle; a number outside the Int32
        // range or with a fraction throws in GetInt32.
        var score = CoachTip.Clamp(e.TryGetProperty("score", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : null);
        // Unlike the other fields, before and after are required: GetProperty throws when either
        // is missing.
        var before = e.GetProperty("before").GetString() ?? "";
        var after = e.GetProperty("after").GetString() ?? "";
        // A JSON null headline or explanation becomes the empty string, since a tip always carries
        // both.
        var headline = e.TryGetProperty("headline", out var h) ? (h.GetString() ?? "") : "";
        var explanation = e.TryGetProperty("explanation", out var x) ? (x.GetString() ?? "") : "";
        // A null inside alternatives is kept as an empty string, so the count of alternatives
        // matches the wire.
        var alts = e.TryGetProperty("alternatives", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(v => v.GetString() ?? "").ToArray() : Array.Empty<string>();
        // Form and target are read from the same element, so they survive a round trip through
        // Write.
        return new CoachTip(kind, score, before, after, headline, explanation, alts) { Form = BriefForms.Parse(e), Target = TargetOf(e) };
    }

    /// <summary>The dictionary query target, or null when absent/empty.</summary>
    internal static string? TargetOf(JsonElement e) =>
        e.TryGetProperty("target", out var t) && t.ValueKind == JsonValueKind.String && t.GetString() is { Length: > 0 } s ? s : null;

    /// <summary>
    /// Always writes headline, explanation and alternatives, even when empty; form and target only
    /// when set.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, CoachTip v, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("kind", CoachKindInfo.WireValue(v.Kind));
        writer.WriteNumber("score", v.Score);
        writer.WriteString("before", v.Before);
        writer.WriteString("after", v.After);
        writer.WriteString("headline", v.Headline);
        writer.WriteString("explanation", v.Explanation);
        writer.WriteStartArray("alternatives");
        foreach (var alt in v.Alternatives) writer.WriteStringValue(alt);
        writer.WriteEndArray();
        if (v.Form is { } form) writer.WriteString("form", BriefForms.WireValue(form));
        if (v.Target is { } target) writer.WriteString("target", target);
        writer.WriteEndObject();
    }
}

/// <summary>A <see cref="CoachAside"/> on the proofread wire — the same span
/// shape as <see cref="CoachTipConverter"/>, but headline/explanation may be null.</summary>
public sealed class CoachAsideConverter : JsonConverter<CoachAside>
{
    public override CoachAside Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        return FromElement(doc.RootElement);
    }

    /// <summary>
    /// Same span rules as the tip reader, but a missing or non-string headline or explanation stays
    /// null instead of becoming empty.
    /// </summary>
    public static CoachAside FromElement(JsonElement e)
    {
        var kind = CoachKindInfo.Parse(e.TryGetProperty("kind", out var kEl) ? kEl.GetString() : null);
        var score = CoachTip.Clamp(e.TryGetProperty("score", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : null);
        return new CoachAside(
            kind, score,
            e.GetProperty("before").GetString() ?? "",
            e.GetProperty("after").GetString() ?? "",
            e.TryGetProperty("headline", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString() : null,
            e.TryGetProperty("explanation", out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() : null) { Form = BriefForms.Parse(e), Target = CoachTipConverter.TargetOf(e) };
    }

    public override void Write(Utf8JsonWriter writer, CoachAside v, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("kind", CoachKindInfo.WireValue(v.Kind));
        writer.WriteNumber("score", v.Score);
        writer.WriteString("before", v.Before);
        writer.WriteString("after", v.After);
        // Null headline and explanation are left out rather than written as JSON null, which the
        // reader treats the same way.
        if (v.Headline is not null) writer.WriteString("headline", v.Headline);
        if (v.Explanation is not null) writer.WriteString("explanation", v.Explanation);
        if (v.Form is { } form) writer.WriteString("form", BriefForms.WireValue(form));
        if (v.Target is { } target) writer.WriteString("target", target);
        writer.WriteEndObject();
    }
}
