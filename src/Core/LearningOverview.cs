/*
 * Parses a learning overview from JSON bytes or text into an immutable record, with a lookup of
 * insights by id. Both Decode overloads parse a document and pass its root to FromElement, which
 * reads the two required fields and collects whichever insight entries decode.
 */
using System.Text.Json;

namespace NorneVik.Core;

public sealed record LearningOverview(
    bool BelowThreshold,
    int CoachedWords,
    IReadOnlyList<Insight> Insights)
{
    public Insight? Insight(string id) =>
        Insights.FirstOrDefault(i => i.Id == id);

    public static LearningOverview Decode(byte[] data)
    {
        using var doc = JsonDocument.Parse(data);
        return FromElement(doc.RootElement);
    }

    public static LearningOverview Decode(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return FromElement(doc.RootElement);
    }

    public static LearningOverview FromElement(JsonElement root)
    {
        // A non-object root is rejected here; a missing or wrongly typed required field below
        // throws from GetProperty or the getter instead.
        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException("overview is not an object");

        var below = root.GetProperty("belowThreshold").GetBoolean();
        var coached = root.GetProperty("coachedWords").GetInt32();

        var insights = new List<Insight>();
        // The insights list is optional: if it is absent or not an array, the overview has an
        // empty list.
        if (root.TryGetProperty("insights", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in list.EnumerateArray())
            {
                // The type is fully qualified because the record's own Insight method shadows the
                // type name here. An entry that fails with one of the caught exception types is
                // skipped, but any other exception still propagates.
                try { insights.Add(NorneVik.Core.Insight.FromElement(item)); }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { }
            }
        }

        return new LearningOverview(below, coached, insights);
    }
}
