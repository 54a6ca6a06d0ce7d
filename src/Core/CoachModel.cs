using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorneVik.Core;

// The coach's presentation model: the ordered display flow's cursor and its advance rules.

/// <summary>The flow's positions, left to right: whatever has landed paints, nothing ahead of it.</summary>
public enum CoachPhase
{
    /// <summary>
    /// These numeric values decide CompareTo's phase order, so Failed sorts after Done and
    /// renumbering reorders cursors.
    /// </summary>
    Pending = 0,
    Lead = 1,
    Findings = 2,
    Done = 3,
    Failed = 4,
}

/// <summary>
/// How far the flow has got: a click before the server timed out, a newer sequence (arriving in
/// time, or never), and how much of each has been revealed. A cursor uttered on another device
/// lands ahead of anything this screen holds; a stale one is ignored. Ordered by the derived
/// comparison, which the advance rules and peer adoption both ask of it.
/// </summary>
public readonly record struct CoachCursor(int Attempt, CoachPhase Phase, int Count) : IComparable<CoachCursor>
{
    public static readonly CoachCursor Start = new CoachCursor(0, CoachPhase.Pending, 0);

    /// <summary>Nothing further is coming after this position.</summary>
    public bool IsTerminal => Phase is CoachPhase.Done or CoachPhase.Failed;

    /// <summary>
    /// Lexicographic: a higher attempt wins regardless of phase, then phase, then count. For
    /// example, (2, Pending, 0) is greater than (1, Done, 9).
    /// </summary>
    public int CompareTo(CoachCursor other)
    {
        if (Attempt != other.Attempt)
        {
            return Attempt.CompareTo(other.Attempt);
        }
        if (Phase != other.Phase)
        {
            return ((int)Phase).CompareTo((int)other.Phase);
        }
        return Count.CompareTo(other.Count);
    }

    public static bool operator <(CoachCursor a, CoachCursor b) => a.CompareTo(b) < 0;
    public static bool operator >(CoachCursor a, CoachCursor b) => a.CompareTo(b) > 0;

    /// <summary>
    /// The shared row's payload shape: the published completion carries the producer
    /// context's own string key, so a reader on another platform compares it and resumes without
    /// any platform-specific form.
    /// </summary>
    public Dictionary<string, object?> Wire() =>
        new Dictionary<string, object?>
        {
            ["attempt"] = Attempt,
            ["phase"] = Phase.ToString().ToLowerInvariant(),
            ["count"] = Count,
        };

    /// <summary>The shared row's payload, reversed: an unreadable position is the start.</summary>
    public static CoachCursor FromElement(JsonElement e)
    {
        CoachPhase phase;
        if (e.TryGetProperty("phase", out var phaseElement) && phaseElement.ValueKind == JsonValueKind.String)
        {
            // Unknown or misspelled phases read as Pending, the lowest position, so they never
            // jump the flow ahead. These strings must match Wire's lower-cased enum names.
            phase = phaseElement.GetString() switch
            {
                "lead" => CoachPhase.Lead,
                "findings" => CoachPhase.Findings,
                "done" => CoachPhase.Done,
                "failed" => CoachPhase.Failed,
                _ => CoachPhase.Pending,
            };
        }
        else
        {
            phase = CoachPhase.Pending;
        }
        // Missing or non-numeric fields read as 0.
        return new CoachCursor(IntProperty("attempt"), phase, IntProperty("count"));

        int IntProperty(string key)
        {
            if (!e.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Number)
            {
                return 0;
            }
            // GetInt32 throws for a number that is fractional or outside int range.
            return v.GetInt32();
        }
    }
}
