/*
 * Builds a short display form of a text correction from the text before and after it. Make picks
 * one of five shapes: an insertion shown as marked runs, an inline strike-and-fix with surrounding
 * words, a short said phrase, a dropped phrase, or a swap of the whole pair. OneLine first widens
 * a too-short span with neighbouring words from the same sentence of a context text, adding the
 * same head and tail to both versions. It then builds the shape and trims its kept context to a
 * few words, marking each cut with an ellipsis.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorneVik.Core;

public abstract record Brief
{
    public const int SayLeadWords = 2;

    public const int ContextWords = 3;

    public const int MinLineWords = 5;

    public const int SmallEditWords = 2;

    public enum Mark { Kept, Added, Punctuation }

    public sealed record Inline(string Lead, string Struck, string Fix, string Tail) : Brief;

    public sealed record Say(string Words) : Brief;

    public sealed record Drop(string Words) : Brief;

    public sealed record Insert(IReadOnlyList<Run> Runs) : Brief
    {
        /// <summary>
        /// Compares runs element by element, because default record equality would compare only the
        /// list reference; hashing by count stays consistent, since equal sequences have equal
        /// counts.
        /// </summary>
        public bool Equals(Insert? other) => other is not null && Runs.SequenceEqual(other.Runs);

        public override int GetHashCode() => Runs.Count;

        public override string ToString() => "Insert[" + string.Join(", ", Runs) + "]";
    }

    public sealed record Swap(string Before, string After) : Brief;

    public sealed record Run(string Text, Mark Mark)
    {
        public static Run Kept(string text) => new(text, Mark.Kept);

        public static Run Added(string text) => new(text, Mark.Added);

        public static Run Punctuation(string text) => new(text, Mark.Punctuation);
    }

    /// <summary>
    /// Checks run from most specific to most general. A pure insertion wins, and a failed edit
    /// location falls back to Swap. A small edit is shown inline whenever it has context words or a
    /// letter-level edit, whatever the hint.
    /// </summary>
    public static Brief Make(string before, string after, BriefForm? hint)
    {
        if (Insertion.Runs(before, after) is { } added)
            return new Insert(added);

        TipEdit? edit = TipEdit.Between(before, after);
        if (edit is null)
            return new Swap(before, after);

        string lead = before[..edit.Start];
        string struck = before.Substring(edit.Start, edit.Length);
        string tail = before[(edit.Start + edit.Length)..];

        if (IsSmallEdit(struck, edit.Replacement) &&
            (HasWords(lead) || HasWords(tail) || LetterEdit.Between(struck, edit.Replacement) is not null))
            return new Inline(lead, struck, edit.Replacement, tail);

        // With no letter or digit in either lead or tail, a strike-and-fix would have no context
        // to read against, so the whole pair is shown instead.
        if (!HasWords(lead) && !HasWords(tail))
            return new Swap(before, after);

        if (hint is BriefForm.Say)
        {
            // Deleted words still read as strikethrough when the fix is empty - "replace
            // 'privacy concerns' with nothing" teaches nothing; "Drop: privacy concerns"
            // does.
            if (edit.Replacement.Length == 0)
                return new Drop(struck);

            // Keeps up to two tokens of the new text that end at or before the fix, so the phrase
            // reads as a short lead-in followed by the new words.
            var lastTwo = TipEdit.Tokens(after)
                .Where(t => t.end <= edit.FixStart)
                .TakeLast(SayLeadWords)
                .ToList();
            // With no earlier token, the phrase starts at the fix itself; Trimmed then strips
            // whitespace and punctuation from both edges.
            int from = lastTwo.Count > 0 ? lastTwo[0].start : edit.FixStart;
            string said = Trimmed(after[from..edit.FixEnd]);
            return new Say(said);
        }

        if (hint is BriefForm.Swap)
            return new Swap(before, after);

        return new Inline(lead, struck, edit.Replacement, tail);
    }

    public Brief Shortened(int maxContextWords)
    {
        // A negative limit is treated as zero, which cuts each side that can be cut down to a bare
        // ellipsis.
        int n = Math.Max(0, maxContextWords);

        if (this is Insert insert)
        {
            var runs = insert.Runs.ToList();
            // A kept run at either end is trimmed only when another run exists, so a lone run is
            // never shortened.
            if (runs.Count > 1 && runs[0].Mark == Mark.Kept)
                runs[0] = Run.Kept(CutLead(runs[0].Text, n));
            if (runs.Count > 1 && runs[^1].Mark == Mark.Kept)
                runs[^1] = Run.Kept(CutTail(runs[^1].Text, n));
            return new Insert(runs);
        }

        if (this is Inline inline)
            return inline with { Lead = CutLead(inline.Lead, n), Tail = CutTail(inline.Tail, n) };

        return this;
    }

    private static string CutLead(string lead, int n)
    {
        var spans = Chunks(lead);

        // Text is cut only when at least two word chunks would be removed, so a single word is
        // never traded for an ellipsis. With n = 3, a five-chunk lead keeps everything from the
        // start of its third-to-last chunk, while a four-chunk lead stays whole.
        if (spans.Count < n + 2)
            return lead;
        if (n is 0)
            return "…";

        return "…" + lead[spans[^n].Start..];
    }

    private static string CutTail(string tail, int n)
    {
        var spans = Chunks(tail);

        if (spans.Count < n + 2)
            return tail;
        if (n is 0)
            return "…";

        return tail[..spans[n - 1].End] + "…";
    }

    public static Brief OneLine(string before, string after, BriefForm? hint, string? context)
    {
        var (b, a) = Widened(before, after, context);
        return Make(b, a, hint).Shortened(ContextWords);
    }

    public static (string Before, string After) Widened(string before, string after, string? context)
    {
        int have = WordCount.Words(before);
        // A span that already has enough words, or that has no context or holds only whitespace,
        // is returned unchanged.
        if (have >= MinLineWords || string.IsNullOrEmpty(context) || before.Trim().Length is 0)
            return (before, after);

        // The match ignores case and diacritics, so its length can differ from before.Length; the
        // end position is therefore taken from the returned length.
        int start = CultureInfo.InvariantCulture.CompareInfo.IndexOf(
            context.AsSpan(), before.AsSpan(), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace,
            out int length);
        if (start < 0)
            return (before, after);

        int end = start + length;

        int need = MinLineWords - have;
        int from = SentenceStart(context, start);
        // If the match already ends a sentence, nothing is added after it.
        int to = EndsSentence(context, end) ? end : SentenceEnd(context, end);

        int b = start;
        // The span grows backward one unit at a time, nearest unit first. Units without letters or
        // digits are taken in but don't count toward need. For example, "its" in "We saw its
        // colour fade." needs four more words: "saw" and "We" leave two, then "colour" and "fade."
        // finish it.
        foreach (var unit in Units(context, from, start).AsEnumerable().Reverse())
        {
            if (need <= 0)
                break;
            b = unit.Start;
            string said = context[unit.Start..unit.End];
            if (HasWords(said))
                need -= WordCount.Words(said);
        }

        int e = end;
        foreach (var unit in Units(context, end, to))
        {
            if (need <= 0)
                break;
            e = unit.End;
            string said = context[unit.Start..unit.End];
            if (HasWords(said))
                need -= WordCount.Words(said);
        }

        // The same head and tail wrap both versions, so only the edited part differs between them.
        string head = context[b..start], tail = context[end..e];
        return (head + before + tail, head + after + tail);
    }

    // A sentence ends at a line break or sentence-final punctuation followed by
    // whitespace or the end of the text; CJK needs no space after its own full stop.
    private static bool EndsSentence(string text, int i) =>
        i > 0 && (text[i - 1] is '\n' or '。' or '\uFF01' or '\uFF1F' or '.' or '!' or '?') &&
        (i == text.Length || char.IsWhiteSpace(text[i]));

    private static int SentenceStart(string text, int i)
    {
        int at = i;
        while (at > 0 && !EndsSentence(text, at)) at--;
        return at;
    }

    private static int SentenceEnd(string text, int i)
    {
        int at = i;
        // The position moves one character before each test, so the search can never return the
        // position it started from.
        while (at < text.Length)
        {
            at++;
            if (EndsSentence(text, at)) return at;
        }
        return text.Length;
    }

    /// <summary>
    /// Splits the range from from up to to at whitespace, but makes each CJK character its own
    /// unit, since CJK text has no spaces between words. A surrogate pair is stepped over as one
    /// character.
    /// </summary>
    private static List<(int Start, int End)> Units(string text, int from, int to)
    {
        var units = new List<(int, int)>();
        for (int i = from; i < to;)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }

            int width = CharWidth(text, i);
            if (IsCjkAt(text, i))
            {
                units.Add((i, i + width));
                i += width;
                continue;
            }

            int end = i;
            while (end < to && !char.IsWhiteSpace(text[end]) && !IsCjkAt(text, end))
                end += CharWidth(text, end);
            // The end is clamped because a surrogate pair straddling the limit can carry it one
            // past to.
            units.Add((i, Math.Min(end, to)));
            i = end;
        }
        return units;
    }

    private static int CharWidth(string text, int i) =>
        char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]) ? 2 : 1;

    private static bool IsCjkAt(string text, int i) =>
        WordCount.IsCjk(CharWidth(text, i) == 2 ? char.ConvertToUtf32(text[i], text[i + 1]) : text[i]);

    /// <summary>
    /// An edit is small when it strikes one or two tokens and adds at most two, so a pure insertion
    /// with nothing struck never counts as small.
    /// </summary>
    public static bool IsSmallEdit(string struck, string fix) =>
        TipEdit.Tokens(struck).Count is >= 1 and <= SmallEditWords &&
        TipEdit.Tokens(fix).Count <= SmallEditWords;

    private static bool HasWords(string text) => text.Any(c => char.IsLetter(c) || char.IsNumber(c));

    /// <summary>
    /// Chunks without letters or digits, such as a lone dash, are skipped so they don't count as
    /// words when context is trimmed.
    /// </summary>
    private static List<(int Start, int End)> Chunks(string text)
    {
        var chunks = new List<(int, int)>();
        foreach (Match match in Regex.Matches(text, @"\S+"))
            if (HasWords(match.Value))
                chunks.Add((match.Index, match.Index + match.Length));
        return chunks;
    }

    private static string Trimmed(string text)
    {
        int start = 0, end = text.Length;
        while (start < end && (char.IsWhiteSpace(text[start]) || char.IsPunctuation(text[start]))) start++;
        while (end > start && (char.IsWhiteSpace(text[end - 1]) || char.IsPunctuation(text[end - 1]))) end--;
        return text[start..end];
    }

}
