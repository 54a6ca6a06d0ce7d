using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace NorneVik.Core;

/// <summary>
/// What the coach has shown, and what it has been told. Every change answers one number.
/// </summary>
[JsonConverter(typeof(TipLedgerConverter))]
public sealed class TipLedger : IEquatable<TipLedger>
{
    /// <summary>What a person does about one.</summary>
    public enum Outcome
    {
        /// <summary>Spoken to the user.</summary>
        Shown,
        /// <summary>Said it is not needed, or left it there.</summary>
        Dismissed,
        /// <summary>Did the thing it recommended.</summary>
        Acted,
        /// <summary>Already knew it, as an event of their own showed.</summary>
        Retired,
    }

    /// <summary>The protocol limit.</summary>
    public const int MaxDismissals = 2;

    /// <summary>The protocol limit.</summary>
    public const int MaxShowings = 3;

    /// <summary>History is kept for this many calendar days before rollover.</summary>
    public const int KeptDays = 7;

    /// <summary>The kinds that are retired, keyed by the wire string.</summary>
    public HashSet<string> Retired { get; } = new();

    /// <summary>Keyed by the wire string.</summary>
    public Dictionary<string, int> Dismissals { get; } = new();

    /// <summary>How many times each kind has been spoken.</summary>
    public Dictionary<string, int> Showings { get; } = new();

    /// <summary>Which kinds spoke on which day, calendar dates in the user's zone.</summary>
    public Dictionary<string, List<string>> ShownDays { get; } = new();

    /// <summary>When something was last spoken at all.</summary>
    public DateTimeOffset? LastShownAt { get; set; }

    /// <summary>The days an ambient kind spoke on, one entry per day at most.</summary>
    public List<string> AmbientDays { get; } = new();

    public static TipLedger Empty => new();

    /// <summary>Retired, either by the user or because dismissed twice.</summary>
    public bool IsRetired(ProTipId id) => Retired.Contains(ProTipIds.Wire(id));

    /// <summary>How many times a kind has been spoken, over its lifetime.</summary>
    public int ShowingsOf(ProTipId id) => Showings.TryGetValue(ProTipIds.Wire(id), out var n) ? n : 0;

    /// <summary>What has been shown today, in order. The coordinator's pacing input.</summary>
    public IReadOnlyList<string> ShownOn(string day) =>
        ShownDays.TryGetValue(day, out var shown) ? shown : Array.Empty<string>();

    /// <summary>An independent copy, so an update leaves this one as it was.</summary>
    public TipLedger Copy()
    {
        // Lists are copied item by item so that updating the copy never mutates the ledger it came
        // from.
        var copy = new TipLedger { LastShownAt = LastShownAt };
        copy.Retired.UnionWith(Retired);
        foreach (var (key, value) in Dismissals) copy.Dismissals[key] = value;
        foreach (var (key, value) in Showings) copy.Showings[key] = value;
        foreach (var (key, shown) in ShownDays) copy.ShownDays[key] = new List<string>(shown);
        copy.AmbientDays.AddRange(AmbientDays);
        return copy;
    }

    /// <summary>
    /// Stores and returns the new count; a missing key starts from zero, so the first bump gives 1.
    /// </summary>
    private static int Bump(Dictionary<string, int> map, string key) =>
        map[key] = (map.TryGetValue(key, out var n) ? n : 0) + 1;

    /// <summary>The pure update: the protocol's outcomes, nothing else changes.</summary>
    public TipLedger Applying(Outcome outcome, ProTipId id, TipNow now)
    {
        // Works on a copy, so the caller's ledger stays valid as the previous state.
        var next = Copy();
        var key = ProTipIds.Wire(id);
        switch (outcome)
        {
            case Outcome.Shown:
                var times = Bump(next.Showings, key);
                var def = TipRegistry.Def(id);

                // Exempt kinds are kept out of the daily budget: Click to open is retired
                // once shown, and should never come around again.
                if (def.BudgetExempt)
                {
                    // Exempt kinds leave no day history and do not set LastShownAt, so they never
                    // use up the daily budget or the gap.
                    next.Retired.Add(key);
                    break;
                }

                if (!next.ShownDays.TryGetValue(now.Today, out var shown))
                    next.ShownDays[now.Today] = shown = new List<string>();
                shown.Add(key);
                // Only counted showings move the 45-minute gap forward.
                next.LastShownAt = now.Date;

                // One per day, ambient only.
                if (def.Trigger.IsAmbient && !next.AmbientDays.Contains(now.Today))
                    next.AmbientDays.Add(now.Today);

                // The third showing retires the kind, so it can speak at most three times.
                if (times >= MaxShowings) next.Retired.Add(key);

                // Only the most recent days of history are kept; older ones are dropped.
                foreach (var old in next.ShownDays.Keys.OrderBy(d => d, StringComparer.Ordinal)
                                                     .SkipLast(KeptDays).ToArray())
                    next.ShownDays.Remove(old);

                // Ambient history is rolled at the same horizon.
                var ambient = next.AmbientDays.OrderBy(d => d, StringComparer.Ordinal)
                                              .TakeLast(KeptDays).ToArray();
                next.AmbientDays.Clear();
                next.AmbientDays.AddRange(ambient);
                break;

            case Outcome.Dismissed:
                // The second dismissal retires the kind; the first only counts.
                if (Bump(next.Dismissals, key) >= MaxDismissals) next.Retired.Add(key);
                break;

            case Outcome.Acted:
            case Outcome.Retired:
                next.Retired.Add(key);
                break;
        }
        return next;
    }

    public bool Equals(TipLedger? other) =>
        other is not null &&
        Retired.SetEquals(other.Retired) &&
        SameCounts(Dismissals, other.Dismissals) &&
        SameCounts(Showings, other.Showings) &&
        ShownDays.Count == other.ShownDays.Count &&
        ShownDays.All(kv => other.ShownDays.TryGetValue(kv.Key, out var shown) && shown.SequenceEqual(kv.Value)) &&
        LastShownAt == other.LastShownAt &&
        AmbientDays.SequenceEqual(other.AmbientDays);

    private static bool SameCounts(Dictionary<string, int> a, Dictionary<string, int> b) =>
        a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var n) && n == kv.Value);

    public override bool Equals(object? obj) => Equals(obj as TipLedger);

    /// <summary>
    /// Uses counts only, so equal ledgers hash equal; unequal ones may collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Retired.Count, Dismissals.Count, Showings.Count, ShownDays.Count);
}

/// <summary>
/// The ledger as one settings row, in the shape the protocol named: a set, two counts as
/// objects, history as days against names. Readers skip what they do not know.
/// </summary>
public sealed class TipLedgerConverter : JsonConverter<TipLedger>
{
    public override TipLedger Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var ledger = new TipLedger();
        // Anything other than a JSON object reads as an empty ledger rather than an error.
        if (JsonNode.Parse(ref reader) is not JsonObject root) return ledger;

        if (root["retired"] is JsonArray retired)
            foreach (var node in retired)
                if (StringOf(node) is { } s) ledger.Retired.Add(s);

        // Counts that are not integers are skipped, not treated as zero.
        Counts(root["dismissals"], ledger.Dismissals);
        Counts(root["showings"], ledger.Showings);

        if (root["shownDays"] is JsonObject days)
            foreach (var (day, node) in days)
            {
                var shown = new List<string>();
                if (node is JsonArray array)
                    foreach (var item in array) if (StringOf(item) is { } s) shown.Add(s);
                ledger.ShownDays[day] = shown;
            }

        // The time is stored as fractional Unix seconds and read back rounded to whole
        // milliseconds, so 1.2345 s becomes 1235 ms.
        if (root["lastShownAt"] is JsonValue value && value.TryGetValue<double>(out var seconds))
            ledger.LastShownAt = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(seconds * 1000));

        if (root["ambientDays"] is JsonArray ambient)
            foreach (var node in ambient) if (StringOf(node) is { } s) ledger.AmbientDays.Add(s);

        return ledger;
    }

    private static string? StringOf(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;

    private static void Counts(JsonNode? node, Dictionary<string, int> into)
    {
        if (node is not JsonObject obj) return;
        foreach (var (key, value) in obj)
            if (value is JsonValue v && v.TryGetValue<int>(out var n)) into[key] = n;
    }

    public override void Write(Utf8JsonWriter writer, TipLedger value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        writer.WriteStartArray("retired");
        // Written in ordinal order so identical ledgers serialize to identical bytes.
        foreach (var id in value.Retired.OrderBy(s => s, StringComparer.Ordinal)) writer.WriteStringValue(id);
        writer.WriteEndArray();

        WriteCounts(writer, "dismissals", value.Dismissals);
        WriteCounts(writer, "showings", value.Showings);

        writer.WriteStartObject("shownDays");
        foreach (var (day, shown) in value.ShownDays.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            writer.WriteStartArray(day);
            // The order of a day's shown kinds is preserved, because pacing and equality read it
            // in order.
            foreach (var id in shown) writer.WriteStringValue(id);
            writer.WriteEndArray();
        }
        writer.WriteEndObject();

        if (value.LastShownAt is { } at)
            writer.WriteNumber("lastShownAt", at.ToUnixTimeMilliseconds() / 1000.0);

        writer.WriteStartArray("ambientDays");
        foreach (var day in value.AmbientDays) writer.WriteStringValue(day);
        writer.WriteEndArray();

        writer.WriteEndObject();
    }

    // Sorted, so two documents that say the same are the same bytes.
    private static void WriteCounts(Utf8JsonWriter writer, string name, Dictionary<string, int> counts)
    {
        writer.WriteStartObject(name);
        foreach (var (key, n) in counts.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            writer.WriteNumber(key, n);
        writer.WriteEndObject();
    }
}
