/*
 * A value record describing what one take produced: whether translation was on, any other language
 * detected, the gap words, and optional flags and counts set through initializers. It replaces
 * record equality so that two instances holding different lists with the same words compare equal.
 * The hash and the three-part Deconstruct are kept consistent with that equality and with the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorneVik.Core;

public sealed record TakeEvidence
{
    public TakeEvidence(bool TranslateOn, string? OtherLanguage, IReadOnlyList<GapWord> Gaps)
    {
        this.TranslateOn = TranslateOn;
        this.OtherLanguage = OtherLanguage;
        this.Gaps = Gaps;
    }

    public bool TranslateOn { get; init; }

    public string? OtherLanguage { get; init; }

    public IReadOnlyList<GapWord> Gaps { get; init; }

    public Guid? EntryId { get; init; }

    public bool TipShownDuringTake { get; init; }
    public int SelectedWords { get; init; }

    /// <summary>
    /// A take counts as at the cursor unless an initializer sets this to false.
    /// </summary>
    public bool AtCursor { get; init; } = true;

    public bool CopiedNoTarget { get; init; }
    public bool Translated { get; init; }
    public bool FromBar { get; init; }

    /// <summary>
    /// Gaps are compared item by item with SequenceEqual. Default record equality would compare the
    /// list references, so two lists with the same words would not match.
    /// </summary>
    public bool Equals(TakeEvidence? other) =>
        other is not null &&
        TranslateOn == other.TranslateOn &&
        OtherLanguage == other.OtherLanguage &&
        Gaps.SequenceEqual(other.Gaps) &&
        EntryId == other.EntryId &&
        TipShownDuringTake == other.TipShownDuringTake &&
        SelectedWords == other.SelectedWords &&
        AtCursor == other.AtCursor &&
        CopiedNoTarget == other.CopiedNoTarget &&
        Translated == other.Translated &&
        FromBar == other.FromBar;

    /// <summary>
    /// The hash mixes only Gaps.Count and a few fields. Equals checks each of these, so any two
    /// equal instances still produce the same hash.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(TranslateOn, OtherLanguage, Gaps.Count, EntryId, SelectedWords);

    public void Deconstruct(out bool TranslateOn, out string? OtherLanguage, out IReadOnlyList<GapWord> Gaps)
    {
        TranslateOn = this.TranslateOn;
        OtherLanguage = this.OtherLanguage;
        Gaps = this.Gaps;
    }
}
