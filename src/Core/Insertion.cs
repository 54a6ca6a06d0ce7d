using System.Text;

namespace NorneVik.Core;

/// <summary>
/// The runs of a single-insertion edit: which words the edit added, so the
/// backend can surround only those rather than lining up words by position.
///
/// Words are matched from the front as a subsequence: every old word must appear in the
/// new text in order, with one or two new words added. Between kept words the old
/// punctuation must survive in order; any other new non-space element there comes out
/// <see cref="Brief.Mark.Punctuation"/>, while the inserted words come out
/// <see cref="Brief.Mark.Added"/>.
///
/// Adjacent runs of one mark are coalesced. Scripts without inner spaces
/// (<see cref="WordCount.IsCjk"/>) count one character per element.
///
/// Granularity is deliberately the word: a changed word is not a single insertion and
/// yields no runs.
/// </summary>
public static class Insertion
{
    /// <summary>
    /// Returns null when the edit is not one or two whole words inserted into an otherwise
    /// unchanged sentence, including when before has no words.
    /// </summary>
    public static IReadOnlyList<Brief.Run>? Runs(string before, string after)
    {
        var old = Words(before);
        var now = Words(after);
        // Old and new word counts decide the case before any matching: a replaced word keeps the
        // count equal and fails here.
        var added = now.Count - old.Count;
        if (old.Count == 0 || added < 1 || added > 2) return null;

        // Forward subsequence map: 'after' carries the same words with added ones between
        // them. The first occurrence of each word wins.
        var map = new List<int>(old.Count);
        // j only moves forward, so a repeated word maps to its earliest free position after the
        // previous match; "a b" into "a x b" maps to 0 and 2.
        var j = 0;
        foreach (var (_, _, w) in old)
        {
            while (j < now.Count && now[j].word != w) j++;
            if (j == now.Count) return null;                               // not a superset
            map.Add(j);
            j++;
        }
        // Every new word the map did not claim is an inserted one; with added of one or two, this
        // set has exactly that many entries.
        var insertedIdx = Enumerable.Range(0, now.Count).Except(map).ToHashSet(); // the inserted words
        var markedSpans = insertedIdx.Select(k => (start: now[k].start, end: now[k].end)).ToList();

        // Gap n lies between old word n-1 and old word n; n == 0 is the text before the first word
        // and n == old.Count the text after the last.
        for (var n = 0; n <= old.Count; n++)
        {
            int oldFrom = n == 0 ? 0 : old[n - 1].end;
            int oldTo = n == old.Count ? before.Length : old[n].start;
            int newFrom = n == 0 ? 0 : now[map[n - 1]].end;
            int newTo = n == old.Count ? after.Length : now[map[n]].start;

            // Non-space elements of the old gap, in order; each must reappear in the matching new
            // gap or the edit is rejected.
            var oldRun = Elements(before, oldFrom, oldTo)
                .Where(r => !IsSpace(before, r.start))
                .Select(r => before[r.start..r.end])
                .ToList();

            var runAdds = new List<(int start, int end)>();
            for (var k = newFrom; k < newTo;)
            {
                // An inserted word inside the gap is skipped whole here, because it is already in
                // markedSpans and must not be read as punctuation.
                if (insertedIdx.Where(w => now[w].start == k).Select(w => (int?)w).FirstOrDefault() is int i) { k = now[i].end; continue; }
                var end = k + Width(after, k);                             // one rune, two chars for a surrogate pair
                if (!IsSpace(after, k)) runAdds.Add((k, end));
                k = end;
            }
            var matched = 0;
            foreach (var (start, end) in runAdds)
            {
                // Greedy in-order match: the first new element equal to the next old one consumes
                // it, and anything else becomes new punctuation.
                if (matched < oldRun.Count && after[start..end] == oldRun[matched]) { matched++; continue; }
                markedSpans.Add((start, end));                             // ours — mark it
            }
            if (matched != oldRun.Count) return null;                      // lost or changed an old word
        }

        // Inserted words and new punctuation were gathered in two passes, so they are sorted by
        // start before the text is cut into runs.
        markedSpans.Sort((x, y) => x.start.CompareTo(y.start));
        var coalesced = new List<Brief.Run>();
        void Add(Brief.Run run)
        {
            // Empty Kept slices between touching spans are dropped so they never break a merge.
            if (run.Text.Length == 0) return;
            if (coalesced.Count > 0 && coalesced[^1].Mark == run.Mark)
                coalesced[^1] = run with { Text = coalesced[^1].Text + run.Text };
            else coalesced.Add(run);
        }

        var at = 0;
        foreach (var (start, end) in markedSpans)
        {
            // Text between marked spans comes out Kept, spaces included.
            Add(Brief.Run.Kept(after[at..start]));
            // Inserted words are Added; any other new element is Punctuation.
            Add(insertedIdx.Any(w => now[w].start == start && now[w].end == end)
                ? Brief.Run.Added(after[start..end])
                : Brief.Run.Punctuation(after[start..end]));
            at = end;
        }
        Add(Brief.Run.Kept(after[at..]));

        var result = new List<Brief.Run>();
        foreach (var run in coalesced)
        {
            // The separator qualifies when it is punctuation or a Kept run of whitespace only;
            // Kept text containing an old word never does.
            var spacePrefix = result.Count > 0 && (result[^1].Mark == Brief.Mark.Punctuation
                || (result[^1].Mark == Brief.Mark.Kept && result[^1].Text.All(char.IsWhiteSpace)));
            // Added words split only by space or punctuation merge into one Added run.
            if (run.Mark == Brief.Mark.Added && result.Count >= 2 && spacePrefix
                && result[^2].Mark == Brief.Mark.Added
                && result[^1] is var sep && result[^2] is var @base)
            {
                // Added, separator and Added collapse into one run, so "x, y" is surrounded once.
                result.RemoveRange(result.Count - 2, 2);
                result.Add(Brief.Run.Added(@base.Text + sep.Text + run.Text));
            }
            else result.Add(run);
        }
        return result;
    }

    /// <summary>(UTF-16 range, lowercased word) in text order. CJK is one element per character.</summary>
    public static List<(int start, int end, string word)> Words(string text)
    {
        var words = new List<(int start, int end, string word)>();
        var i = 0;
        while (i < text.Length)
        {
            // k is 2 for a surrogate pair, so indices never land between the two halves.
            int k = Width(text, i);
            if (IsCjk(text, i))
            {
                words.Add((i, i + k, text[i..(i + k)]));
                i += k;
            }
            else if (!IsWordChar(text, i)) i += k;
            else
            {
                var j = i;
                while (j < text.Length && IsWordChar(text, j) && !IsCjk(text, j)) j += Width(text, j);
                // Only letter words are lowercased, so matching ignores case while the ranges
                // still point into the original text.
                words.Add((i, j, text[i..j].ToLowerInvariant()));
                i = j;
            }
        }
        return words;
    }

    /// <summary>Runes in [from, to), first .. last: a surrogate pair stays together.</summary>
    private static IEnumerable<(int start, int end)> Elements(string text, int from, int to)
    {
        for (var i = from; i < to;)
        {
            var w = Width(text, i);
            yield return (i, i + w);
            i += w;
        }
    }

    /// <summary>
    /// A lone high surrogate at the end, or one not followed by a low surrogate, counts as width 1.
    /// </summary>
    private static int Width(string text, int i)
        => char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]) ? 2 : 1;

    private static Rune RuneAt(string text, int i)
        => Width(text, i) == 2 ? new(text[i], text[i + 1]) : new(text[i]);

    private static bool IsCjk(string text, int i) => WordCount.IsCjk(RuneAt(text, i).Value);

    private static bool IsSpace(string text, int i) => char.IsWhiteSpace(text[i]);

    /// <summary>Letters, digits and combining marks.</summary>
    private static bool IsWordChar(string text, int i)
    {
        var rune = RuneAt(text, i);
        return Rune.IsLetterOrDigit(rune) || Rune.GetUnicodeCategory(rune)
            is System.Globalization.UnicodeCategory.NonSpacingMark
            or System.Globalization.UnicodeCategory.SpacingCombiningMark;
    }
}
