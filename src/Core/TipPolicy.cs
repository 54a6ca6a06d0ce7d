using System;

namespace NorneVik.Core;

/// <summary>
/// TipPolicy — Pro-Tip decisions that don’t touch MSIX/SendInput, unit-testable.
///
/// What this deliberately does NOT answer: WHICH Pro-Tip to show. What's here is:
///   - the SHOULD-WE-ask gates (selection and gaps),
///   - the after-take CHAIN: error › translate › a Pro-Tip that outranks the coach ›
///     your-own-tip › pro-tip › nothing.
/// </summary>
public static class TipPolicy
{
    /// <summary>
    /// Word count threshold for the selection gate; not read by any method in this file.
    /// </summary>
    public const int SelectionWords = 4;

    /// <summary>
    /// Held this long on a bar item, its Pro-Tip opens.
    /// </summary>
    public static readonly TimeSpan LongHold = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Bar-tip dwell BEFORE the Pro-Tip panel first pops.
    /// </summary>
    public static readonly TimeSpan BarTip = TimeSpan.FromSeconds(9);

    /// <summary>
    /// Tip is set only for the ProTip kind; every other kind leaves it null.
    /// </summary>
    public readonly record struct AfterTake(AfterTakeKind Kind, ProTip? Tip = null);

    public enum AfterTakeKind
    {
        /// <summary>
        /// Declaration order follows the precedence in ResolveAfterTake.
        /// </summary>
        Error,
        Translated,
        CoachTip,
        ProTip,
        Nothing,
    }

    /// <summary>Which textbubble (if any) to open after a take. Precedence, by design: a real
    /// problem with your words first; then the translate offer; then a Pro-Tip that outranks the
    /// coach; then your logged own-tip; then a generic Pro-Tip.</summary>
    public static AfterTake ResolveAfterTake(bool hasError, bool hasTranslation, bool hasCoachTip,
        ProTip? candidate)
    {
        // Order is the precedence itself: each check returns, so a later kind only shows when
        // every earlier flag is false. Moving a line changes which bubble wins.
        if (hasError) return new AfterTake(AfterTakeKind.Error);
        if (hasTranslation) return new AfterTake(AfterTakeKind.Translated);
        // A candidate with no Def, or one whose Def does not outrank the coach, falls through and
        // can still show at the generic Pro-Tip step below.
        if (candidate?.Def is { OutranksCoach: true }) return new AfterTake(AfterTakeKind.ProTip, candidate);
        if (hasCoachTip) return new AfterTake(AfterTakeKind.CoachTip);
        // Reached only when there is no coach tip, so a plain candidate never displaces the user's
        // own tip.
        if (candidate != null) return new AfterTake(AfterTakeKind.ProTip, candidate);
        return new AfterTake(AfterTakeKind.Nothing);
    }

    /// <summary>
    /// Whether to ask the selection gate at all: only while tips are enabled and the
    /// TransformsAfterSelection Pro-Tip is not retired in the ledger.
    /// </summary>
    public static bool WantsSelection(TipLedger ledger, bool tipsEnabled)
        => tipsEnabled && !ledger.IsRetired(ProTipId.TransformsAfterSelection);

    /// <summary>
    /// Should THIS take try the gap proposal? True when:
    /// ‣ Pro-Tips are on (<paramref name="tipsEnabled"/>),
    /// ‣ Translate is off,
    /// ‣ there is another language (<paramref name="otherLanguage"/>),
    /// ‣ and the MixedLanguage Pro-Tip is not retired in the ledger.
    /// </summary>
    public static bool WantsGaps(TipLedger ledger, bool tipsEnabled, bool translateOn, string? otherLanguage)
        => tipsEnabled && !translateOn
            && otherLanguage != null
            && !ledger.IsRetired(ProTipId.MixedLanguage);
}
