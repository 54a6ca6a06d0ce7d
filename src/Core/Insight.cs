/*
 * Turns a JSON object into an immutable Insight record by switching on its "shape" string. Each
 * shape fills one payload (stat, sentence, series or list rows) and leaves the others null. A
 * missing required property makes GetProperty throw KeyNotFoundException, and a required string
 * that is JSON null throws JsonException naming the field. Optional fields fall back to null or an
 * empty dictionary, and nested parts go to InsightPart.FromElement.
 */
using System.Text.Json;

namespace NorneVik.Core;

public sealed record Insight(
    string Id,
    InsightShape Shape,
    InsightStat? Stat = null,
    InsightSentence? Sentence = null,
    InsightSeries? Series = null,
    IReadOnlyList<InsightRow>? Rows = null)
{
    public static Insight FromElement(JsonElement e)
    {
        string id = e.GetProperty("id").GetString() ?? throw new JsonException("id");
        // A null or unrecognised shape falls through to default, which reads the property again
        // only to build the error message.
        switch (e.GetProperty("shape").GetString())
        {
            case "stat":
            {
                double value = e.GetProperty("value").GetDouble();
                string unit = e.GetProperty("unit").GetString() ?? throw new JsonException("unit");
                return new Insight(id, InsightShape.Stat, Stat: new InsightStat(
                    value, unit,
                    OptionalDouble(e, "previous"),
                    OptionalDouble(e, "best"),
                    OptionalString(e, "ref")));
            }
            case "sentence":
            {
                string template = e.GetProperty("template").GetString()
                    ?? throw new JsonException("template");
                string text = e.GetProperty("text").GetString()
                    ?? throw new JsonException("text");
                return new Insight(id, InsightShape.Sentence, Sentence: new InsightSentence(
                    template, text, Parts(e.GetProperty("parts"))));
            }
            case "series":
            {
                // A null entry in keys becomes an empty string rather than throwing, unlike the
                // other required strings.
                var keys = e.GetProperty("keys").EnumerateArray()
                    .Select(k => k.GetString() ?? "").ToArray();
                // Each point's values object becomes a dictionary, and a JSON null is kept as a
                // null entry, so {"a":1,"b":null} gives a=1 and b=null.
                var points = e.GetProperty("points").EnumerateArray().Select(p =>
                    new InsightSeries.Point(
                        p.GetProperty("x").GetString() ?? throw new JsonException("x"),
                        p.GetProperty("values").EnumerateObject()
                            .ToDictionary(v => v.Name,
                                v => v.Value.ValueKind == JsonValueKind.Null
                                    ? null : (double?)v.Value.GetDouble()))).ToArray();
                return new Insight(id, InsightShape.Series,
                    Series: new InsightSeries(keys, points));
            }
            case "list":
            {
                var rows = e.GetProperty("rows").EnumerateArray().Select(r =>
                    new InsightRow(
                        r.GetProperty("id").GetString() ?? throw new JsonException("row id"),
                        r.GetProperty("label").GetString() ?? throw new JsonException("label"),
                        r.GetProperty("value").GetDouble(),
                        OptionalString(r, "group"),
                        r.TryGetProperty("detail", out var d)
                            && d.ValueKind == JsonValueKind.Object
                                ? Parts(d) : new Dictionary<string, InsightPart>())).ToArray();
                return new Insight(id, InsightShape.List, Rows: rows);
            }
            default:
                throw new JsonException("unknown shape " + e.GetProperty("shape").GetString());
        }
    }

    /// <summary>
    /// A property that is missing or not a number gives null, so "previous":"3" yields null instead
    /// of throwing.
    /// </summary>
    private static double? OptionalDouble(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble() : null;

    private static string? OptionalString(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// JSON allows repeated property names, and a repeated name here makes ToDictionary throw
    /// ArgumentException.
    /// </summary>
    private static IReadOnlyDictionary<string, InsightPart> Parts(JsonElement e) =>
        e.EnumerateObject().ToDictionary(p => p.Name, p => InsightPart.FromElement(p.Value));
}

public sealed record InsightStat(
    double Value,
    string Unit,
    double? Previous = null,
    double? Best = null,
    string? Ref = null);

public sealed record InsightSentence(
    string Template,
    string Text,
    IReadOnlyDictionary<string, InsightPart> Parts);

public sealed record InsightSeries(
    IReadOnlyList<string> Keys,
    IReadOnlyList<InsightSeries.Point> Points)
{
    /// <summary>
    /// X is the point's label, and Values maps series keys to optional numbers.
    /// </summary>
    public sealed record Point(string X, IReadOnlyDictionary<string, double?> Values);
}
