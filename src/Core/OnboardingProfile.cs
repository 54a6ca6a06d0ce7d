using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace NorneVik.Core;

/// <summary>
/// What the learner told onboarding about themselves — which, for now,
/// is which languages they touch. A record rather than a bare list so
/// later screens have somewhere to put what they learn.
/// </summary>
public sealed record OnboardingProfile(IReadOnlyList<string>? Languages = null)
{
    /// <summary>
    /// The attribute sits on an explicit property because the positional parameter alone would
    /// serialise under the default name; the initialiser passes the parameter's value through.
    /// </summary>
    [JsonPropertyName("languages")]
    public IReadOnlyList<string>? Languages { get; init; } = Languages;

    /// <summary>A profile that names no languages.</summary>
    public static readonly OnboardingProfile Empty = new((IReadOnlyList<string>?)null);

    /// <summary>Two profiles are equal when they list the same languages
    /// in the same order, not only when they share one list.</summary>
    public bool Equals(OnboardingProfile? other)
    {
        if (other is null) return false;
        // A null list equals only another null list, never an empty one, so an empty list and no
        // list stay distinct.
        if (Languages == null) return other.Languages == null;
        // SequenceEqual compares element by element, so ["en","fr"] and ["fr","en"] are unequal.
        return other.Languages != null && Languages.SequenceEqual(other.Languages);
    }

    /// <summary>
    /// Equal profiles always join to the same string, which keeps the hash consistent with Equals;
    /// ["en","fr"] hashes the text "en,fr", and null hashes to 0.
    /// </summary>
    public override int GetHashCode()
        => Languages == null ? 0 : string.Join(",", Languages).GetHashCode();
}

/// <summary>
/// One coaching card as onboarding displays it: a <see cref="CoachTip"/>
/// or <see cref="CoachAside"/> with its kind spelled out as a label.
/// </summary>
public sealed record OnboardingTip(
    string Kind,
    string Headline,
    string Before,
    string After,
    string Explanation)
{
    /// <summary>Whether the card's kind is a gap.</summary>
    public bool IsGap { get; init; }
    /// <summary>The word or phrase the tip is about.</summary>
    public string Target { get; init; }

    /// <summary>Word for word from a <see cref="CoachTip"/>, with the
    /// kind turned into its label.</summary>
    public static OnboardingTip From(CoachTip tip) => new(
        CoachKindInfo.Label(tip.Kind),
        tip.Headline,
        tip.Before,
        tip.After,
        tip.Explanation)
    { IsGap = tip.Kind == CoachKind.Gap, Target = tip.Target };

    /// <summary>Word for word from a <see cref="CoachAside"/>, which may
    /// have no headline or explanation; those become empty.</summary>
    public static OnboardingTip From(CoachAside aside) => new(
        CoachKindInfo.Label(aside.Kind),
        aside.Headline ?? "",
        aside.Before,
        aside.After,
        aside.Explanation ?? "")
    { IsGap = aside.Kind == CoachKind.Gap, Target = aside.Target };
}

/// <summary>
/// What decides that the welcome opens by itself.
///
/// Two reasons, not one: a first run (nothing recorded) and
/// permissions that are missing on a machine that already completed
/// the flow.
///
/// Pure, so it is testable without a window.
/// </summary>
public static class OnboardingRuns
{
    /// <param name="onboarded">Whether the full flow has been completed.</param>
    /// <param name="permissionsMissing">Whether permissions the shortcut
    /// needs are missing.</param>
    /// <param name="deviceSetupShown">Whether the device-setup explainer
    /// has already been shown. Without this it would reopen on every
    /// start while the permissions stay missing.</param>
    public static OnboardingRun? Automatic(bool onboarded, bool permissionsMissing, bool deviceSetupShown)
    {
        // An unfinished flow wins over everything else, because the full flow already covers
        // permissions.
        if (!onboarded) return OnboardingRun.Full;
        // The device-setup explainer opens once; after that, missing permissions alone never
        // reopen it.
        if (permissionsMissing && !deviceSetupShown) return OnboardingRun.DeviceSetup;
        return null;
    }
}
