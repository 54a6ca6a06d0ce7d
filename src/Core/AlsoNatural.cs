namespace NorneVik.Core;

/// <summary>
/// The "also natural" pair's pure rules: edit distillation and keyword extraction, over whitespace-delimited
/// words. Distillation marks a word alternative by the common word-prefix stem plus each alternative's
/// remainder; with no such stem the result is the empty distillation, the "nothing worth noting" outcome.
/// Keywords: the words of a text that fall outside the order-preserving longest common subsequence with what
/// the user said, filtered against a break-even line.
/// </summary>
public static class AlsoNatural
{
    /// <summary>
    /// The common word-prefix stem of the user phrasing and its alternatives, black, each alternative's
    /// word-aligned remainder red. The empty distillation (a null stem) when the alternatives share no leading
    /// word with the phrasing that still leaves each of them a remainder.
    /// </summary>
    /// <param name="after">The user phrasing.</param>
    /// <param name="alternatives">The alternative phrasings.</param>
    public static Distilled Distil(string after, IReadOnlyList<string> alternatives)
    {
        var none = new Distilled(null, alternatives);
        var afterWords = Words(after);
        if (alternatives.Count == 0 || afterWords.Count == 0) return none;

        // The stem starts at the phrasing's length and can only shrink, so it never runs past
        // either word list.
        int stem = afterWords.Count;
        var alts = alternatives.Select(Words).ToList();
        foreach (var alt in alts)
        {
            int common = 0;
            while (common < alt.Count && common < afterWords.Count && alt[common].Text == afterWords[common].Text)
                common++;
            stem = Math.Min(stem, Math.Min(common, alt.Count - 1));
        }
        if (stem <= 0) return none;

        var rests = alternatives
            .Select((text, i) => { int from = alts[i][stem].Start; return text[from..]; })
            .ToArray();
        // The stem is cut from the phrasing up to the end of its last stem word, so the whitespace
        // before the next word is left out.
        return new Distilled(after[..afterWords[stem - 1].End], rests);
    }

    /// <summary>
    /// The UTF-16 ranges of <paramref name="text"/>'s words that fall outside the order-preserving longest common
    /// subsequence with <paramref name="said"/>, adjacent ones folded into one range; an empty result when every
    /// word matches or more than half the text's words do not (detection noise marks nothing rather than
    /// everything).
    /// </summary>
    public static IReadOnlyList<(int Start, int End)> Keywords(string text, string said)
    {
        var words = Words(text);
        var uttered = Words(said).Select(w => w.Text).ToList();
        // An empty text or an empty utterance marks nothing, rather than marking every word.
        if (words.Count == 0 || uttered.Count == 0) return [];

        // Longest common subsequence over suffixes, a forward reconstruction of the matched words, then the
        // break-even line.
        int[,] lcs = new int[words.Count + 1, uttered.Count + 1];
        // lcs[i, j] is the common-subsequence length of the words from position i and utterance
        // word j onward. The extra row and column stay zero as the base case.
        for (int i = words.Count - 1; i >= 0; i--)
            for (int j = uttered.Count - 1; j >= 0; j--)
                lcs[i, j] = words[i].Text == uttered[j]
                    ? lcs[i + 1, j + 1] + 1
                    : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
        var kept = new bool[words.Count];
        for (int i = 0, j = 0; i < words.Count && j < uttered.Count;)
        {
            // Taking a match as soon as the words agree never shortens the common subsequence, so
            // the forward walk reconstructs one optimal alignment.
            if (words[i].Text == uttered[j])
            {
                kept[i] = true;
                i++;
                j++;
            }
            else if (lcs[i + 1, j] >= lcs[i, j + 1])
                i++;
            else
                j++;
        }
        int markedCount = kept.Count(k => !k);
        // Example: with 6 words, 3 unmatched are marked but 4 are not, because 4 × 2 > 6.
        if (markedCount == 0 || markedCount * 2 > words.Count) return [];

        var ranges = new List<(int, int)>();
        for (int i = 0; i < words.Count; i++)
        {
            if (kept[i]) continue;
            // A marked word continues the previous range only when the word just before it was
            // also marked, so the range spans the whitespace between them.
            if (ranges.Count > 0 && i > 0 && !kept[i - 1])
                ranges[^1] = (ranges[^1].Item1, words[i].End);
            else
                ranges.Add((words[i].Start, words[i].End));
        }
        return ranges;
    }

    /// <summary>
    /// The whitespace-delimited words in order: each with its UTF-16 range and its fold — lowercased, edge
    /// punctuation trimmed.
    /// </summary>
    private static List<(int Start, int End, string Text)> Words(string text)
    {
        var words = new List<(int, int, string)>();
        int i = 0;
        while (i < text.Length)
        {
            if (char.IsWhiteSpace(text[i])) { i++; continue; }
            int start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
            // Words that are punctuation only fold to an empty string, so two such words count as
            // equal when compared.
            words.Add((start, i, text[start..i].ToLowerInvariant().Trim().TrimPunctuation()));
        }
        return words;
    }

    private static string TrimPunctuation(this string text)
    {
        int start = 0, end = text.Length;
        while (start < end && char.IsPunctuation(text[start])) start++;
        while (end > start && char.IsPunctuation(text[end - 1])) end--;
        return text[start..end];
    }

    /// <summary>
    /// A coaching window's distilled rendering: the shared stem as the user's own speech (black — what they did
    /// get right) and each alternative's remainder as the wording to choose among (red). A null <see cref="Stem"/>
    /// is the empty distillation, read as "nothing worth noting". Two renderings are equal when their stems and
    /// their remainders, in order, are.
    /// </summary>
    public sealed record Distilled(string? Stem, IReadOnlyList<string> Rests)
    {
        public bool Equals(Distilled? other) =>
            other is not null && Stem == other.Stem && Rests.SequenceEqual(other.Rests);

        /// <summary>
        /// The hash uses only the remainder count, which stays consistent with the content-based
        /// Equals because equal renderings have equal counts.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Stem, Rests.Count);
    }
}
