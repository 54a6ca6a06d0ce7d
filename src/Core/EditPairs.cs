namespace NorneVik.Core;

/// Replace pairs from a correction of a pasted passage. The text before and after is aligned word by word, and only
/// edits that touch the pasted passage are kept. A pair whose two sides differ only in sentence punctuation is left out.
public static class EditPairs
{
    public const int MaxChars = 200;
    public const int MaxPairs = 20;
    public const int MaxAlignedWords = 1500;

    static readonly HashSet<char> SentencePunctuation = new(",;:!?\"\u201C\u201D\u00AB\u00BB()\u2026");

    public sealed record Pair(string Original, string Corrected, string? Context);

    public static IReadOnlyList<Pair> Pairs(string baseline, string final, string pasted)
    {
        Pair[] none = [];
        // Nothing to report when the text is unchanged or nothing was pasted; IndexOf with an
        // empty needle would also match at every position.
        if (baseline == final || pasted.Length == 0) return none;
        List<(int Lo, int Hi)> spans = RangesOf(pasted, baseline);
        // The pasted text no longer appears verbatim in the baseline, so no edit can be tied to
        // it.
        if (spans.Count == 0) return none;
        List<(int Lo, int Hi)> before = Tokens(baseline), after = Tokens(final);
        string[] wordsBefore = before.Select(r => baseline[r.Lo..r.Hi]).ToArray();
        string[] wordsAfter = after.Select(r => final[r.Lo..r.Hi]).ToArray();
        // Trimming the shared head and tail words first keeps the quadratic alignment table small
        // for edits in long texts.
        int headKept = 0;
        while (headKept < before.Count && headKept < after.Count && wordsBefore[headKept] == wordsAfter[headKept]) headKept++;
        int tailKept = 0;
        // The tail count is capped by what the head left over, so the two runs never overlap on
        // the shorter side.
        while (tailKept < before.Count - headKept && tailKept < after.Count - headKept
               && wordsBefore[before.Count - 1 - tailKept] == wordsAfter[after.Count - 1 - tailKept]) tailKept++;
        string[] aSide = wordsBefore[headKept..(before.Count - tailKept)], bSide = wordsAfter[headKept..(after.Count - tailKept)];
        if (aSide.Length == 0 && bSide.Length == 0) return none;
        // The table holds ushort counts, so the 1500-word cap also keeps every common-subsequence
        // length within range.
        if (aSide.Length > MaxAlignedWords || bSide.Length > MaxAlignedWords) return none;      // too long to align: no pairs
        List<Pair> pairs = [];
        foreach (Hunk hunk in Hunks(aSide, bSide))
        {
            int aLo = hunk.ALo + headKept, aHi = hunk.AHi + headKept;
            int bLo = hunk.BLo + headKept, bHi = hunk.BHi + headKept;
            // A pure insertion or deletion has an empty side; one neighbouring word is borrowed,
            // the preceding one if there is one, so both sides read as phrases.
            if (aLo == aHi || bLo == bHi)
            {
                if (aLo > 0 && bLo > 0) { aLo--; bLo--; }
                else if (aHi < before.Count && bHi < after.Count) { aHi++; bHi++; }
                else continue;
            }
            (int Lo, int Hi) aRange = (before[aLo].Lo, before[aHi - 1].Hi);
            (int Lo, int Hi) bRange = (after[bLo].Lo, after[bHi - 1].Hi);
            // Ranges are end-exclusive, so a passage that only touches the edit's edge does not
            // count as overlapping.
            if (!spans.Any(p => p.Lo < aRange.Hi && aRange.Lo < p.Hi)) continue;     // an edit outside the pasted passage
            string original = baseline[aRange.Lo..aRange.Hi], corrected = final[bRange.Lo..bRange.Hi];
            if (original.Length > MaxChars || corrected.Length > MaxChars) continue;
            if (Tidied(original) == Tidied(corrected)) continue;     // only punctuation changed: nothing for a note to say
            // The context is taken from the corrected text, around the corrected phrase.
            pairs.Add(new Pair(original, corrected, ContextAround(bRange.Lo, bRange.Hi, final)));
            if (pairs.Count == MaxPairs) break;
        }
        return pairs;
    }

    /// The word ranges of a text: runs of non-whitespace.
    public static List<(int Lo, int Hi)> Tokens(string text)
    {
        List<(int, int)> tokens = [];
        int start = -1;
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsWhiteSpace(text[i]))
            {
                if (start >= 0) tokens.Add((start, i));
                start = -1;
            }
            else if (start < 0) start = i;
        }
        if (start >= 0) tokens.Add((start, text.Length));
        return tokens;
    }

    /// A differing stretch of the word alignment, as index ranges into each side.
    readonly record struct Hunk(int ALo, int AHi, int BLo, int BHi);

    /// A longest-common-subsequence diff of the word lists, as maximal runs, in order.
    static List<Hunk> Hunks(string[] a, string[] b)
    {
        int n = a.Length, m = b.Length;
        ushort[,] common = new ushort[n + 1, m + 1];       // length of the common subsequence of each suffix pair
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                common[i, j] = a[i] == b[j] ? (ushort)(common[i + 1, j + 1] + 1) : Math.Max(common[i + 1, j], common[i, j + 1]);
        List<Hunk> result = [];
        (int, int)? open = null;
        int i2 = 0, j2 = 0;
        void Close() { if (open is { } o) result.Add(new Hunk(o.Item1, i2, o.Item2, j2)); open = null; }
        while (i2 < n || j2 < m)
        {
            // Each matched word closes any open hunk, so hunks are maximal runs separated by
            // common words.
            if (i2 < n && j2 < m && a[i2] == b[j2]) { Close(); i2++; j2++; continue; }
            open ??= (i2, j2);
            // Ties go to advancing in `a`, so deletions come before insertions within a hunk.
            if (j2 >= m || (i2 < n && common[i2 + 1, j2] >= common[i2, j2 + 1])) i2++;   // a word only in `a`
            else j2++;                                                                   // a word only in `b`
        }
        Close();
        return result;
    }

    /// The text without its sentence punctuation and trailing full stops.
    static string Tidied(string text) =>
        new string(text.Where(c => !SentencePunctuation.Contains(c)).ToArray()).TrimEnd('.');

    /// The placements of `needle` in `haystack`, as end-exclusive ranges.
    static List<(int Lo, int Hi)> RangesOf(string needle, string haystack)
    {
        List<(int, int)> result = [];
        int from = 0;
        while (from < haystack.Length)
        {
            int at = haystack.IndexOf(needle, from, StringComparison.Ordinal);
            if (at < 0) break;
            result.Add((at, at + needle.Length));
            // The search resumes after the match, so overlapping placements are not reported.
            from = at + needle.Length;
        }
        return result;
    }

    /// A trimmed run of text on each side of a range, to about `MaxChars` in all.
    static string? ContextAround(int start, int end, string text)
    {
        // A phrase that already fills the budget gets no context.
        if (end - start >= MaxChars) return null;
        int sides = MaxChars - (end - start), left = start, right = text.Length - end;
        // Each side gets half, unless the other side is short, in which case the unused share
        // moves over. With 150 to spare and only 10 characters after the range, the left gets 140.
        int leftShare = Math.Min(left, Math.Max(sides / 2, sides - right));      // the split that uses every character available
        int rightShare = Math.Min(right, sides - leftShare);
        int lo = start - leftShare, hi = end + rightShare;
        // A start on a low surrogate would split a pair, so the window moves in by one character;
        // the end does the same.
        if (lo > 0 && char.IsLowSurrogate(text[lo])) lo++;
        if (hi < text.Length && char.IsLowSurrogate(text[hi])) hi--;
        string window = text[lo..hi].Trim();
        return window.Length == 0 ? null : window;
    }
}
