/*
 * Defines the sidebar payload serialized with System.Text.Json: a threshold flag, a count of
 * coached words, habits still being worked on and habits already fixed. Each habit record carries
 * its JSON names and display-only helpers marked JsonIgnore.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace NorneVik.Core;

public sealed record LearningSidebarPayload(
    [property: JsonPropertyName("belowThreshold")] bool BelowThreshold,
    [property: JsonPropertyName("coachedWords")] int CoachedWords,
    [property: JsonPropertyName("workingOn")] IReadOnlyList<LearningSidebarPayload.Working> WorkingOn,
    [property: JsonPropertyName("fixed")] IReadOnlyList<LearningSidebarPayload.Fixed> FixedHabits)
{
    /// <summary>
    /// Shared default payload: below threshold, zero coached words, and no habits in either list.
    /// </summary>
    public static readonly LearningSidebarPayload Empty = new(
        BelowThreshold: true,
        CoachedWords: 0,
        WorkingOn: Array.Empty<Working>(),
        FixedHabits: Array.Empty<Fixed>());

    /// <summary>
    /// Lists are compared element by element through the nested records' value equality, so two
    /// payloads built from separate but identical lists are equal.
    /// </summary>
    public bool Equals(LearningSidebarPayload? other) =>
        other is not null &&
        BelowThreshold == other.BelowThreshold &&
        CoachedWords == other.CoachedWords &&
        WorkingOn.SequenceEqual(other.WorkingOn) &&
        FixedHabits.SequenceEqual(other.FixedHabits);

    /// <summary>
    /// Hashes only the list counts, which stays consistent with Equals because equal sequences
    /// always have equal counts.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(BelowThreshold, CoachedWords, WorkingOn.Count, FixedHabits.Count);

    public sealed record Working(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("category")] string Category,
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("shortLabel")] string ShortLabel,
        [property: JsonPropertyName("thisWeek")] int ThisWeek,
        [property: JsonPropertyName("lastWeek")] int LastWeek)
    {
        /// <summary>
        /// A zero last week always yields New, whatever this week holds. Otherwise the counts are
        /// compared: 3 this week against 5 last week gives Down, and 5 against 5 gives Flat.
        /// </summary>
        [JsonIgnore]
        public Trend Trend =>
            LastWeek == 0 ? Trend.New :
            ThisWeek < LastWeek ? Trend.Down :
            ThisWeek > LastWeek ? Trend.Up : Trend.Flat;

        /// <summary>Short label when present — otherwise the full label.</summary>
        [JsonIgnore]
        public string DisplayLabel => ShortLabel ?? Label;
    }

    /// <summary>
    /// A habit that no longer recurs, tracked by its count of clean weeks; Since is optional and
    /// defaults to null.
    /// </summary>
    public sealed record Fixed(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("category")] string Category,
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("shortLabel")] string ShortLabel,
        [property: JsonPropertyName("weeksClean")] int WeeksClean,
        [property: JsonPropertyName("since")] string? Since = null)
    {
        [JsonIgnore]
        public string DisplayLabel => ShortLabel ?? Label;
    }
}
