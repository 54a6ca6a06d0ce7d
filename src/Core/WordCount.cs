using System.Text;

namespace NorneVik.Core;

/// <summary>
/// Counting a take the way the person counts one: words, in any of the languages this app
/// writes in.
/// </summary>
public static class WordCount
{
    /// <summary>
    /// The words in a line of text.
    /// </summary>
    /// <remarks>
    /// Chinese, Japanese and Korean count per character.  Everything else counts per run of
    /// non-white-space characters: "你好 world" is three words.
    /// </remarks>
    public static int Words(string text)
    {
        var chinese = 0;
        var latin = 0;
        var inWord = false;

        foreach (var cp in CodePoints(text))
        {
            // Each CJK character counts as one word on its own. It also ends any Latin run, so
            // "abc你" counts as two words.
            if (IsCjk(cp))
            {
                chinese++;
                inWord = false;
            }
            else if (IsWhiteSpace(cp))
            {
                inWord = false;
            }
            else
            {
                // Only the first character of a run adds to the count. Digits and punctuation
                // start runs too, so "12 ." counts as two words.
                if (!inWord) latin++;
                inWord = true;
            }
        }

        return chinese + latin;
    }

    /// <summary>
    /// How many Latin-script words of <paramref name="said"/> also appear in
    /// <paramref name="typed"/>.
    /// </summary>
    /// <remarks>
    /// Each word of <paramref name="typed"/> can be matched once.  Case is ignored and
    /// punctuation at the edges of a word is trimmed before comparing.
    /// </remarks>
    public static int EnglishWordsKept(string said, string typed)
    {
        // This holds the typed words as a multiset: each word maps to how many matches it still
        // has left.
        var typedWords = new Dictionary<string, int>();

        foreach (var word in LatinWords(typed))
            typedWords[word] = typedWords.GetValueOrDefault(word) + 1;

        var kept = 0;

        foreach (var word in LatinWords(said))
        {
            // The counter is decremented, so a word repeated in the raw text is credited only as
            // often as it appears in the typed text. "ok ok" against "ok" keeps 1.
            if (typedWords.GetValueOrDefault(word) <= 0) continue;

            typedWords[word]--;
            kept++;
        }

        return kept;
    }

    /// <summary>
    /// The lower-cased words of <paramref name="text"/> that hold a Latin letter, with edge
    /// punctuation trimmed.  CJK characters and white space end a word.
    /// </summary>
    private static List<string> LatinWords(string text)
    {
        var words = new List<string>();
        var run = new StringBuilder();
        var runHasLatin = false;

        void Close()
        {
            // Trimming happens before the emptiness test, so a run made only of punctuation
            // becomes "" and is skipped.
            var word = TrimPunctuation(run.ToString()).ToLowerInvariant();
            // A run with no Latin letter is dropped, so "123" or "--" never counts as an English
            // word.
            if (runHasLatin && word.Length > 0) words.Add(word);
            run.Clear();
            runHasLatin = false;
        }

        foreach (var cp in CodePoints(text))
        {
            if (IsCjk(cp) || IsWhiteSpace(cp))
            {
                Close();
                continue;
            }

            run.Append(cp <= 0xFFFF ? ((char)cp).ToString() : char.ConvertFromUtf32(cp));

            if (IsLatinLetter(cp)) runHasLatin = true;
        }

        // This closes the run still open at the end of the text, which is the final word.
        Close();

        return words;
    }

    private static string TrimPunctuation(string s)
    {
        // Only the edges are trimmed, so inner punctuation stays: "don't" and "e-mail" are
        // compared whole.
        static bool Edge(char c) => char.IsPunctuation(c) || char.IsSymbol(c);

        var start = 0;
        var end = s.Length;

        while (start < end && Edge(s[start])) start++;
        while (end > start && Edge(s[end - 1])) end--;

        return s[start..end];
    }

    /// <summary>
    /// Han ideographs, kana and Hangul syllables.
    /// </summary>
    public static bool IsCjk(int cp) =>
        cp is >= 0x3400 and <= 0x4DBF
            or >= 0x4E00 and <= 0x9FFF
            or >= 0xAC00 and <= 0xD7AF
            or >= 0xF900 and <= 0xFAFF
            or >= 0x20000 and <= 0x2FFFF
            or >= 0x3040 and <= 0x30FF;

    private static bool IsLatinLetter(int cp) =>
        cp is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= 0x00C0 and <= 0x024F
        && char.IsLetter((char)cp);

    /// <summary>
    /// Supplementary code points are never treated as white space, since a single char cannot hold
    /// them.
    /// </summary>
    private static bool IsWhiteSpace(int cp) => cp <= 0xFFFF && char.IsWhiteSpace((char)cp);

    private static IEnumerable<int> CodePoints(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            // A lone surrogate, or one at the end of the string, is passed through as its own
            // value rather than throwing.
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                yield return char.ConvertToUtf32(text[i], text[i + 1]);
                i++;
            }
            else
            {
                yield return text[i];
            }
        }
    }
}
