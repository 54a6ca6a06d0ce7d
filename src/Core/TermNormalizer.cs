using System.Text;

namespace NorneVik.Core;

/// <summary>
/// Corrects speech-recognition mistakes in text by rewriting matches of each entry's
/// heard-as forms and of its term to the canonical term.
/// </summary>
public static class TermNormalizer
{
    /// <summary>
    /// List-of-strings shorthand for <see cref="Normalize(string, IReadOnlyList{Entry})"/>:
    /// each term is an active entry with no aliases and no listen-only rule.
    /// </summary>
    public static string Normalize(string text, IReadOnlyList<string> terms) =>
        Normalize(text, terms.Select(t => new Entry(t)).ToList());

    /// <summary>
    /// Rewrites <paramref name="text"/> with each entry's heard-as forms replaced by its term,
    /// then makes whole-word matches of the term itself canonical. Inactive and listen-only
    /// entries are skipped entirely.
    /// </summary>
    public static string Normalize(string text, IReadOnlyList<Entry> entries)
    {
        // Null or empty text is returned as it is.
        if (string.IsNullOrEmpty(text)) return text;
        var result = text;
        foreach (var entry in entries)
        {
            // Heard-as forms are rewritten before the term itself, so any text they produce is
            // made canonical too, and entries run in list order, so a later entry sees earlier
            // rewrites.
            if (!entry.Active || entry.ListenOnly) continue;
            foreach (var aka in entry.HeardAs ?? [])
                if (aka.Length > 0) result = Rewrite(result, Words(aka), entry.Term);
            result = Rewrite(result, Words(entry.Term), entry.Term);
        }
        return result;
    }

    public static bool Contains(string text, string term) => Matches(text, Words(term)).Count > 0;

    // Over ranges from the last match to the first, replacing just the chosen characters with
    // the canonical term, so surrounding text and other entries' later edits stay intact.
    // A match whose characters already spell the term is left alone.
    private static string Rewrite(string text, List<string> termWords, string term)
    {
        var matches = Matches(text, termWords).Where(r =>
            !string.Equals(text[r.Start..r.End], term, StringComparison.Ordinal)).ToList();
        if (matches.Count == 0) return text;
        var builder = new StringBuilder(text);
        // Going from the last match to the first keeps the earlier offsets valid while the length
        // changes.
        for (var i = matches.Count - 1; i >= 0; i--)
        {
            var (start, end) = matches[i];
            builder.Remove(start, end - start);
            builder.Insert(start, term);
        }
        return builder.ToString();
    }

    // Whole-word matches: the words of a term may have any of the simple joiners between
    // them; one kept apart by anything else is a different word.
    private static List<(int Start, int End)> Matches(string text, List<string> termWords)
    {
        var matches = new List<(int Start, int End)>();
        if (termWords.Count == 0) return matches;
        var words = WordRanges(text);
        if (words.Count < termWords.Count) return matches;
        var i = 0;
        while (i + termWords.Count <= words.Count)
        {
            var window = words.GetRange(i, termWords.Count);
            if (WindowMatches(window, termWords, text))
            {
                matches.Add((window[0].Start, window[^1].End));
                // Matches do not overlap: after a hit the search moves past the whole window.
                i += termWords.Count;
            }
            else i++;
        }
        return matches;
    }

    private static bool WindowMatches(List<WordRange> window, List<string> termWords, string text)
    {
        for (var i = 0; i < window.Count; i++)
        {
            if (!string.Equals(window[i].Word, termWords[i], StringComparison.Ordinal)) return false;
            if (i + 1 < window.Count)
            {
                var gap = window[i].End;
                while (gap < window[i + 1].Start)
                {
                    // Any character in the gap that is not a joiner, such as a comma, stops the
                    // match.
                    if (!Joiners.Contains(text[gap])) return false;
                    gap++;
                }
            }
        }
        return true;
    }

    // The simple separators the words of a term may be joined with: space, hyphen, en dash,
    // underscore, dot or slash.
    private static readonly HashSet<char> Joiners = [' ', '-', '–', '_', '.', '/'];

    private static List<string> Words(string term) => WordRanges(term).Select(w => w.Word).ToList();

    // Lower-cased word ranges split on word boundaries, so a match is not hidden inside a longer word.
    public static List<WordRange> WordRanges(string text)
    {
        var results = new List<WordRange>();
        int start = -1;
        void Flush(int end) { if (start >= 0) results.Add(new WordRange(text[start..end].ToLowerInvariant(), start, end)); start = -1; }
        int previous = -1;
        int i = 0;
        while (i < text.Length)
        {
            // Decoding by rune keeps surrogate pairs together, and the width is forced to at least
            // 1 so that the loop always moves forward.
            Rune.DecodeFromUtf16(text.AsSpan(i), out var rune, out var width);
            var scalar = rune.Value;
            if (width < 1) width = 1;
            if (!WordBoundary.IsWordChar(scalar))
            {
                Flush(i);
                previous = -1;
            }
            else
            {
                // A word boundary within a run of word characters splits it, so one word can hold
                // several ranges, each matched on its own.
                if (start >= 0 && WordBoundary.IsBoundary(previous, scalar)) Flush(i);
                if (start < 0) start = i;
                previous = scalar;
            }
            i += width;
        }
        Flush(text.Length);
        return results;
    }

    public readonly record struct WordRange(string Word, int Start, int End);

    public sealed record Entry(string Term, IReadOnlyList<string>? HeardAs = null, bool ListenOnly = false, bool Active = true);
}
