using System.Globalization;
using System.Text;

namespace NorneVik.Core;

/// <summary>
/// When the next dictation carries on the previous one. Pure functions only; the
/// app owns the state and bounds it with <see cref="MaxGap"/>.
/// </summary>
public static class ContinuationRule
{
    /// <summary>How many text elements of one turn are carried into the next.</summary>
    public const int PriorLimit = 200;

    /// <summary>The longest pause still read as one dictation continuing the last.</summary>
    public static readonly TimeSpan MaxGap = TimeSpan.FromSeconds(1);

    /// <summary>
    /// True when a recording that starts at <paramref name="keyDown"/> on
    /// <paramref name="app"/> carries on the previous dictation: both are formatting
    /// dictations in the same app, and the previous one is still in flight or ended
    /// within <see cref="MaxGap"/>.
    ///
    /// The first dictation of a session has nothing to continue, and neither does one
    /// with no frontmost app.
    /// </summary>
    public static bool Continues(
        DateTimeOffset keyDown,
        string? app,
        bool formatting,
        DateTimeOffset? previousKeyUp,
        bool previousInFlight,
        string? previousApp,
        bool previousFormatting)
    {
        // Both dictations must be formatting ones; either side not formatting means no
        // continuation.
        if (!formatting || !previousFormatting) return false;
        if (app is null || previousApp is null) return false;
        // App names compare case-insensitively, so "Notes" and "notes" count as one app.
        if (!string.Equals(app, previousApp, StringComparison.OrdinalIgnoreCase)) return false;
        // An unfinished previous dictation continues regardless of timing, since it has no key-up
        // yet.
        if (previousInFlight) return true;
        if (previousKeyUp is not { } up) return false;
        var gap = keyDown - up;
        // A negative gap, a key-down before the previous key-up, is rejected; exactly MaxGap still
        // counts, so 1.0 s continues and 1.001 s does not.
        return gap >= TimeSpan.Zero && gap <= MaxGap;
    }

    /// <summary>A full stop: the Latin period and its ideographic, fullwidth and
    /// halfwidth forms.</summary>
    private static bool IsFullStop(string element)
        => element is "." or "。" or "．" or "｡";

    /// <summary>A text element by its first UTF-16 unit.</summary>
    private static bool IsWhitespace(string element) =>
        element.Length > 0 && char.IsWhiteSpace(element, 0);

    /// <summary>A dictation as one entry per Unicode text element.</summary>
    private static List<string> Elements(string text)
    {
        var output = new List<string>();
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext()) output.Add((string)enumerator.Current);
        return output;
    }

    /// <summary>The previous turn minus the full stop it ends with, so that what the
    /// speaker says next can carry on the sentence.
    ///
    /// Only a single full stop directly after a non-space character: a doubled stop,
    /// or one standing on its own, is left alone.
    /// </summary>
    public static string StrippingFinalStop(string text)
    {
        var elements = Elements(text);
        // Trailing whitespace is skipped, so "Done. " still has its stop found and removed while
        // the space after it is kept.
        var end = elements.FindLastIndex(e => !IsWhitespace(e));
        if (end < 0) return text;
        var stop = elements[end];
        if (!IsFullStop(stop)) return text;
        // A text that is only a stop has nothing before it to carry on and is left as it is.
        if (end == 0) return text;
        var prior = elements[end - 1];
        if (IsFullStop(prior) || IsWhitespace(prior)) return text;

        var head = string.Concat(elements.Take(end));

        // A bare '.' closing a dotted abbreviation ("e.g.") belongs to the word and
        // is kept.
        if (stop == ".")
        {
            // Example: "see e.g." gives last word "e.g", which holds a dot, so the final period
            // stays.
            var lastWord = head.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
            if (lastWord.Contains('.')) return text;
        }

        // Whatever followed the stop, which is only whitespace here, is appended back after the
        // stop is dropped.
        return head + string.Concat(elements.Skip(end + 1));
    }

    /// <summary>The next dictation as it follows the previous one: a space goes between
    /// them unless either side already has whitespace there, either side is in a script
    /// written without spaces, or the next one opens with punctuation other than an
    /// opening bracket or quote.</summary>
    public static string Joining(string next, string previous)
    {
        // An empty side needs no separator, so next comes back unchanged.
        if (previous.Length == 0 || next.Length == 0) return next;
        var previousElements = Elements(previous);
        var last = previousElements[previousElements.Count - 1];
        var first = Elements(next)[0];
        if (IsWhitespace(last) || IsWhitespace(first)) return next;
        if (Unspaced(last) || Unspaced(first)) return next;
        // Only the first UTF-16 unit is tested; an opening bracket or quote still gets a space
        // before it, while "," or "!" attach directly.
        if (char.IsPunctuation(first, 0) && !"(\"'“‘[".Contains(first[0])) return next;
        return " " + next;
    }

    /// <summary>Scripts written with no spaces between words — CJK ideographs, kana and
    /// their punctuation, and fullwidth forms — read off the code point each element
    /// opens with.</summary>
    private static bool Unspaced(string element)
    {
        // Reads a full code point, so an ideograph above U+FFFF, such as one in the 0x20000 block,
        // is recognised.
        int cp = Rune.GetRuneAt(element, 0).Value;
        return cp is (>= 0x4E00 and <= 0x9FFF)
            or (>= 0x3400 and <= 0x4DBF)
            or (>= 0x20000 and <= 0x3134F)
            or (>= 0xF900 and <= 0xFAFF)
            or (>= 0xFF00 and <= 0xFFEF)
            or (>= 0x2E80 and <= 0x31FF);
    }

    /// <summary>What one turn contributes to the next: its last
    /// <see cref="PriorLimit"/> text elements.
    ///
    /// The join point is repaired after the cut: a tail can begin midway through a
    /// word, so the partial leading word is dropped. Only when the element before the
    /// cut or the tail's first element is whitespace does nothing get taken, and a
    /// tail never comes back empty for lack of a word start.</summary>
    public static string? PriorTail(string text)
    {
        // Trimming first means whitespace-only input gives null, not an empty tail.
        var trimmed = text.Trim();
        if (trimmed.Length == 0) return null;
        var elements = Elements(trimmed);
        // Measured in text elements, not chars: 200 emoji pass whole even though they are more
        // than 200 UTF-16 units.
        if (elements.Count <= PriorLimit) return trimmed;
        var tail = elements.Skip(elements.Count - PriorLimit).ToList();
        // The cut fell inside a word only when neither the element before it nor the tail's first
        // is whitespace.
        if (!IsWhitespace(elements[elements.Count - PriorLimit - 1]) && !IsWhitespace(tail[0]))
        {
            var firstBreak = tail.FindIndex(IsWhitespace);
            if (firstBreak >= 0)
            {
                var advanced = tail.Skip(firstBreak).SkipWhile(IsWhitespace).ToList();
                // If no word start follows the break, the cut tail is kept as it is rather than
                // emptied.
                if (advanced.Count > 0) tail = advanced;
            }
        }
        var result = string.Concat(tail).Trim();
        return result.Length is 0 ? null : result;
    }

    /// <summary>A comma: Latin, fullwidth, the ideographic 、, the Arabic ،, the small
    /// comma ﹐, and the halfwidth ideographic ､.
    /// A comma where the dictation ended means it opened a clause it hasn't closed.</summary>
    private static bool IsComma(string element)
        => element is "," or "，" or "、" or "،" or "﹐" or "､";

    /// <summary>Any vertical line break, as whitespace. Space and tab are not:
    /// "The end.\nWe won" is two lines, and only the second starts a sentence.</summary>
    private static bool IsNewline(string element)
        => element.Length > 0 && element[0] is '\n' or '\v' or '\f' or '\r' or '\x85' or '\u2028' or '\u2029';

    /// <summary>Inline whitespace: space and tab, never a line break.</summary>
    private static bool IsInlineSpace(string element) => IsWhitespace(element) && !IsNewline(element);

    /// <summary>An element as the code point it opens with.</summary>
    private static Rune FirstRune(string element) => Rune.GetRuneAt(element, 0);

    /// <summary>A letter in any script.</summary>
    private static bool IsLetter(string element) => element.Length > 0 && Rune.IsLetter(FirstRune(element));

    /// <summary>A number.</summary>
    private static bool IsNumber(string element) => element.Length > 0 && Rune.IsNumber(FirstRune(element));

    /// <summary>An uppercase start that actually changes when lowercased. Whole
    /// elements lowercase cleanly.</summary>
    private static bool IsUpper(string element) =>
        element.Length > 0 && Rune.IsUpper(FirstRune(element)) &&
        !string.Equals(element.ToLowerInvariant(), element, StringComparison.Ordinal);

    /// <summary>An element made only of non-spacing marks.</summary>
    private static bool IsAllMarks(string element) =>
        element.Length > 0 &&
        element.EnumerateRunes().All(r => Rune.GetUnicodeCategory(r) == UnicodeCategory.NonSpacingMark);

    /// <summary>A letter, number or combining mark — part of a word.</summary>
    private static bool IsWordElement(string element)
        => IsLetter(element) || IsNumber(element) || IsAllMarks(element);

    /// <summary>Where one sentence stops: European punctuation, Arabic, the Devanagari
    /// danda, the ellipsis and CJK fullwidth terminators. A list rather than "not a
    /// letter", so that a closing quote or a digit cannot make a period read as one.</summary>
    private static bool IsSentenceEnd(string element) => element is "!" or "." or "?" or "؟" or "۔" or "।" or "…" or "。" or "！" or "？";

    /// <summary>Whether the text before the insertion point ended mid-sentence: its last
    /// element other than inline space is a comma, a letter or a number. A line break
    /// there means it did not.</summary>
    public static bool MidSentence(string before)
    {
        var elements = Elements(before);
        // Trailing spaces and tabs are skipped, but a line break is not, so "Hi,\n" reads as not
        // mid-sentence.
        var end = elements.FindLastIndex(e => !IsInlineSpace(e));
        if (end < 0) return false;
        var last = elements[end];
        if (IsNewline(last)) return false;
        if (IsComma(last)) return true;
        return IsLetter(last) || IsNumber(last);
    }

    private static readonly char[] LineBreaks = new[] { '\n', '\r', '\v', '\f', '\x85', '\u2028', '\u2029' };

    /// <summary>The tail of a range's text on its own line — the only part that can be
    /// mid-sentence, since a line break chose the range's start.</summary>
    public static string? FieldTail(string before)
    {
        // Split always yields at least one part, so the last one exists even for empty input.
        var parts = before.Split(LineBreaks);
        return PriorTail(parts[parts.Length - 1]);
    }

    /// <summary>Whether the focused field holds text after the insertion point: the first
    /// element other than inline space is a letter or a number.</summary>
    public static bool TextFollows(string? after)
    {
        if (after is null) return false;
        // A newline counts as content here and is not a letter, so text on the next line does not
        // count as following.
        var next = Elements(after).FirstOrDefault(e => !IsInlineSpace(e));
        return next is not null && (IsLetter(next) || IsNumber(next));
    }

    /// <summary>Lowercases the first word of a dictation that opens with a capital.
    ///
    /// The word stays capitalised when it is "I", carries another capital inside it,
    /// stands capitalised mid-sentence in <paramref name="before"/> or in the rest of
    /// the dictation, or is (or heads) one of <paramref name="terms"/>.</summary>
    public static string LowercasingFirstWord(string text, string before, IEnumerable<string> terms)
    {
        var elements = Elements(text);
        var first = elements.FindIndex(e => !IsWhitespace(e));
        if (first < 0) return text;
        var firstElement = elements[first];
        if (!IsUpper(firstElement)) return text;
        // The word runs over letters and combining marks only; a digit or an apostrophe ends it.
        var word = elements.Skip(first).TakeWhile(e => IsLetter(e) || IsAllMarks(e)).ToList();
        if (word.Count == 0) return text;
        var wordText = string.Concat(word);
        if (wordText == "I") return text;
        // A capital inside the word, as in "iPhone"-style or "McKay", marks a proper name and
        // blocks lowercasing.
        if (word.Skip(1).Any(IsUpper)) return text;
        if (CapitalisedMidSentence(wordText, before)) return text;
        var tail = string.Concat(elements.Skip(first + word.Count));
        if (CapitalisedMidSentence(wordText, tail)) return text;

        foreach (var term in terms)
        {
            // A term's first word is compared too, so a term "New York" keeps a leading "New".
            var head = term.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? term;
            if (head == wordText || term == wordText) return text;
        }
        // Only the first element is lowercased; the rest of the word was already checked to hold
        // no capital.
        return string.Concat(elements.Take(first)) + firstElement.ToLowerInvariant() + string.Concat(elements.Skip(first + 1));
    }

    /// <summary>Whether <paramref name="word"/> appears in <paramref name="text"/> somewhere
    /// other than at the start of a sentence or a line.</summary>
    private static bool CapitalisedMidSentence(string word, string text)
    {
        string? previous = null;
        var newline = false;
        var current = new System.Text.StringBuilder();
        var edgeState = true;

        foreach (var element in Elements(text))
        {
            if (IsWordElement(element))
            {
                if (current.Length == 0)
                    edgeState = newline || previous is null || IsSentenceEnd(previous);
                current.Append(element);
            }
            else
            {
                // A word only counts at a non-word boundary, so "Ann" does not match inside
                // "Anna".
                if (current.ToString() == word && !edgeState) return true;
                current.Clear();
            }
            if (IsNewline(element)) newline = true;
            // Whitespace never becomes previous, so "end.  Next" still sees the period before
            // "Next".
            if (!IsWhitespace(element)) { previous = element; newline = false; }
        }
        // The last word has no following boundary in the loop, so it is checked once more here.
        return current.ToString() == word && !edgeState;
    }
}
