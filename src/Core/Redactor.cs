using System.Text.RegularExpressions;

namespace NorneVik.Core;

/// <summary>
/// Replaces emails, links, phone numbers, addresses, long digit runs and capitalised
/// names in a selection with placeholders, so they are not sent to the proofreading model.
///
/// Capitalised words that ordinary English explains are passed through, as is a single
/// capitalised word at the start of a sentence.
/// </summary>
public static class Redactor
{
    private static readonly Regex EmailPattern = new(
        @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}",
        RegexOptions.Compiled);

    /// <summary>
    /// Bare domains are matched only for the listed endings, so "example.uk" is not counted as a
    /// link.
    /// </summary>
    private static readonly Regex UrlPattern = new(
        @"\b(?:https?://|www\.)[^\s]+|\b[A-Za-z0-9-]+\.(?:com|org|net|io|dev|co|edu|gov)\b(?:/[^\s]*)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// At least eight characters, starting and ending with a digit; dates such as "2024-01-15"
    /// match too and become "[number]".
    /// </summary>
    private static readonly Regex PhonePattern = new(
        @"\+?\d[\d\-\.\(\) ]{6,}\d",
        RegexOptions.Compiled);

    /// <summary>
    /// Case-sensitive, so "12 main street" is not matched.
    /// </summary>
    private static readonly Regex AddressPattern = new(
        @"\b\d+\s+(?:[A-Z][A-Za-z]*\s+){0,4}(?:Street|St|Avenue|Ave|Road|Rd|Boulevard|Blvd|Drive|Dr|Lane|Ln|Way|Court|Ct|Place|Pl)\b\.?",
        RegexOptions.Compiled);

    private static readonly Regex DigitRunPattern = new(
        @"\b\d{4,}\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Single capital letters such as "I" or "A" never match, since each word needs a lower-case
    /// letter after the capital.
    /// </summary>
    private static readonly Regex CapitalisedRun = new(
        @"\b(?:[A-Z][a-z]{1,}(?:\s+(?:of|de|van|von|der|la|le)\s+)?)(?:\s+[A-Z][a-z]{1,})*",
        RegexOptions.Compiled);

    // Capitalised words that are not names and would otherwise be over-matched.
    private static readonly HashSet<string> Ordinary = new(StringComparer.Ordinal)
    {
        "I", "I'm", "I've", "I'll", "I'd", "Monday", "Tuesday", "Wednesday", "Thursday",
        "Friday", "Saturday", "Sunday", "January", "February", "March", "April", "May",
        "June", "July", "August", "September", "October", "November", "December", "The",
        "This", "That", "These", "Those", "There", "Then", "They", "We", "You", "He", "She",
        "It", "A", "An", "And", "But", "So", "If", "When", "What", "Why", "How", "Who",
        "Where", "Which", "Yes", "No", "Not", "My", "Our", "Your", "His", "Her", "Their",
        "Its", "Let", "Let's", "Well", "Okay", "OK", "Also", "Just", "Now", "Today",
        "Tomorrow", "Yesterday", "English",
    };

    // Abbreviated titles whose closing period does not end a sentence.
    private static readonly HashSet<string> Titles = new(StringComparer.Ordinal)
    {
        "Mr", "Mrs", "Ms", "Mx", "Dr", "Prof", "Rev", "Capt", "Col", "Gen", "Lt", "Sgt", "Hon",
    };

    /// <summary>Replaces confidential spans with placeholders.</summary>
    public static string Redact(string text)
    {
        // Null and empty are returned unchanged.
        if (string.IsNullOrEmpty(text)) return text;

        var spans = new List<Span>();
        Append(EmailPattern, text, "[email]", spans);
        Append(UrlPattern, text, "[link]", spans);
        Append(PhonePattern, text, "[number]", spans);
        Append(AddressPattern, text, "[address]", spans);
        Append(DigitRunPattern, text, "[number]", spans);
        AppendNames(text, spans);

        if (spans.Count == 0) return text;

        // List.Sort is not stable, so when two spans start at the same place either may come first
        // and keep its placeholder.
        spans.Sort((a, b) => a.Start.CompareTo(b.Start));

        // A span that starts inside the one before it is merged into that one, so the
        // redacted range covers both.
        var deduped = new List<Span>();
        foreach (var span in spans)
        {
            if (deduped.Count > 0 && span.Start < deduped[^1].End)
            {
                // A span wholly inside the previous one adds nothing.
                if (span.End <= deduped[^1].End) continue;
                // A merged range keeps the placeholder of the span that started first.
                deduped[^1] = deduped[^1] with { End = span.End };
                continue;
            }
            deduped.Add(span);
        }

        // Splice from the end of the string backwards so earlier offsets are not invalidated.
        var rebuilt = new System.Text.StringBuilder(text);
        for (var i = deduped.Count - 1; i >= 0; --i)
        {
            rebuilt.Remove(deduped[i].Start, deduped[i].End - deduped[i].Start);
            // Each placeholder is inserted at its own start; because splicing runs from the end,
            // later offsets are already done.
            rebuilt.Insert(deduped[i].Start, deduped[i].Placeholder);
        }

        return rebuilt.ToString();
    }

    private static void AppendNames(string text, List<Span> spans)
    {
        foreach (Match match in CapitalisedRun.Matches(text))
        {
            // The run may end on whitespace if the optional connector group matched with no word
            // after it.
            var trimmed = match.Value.Trim();
            if (trimmed.Length == 0) continue;
            // Only spaces split the words, so a run joined by a tab or newline counts as one word
            // and is looked up whole.
            var words = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Plain capitalised words, with trailing sentence punctuation ignored so "Yes,"
            // still counts as "Yes".
            if (words.All(w => Ordinary.Contains(w.TrimEnd(new[] { '.', ',', '!', '?' })))) continue;
            // A single capitalised word at the start of a sentence is explained by
            // ordinary capitalisation and passes through.
            if (words.Length == 1 && AtSentenceStart(text, match.Index)) continue;
            // The span covers the whole match, including any trailing whitespace the connector
            // group took.
            spans.Add(new Span(match.Index, match.Index + match.Length, "[name]"));
        }
    }

    /// <summary>True when <paramref name="index"/> starts a sentence — start of text,
    /// or after sentence punctuation.</summary>
    private static bool AtSentenceStart(string text, int index)
    {
        for (var i = index - 1; i >= 0; --i)
        {
            if (char.IsWhiteSpace(text[i])) continue;
            // Only the nearest non-whitespace character counts, except that a period closing an
            // abbreviated title such as "Dr." does not start a sentence.
            if (text[i] != '.') return text[i] is '!' or '?';
            var end = i;
            while (i > 0 && char.IsLetter(text[i - 1])) --i;
            return !Titles.Contains(text[i..end]);
        }
        // Start of text, or only whitespace before it.
        return true;
    }

    private static void Append(Regex pattern, string text, string placeholder, List<Span> spans)
    {
        foreach (Match match in pattern.Matches(text))
            spans.Add(new Span(match.Index, match.Index + match.Length, placeholder));
    }

    /// <summary>
    /// A range of the text and the placeholder that replaces it.
    /// </summary>
    private readonly record struct Span(int Start, int End, string Placeholder);
}
