/*
 * Declares immutable records that describe a learner's skill or habit summary and map to JSON
 * through fixed camelCase property names. SkillSummary holds the counts and labels, and optionally
 * nests HabitCondition and HabitApp lists for habit entries. The computed IsHabit and DisplayLabel
 * properties are marked JsonIgnore, so they are derived on read and never appear in the JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorneVik.Core;

/// <summary>
/// The last six parameters default to null, so code building a plain skill can leave them out.
/// IsHabit depends only on Kind equalling "pattern", and that check is case-sensitive. DisplayLabel
/// falls back to Label when ShortLabel is null; for example, Label "Past tense" with no ShortLabel
/// displays "Past tense".
/// </summary>
public sealed record SkillSummary(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("targetForm")] string? TargetForm,
    [property: JsonPropertyName("beforeForm")] string? BeforeForm,
    [property: JsonPropertyName("hitCount")] int HitCount,
    [property: JsonPropertyName("missCount")] int MissCount,
    [property: JsonPropertyName("lastEncounterAt")] string? LastEncounterAt,
    [property: JsonPropertyName("measurement")] string Measurement,
    [property: JsonPropertyName("windowHits")] int WindowHits,
    [property: JsonPropertyName("windowMisses")] int WindowMisses,
    [property: JsonPropertyName("streak")] int? Streak,
    [property: JsonPropertyName("points")] IReadOnlyList<SkillPoint> Points,
    [property: JsonPropertyName("shortLabel")] string? ShortLabel = null,
    [property: JsonPropertyName("state")] string? State = null,
    [property: JsonPropertyName("stateSince")] string? StateSince = null,
    [property: JsonPropertyName("conditions")] IReadOnlyList<HabitCondition>? Conditions = null,
    [property: JsonPropertyName("weeksClean")] int? WeeksClean = null,
    [property: JsonPropertyName("apps")] IReadOnlyList<HabitApp>? Apps = null)
{
    /// <summary>True when this is a habit pattern rather than a skill.</summary>
    [JsonIgnore]
    public bool IsHabit => Kind == "pattern";

    /// <summary>The short label when available; else the full label.</summary>
    [JsonIgnore]
    public string DisplayLabel => ShortLabel ?? Label;
}

/// <summary>One measured condition of a habit's criterion.</summary>
public sealed record HabitCondition(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("value")] double? Value,
    [property: JsonPropertyName("threshold")] double Threshold,
    [property: JsonPropertyName("met")] bool Met);

/// <summary>One app's breakdown of a habit.</summary>
public sealed record HabitApp(
    [property: JsonPropertyName("appId")] string AppId,
    [property: JsonPropertyName("misses")] int Misses);
