using System.Globalization;
using System.Text;

namespace NorneVik.Core;

/// <summary>
/// What actually happened when one committed sentence was tidied up, worked out by diffing the
/// said and the typed text: fillers that came out, punctuation added, whether the words were kept.
/// </summary>
public static class TakeLines
{
    /// Hesitation words counted as fillers.
    public static readonly IReadOnlySet<string> FillerWords = new HashSet<string>
    {
        "um", "umm", "uh", "uhh", "uhm", "er", "erm", "ah", "hmm", "mm",
    };

    /// <param name="otherFillers">Extra fillers to count. One written in an unspaced script is
    /// counted by its occurrences in the text; any other is counted as a whole unit.</param>
    public static IReadOnlyList<TakeLine> Dictation(string said, string typed, IReadOnlyList<string>? otherFillers = null)
    {
        var others = otherFillers ?? [];
        said = said.Trim();
        typed = typed.Trim();
        // Compared after trimming, so text that differs only in leading or trailing whitespace
        // still counts as typed as said.
        if (said == typed)
            return [new TakeLine.TypedAsSaid()];

        var listed = new List<TakeLine>();
        // Clamped at zero, because the tidy-up can add filler-looking words and a negative count
        // would mean nothing to report.
        var fillersRemoved = Math.Max(FillerCount(said, others) - FillerCount(typed, others), 0);
        if (fillersRemoved > 0) listed.Add(new TakeLine.Fillers(fillersRemoved));
        if (PunctuationCount(typed) > PunctuationCount(said)) listed.Add(new TakeLine.Punctuation());

        // Filler words need not survive the tidy-up for the other words to count as kept.
        var keep = LatinWords(said).Where(w => !FillerWords.Contains(w)).ToList();
        // An utterance of nothing but fillers leaves keep empty and is never reported as all words
        // kept.
        if (keep.Count > 0 && ContainsAll(LatinWords(typed), keep))
        {
            listed.Add(new TakeLine.AllWordsKept());
            return listed;
        }

        // When nothing specific was found, the take is still reported as tidied rather than as an
        // empty list.
        return listed.Count > 0 ? (IReadOnlyList<TakeLine>)listed : [new TakeLine.Tidied()];
    }

    /// <param name="gaps">The other-language pieces in the order they were spoken, each with the
    /// words they stand for; at most three of them are listed.</param>
    public static IReadOnlyList<TakeLine> Translated(string said, string typed, string language,
        IReadOnlyList<(string Jp, string En)> gaps, IReadOnlyList<string>? otherFillers = null)
    {
        var others = otherFillers ?? [];
        said = said.Trim();
        typed = typed.Trim();
        // Other fillers are lower-cased here because Units lower-cases the text it is matched
        // against.
        var fillers = new HashSet<string>(others.Select(f => f.ToLowerInvariant()));

        var units = Units(said).Where(u => !FillerWords.Contains(u) && !fillers.Contains(u)).ToList();
        var output = Units(typed);
        var missing = Missing(units, output);
        var otherScriptMissing = missing.Any(u => !IsLatin(u));
        // Nothing missing, or other-script words missing while the output still has other-script
        // text, means no translation is visible, so the dictation checks apply.
        if (missing.Count == 0 || otherScriptMissing && output.Any(u => !IsLatin(u)))
            return Dictation(said, typed, others);
        // More than three fifths missing counts as said in the other language, for example 4 of 6
        // units missing since 20 > 18.
        if (missing.Count * 5 > units.Count * 3)
        {
            var saidInOther = new List<TakeLine> { new TakeLine.SaidInOther(language) };
            // All fillers in the said text are counted here, since none of them is expected to
            // carry over into the other language.
            var saidFillers = FillerCount(said, others);
            if (saidFillers > 0) saidInOther.Add(new TakeLine.Fillers(saidFillers));
            return saidInOther;
        }

        var passed = new List<TakeLine>();
        foreach (var placed in gaps.Take(3)) passed.Add(new TakeLine.Gap(placed.Jp, placed.En));
        if (passed.Count == 0) passed.Add(new TakeLine.OtherWordsInEnglish(language));
        // With other-script units missing, the Latin units are the English ones; otherwise the
        // English is whatever is left once the gap pieces' units are taken out.
        var english = otherScriptMissing ? units.Where(IsLatin).ToList()
            : gaps.Count > 0 ? Missing(units, gaps.SelectMany(g => Units(g.Jp)).ToList()) : [];
        // A single English word is too little to report English as kept.
        if (english.Count >= 2 && ContainsAll(output, english)) passed.Add(new TakeLine.EnglishKept());
        return passed;
    }

    /// <summary>What is known about a change of mind: whether the later choice was kept and the
    /// earlier one dropped, and whether the cue was taken out. When neither is found, the normal
    /// dictation or translation checks are used instead.</summary>
    public static IReadOnlyList<TakeLine> ChangeMind(string said, string typed, string kept, string dropped,
        string keptLabel, IReadOnlyList<string> cues, string? language, IReadOnlyList<string>? otherFillers = null)
    {
        var listed = new List<TakeLine>();
        var outputLower = typed.ToLowerInvariant();
        // Plain lower-cased substring tests, so a kept choice that sits inside a longer word still
        // counts.
        if (outputLower.Contains(kept.ToLowerInvariant()) && !outputLower.Contains(dropped.ToLowerInvariant()))
            listed.Add(new TakeLine.KeptSecond(keptLabel));

        // Only the first listed cue found in the said text is reported.
        var cue = cues.FirstOrDefault(c => said.ToLowerInvariant().Contains(c.ToLowerInvariant()));
        if (cue != null && !outputLower.Contains(cue.ToLowerInvariant())) listed.Add(new TakeLine.TookOut(cue));
        if (listed.Count > 0) return listed;
        // A null language selects the dictation checks; other fillers are passed on only to the
        // translation checks.
        return language == null
            ? Dictation(said, typed)
            : Translated(said, typed, language, [], otherFillers);
    }

    /// <summary>Lower-cased words made of ASCII letters and digits, apostrophes kept inside a
    /// word; anything else separates words.</summary>
    public static List<string> LatinWords(string text)
    {
        var words = new List<string>();
        var current = new System.Text.StringBuilder();
        void Flush()
        {
            if (current.Length == 0) return;
            // Apostrophes are kept inside a word but trimmed from its ends, so a quoted word
            // matches its bare form and a lone apostrophe gives no word.
            var word = current.ToString().Trim('\'');
            if (word.Length > 0) words.Add(word);
            current.Clear();
        }
        foreach (var c in text.ToLowerInvariant())
        {
            if (c is >= 'a' and <= 'z' || char.IsAsciiDigit(c)) current.Append(c);
            else if (c is '\'' or '’') current.Append('\'');
            else Flush();
        }
        Flush();
        return words;
    }

    /// <summary>Fillers in <paramref name="text"/>: the hesitation words plus
    /// <paramref name="otherFillers"/>. A filler in an unspaced script is counted per occurrence
    /// in the text; any other is counted as a whole unit.</summary>
    public static int FillerCount(string text, IReadOnlyList<string>? otherFillers = null)
    {
        var units = Units(text);
        var count = units.Count(FillerWords.Contains);
        foreach (var filler in otherFillers ?? [])
        {
            // Unspaced-script text yields one unit per character, so a multi-character filler
            // there has to be counted by substring occurrences.
            if (filler.EnumerateRunes().Any(IsUnspaced)) count += Occurrences(text, filler);
            else count += units.Count(w => w == filler.ToLowerInvariant());
        }
        return count;
    }

    private static int Occurrences(string text, string piece)
    {
        if (piece.Length == 0) return 0;
        var count = 0;
        // The search resumes after each match, so overlapping occurrences are counted once, and an
        // empty piece is ruled out above so that it cannot loop forever.
        for (var index = text.IndexOf(piece, StringComparison.Ordinal); index >= 0;
            index = text.IndexOf(piece, index + piece.Length, StringComparison.Ordinal)) count++;
        return count;
    }

    public static int PunctuationCount(string text) =>
        text.Count(c => ".,?!;:，。？！；：、।؟،".Contains(c));

    /// Lower-cased units of text: runs of letters, marks and digits of any script, apostrophes kept
    /// inside a word, and each character of an unspaced script as a unit of its own.
    public static List<string> Units(string text)
    {
        var output = new List<string>();
        var current = new System.Text.StringBuilder();
        void Flush()
        {
            if (current.Length == 0) return;
            var word = current.ToString().Trim('\'');
            if (word.Length > 0) output.Add(word);
            current.Clear();
        }
        foreach (var rune in text.ToLowerInvariant().EnumerateRunes())
        {
            // Each unspaced character ends the current word and becomes a unit by itself, so "東京"
            // gives two units.
            if (IsUnspaced(rune)) { Flush(); output.Add(rune.ToString()); }
            else if (IsAlphanumeric(rune)) current.Append(rune.ToString());
            else if (rune.Value is '\'' or '’') current.Append('\'');
            else Flush();
        }
        Flush();
        return output;
    }

    private static bool IsAlphanumeric(Rune rune) =>
        Rune.IsLetterOrDigit(rune) || IsMark(rune) || Rune.GetUnicodeCategory(rune) is
            UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber;

    private static bool IsMark(Rune rune) =>
        Rune.GetUnicodeCategory(rune) is UnicodeCategory.NonSpacingMark
            or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;

    /// Scripts written with no space between words (kana, CJK ideographs, Thai, Lao, Myanmar,
    /// Khmer), where each character is counted on its own.
    public static bool IsUnspaced(Rune rune)
    {
        int v = rune.Value;
        return v is (>= 0x3040 and <= 0x30FF) or (>= 0x31F0 and <= 0x31FF) or (>= 0x3400 and <= 0x4DBF)
            or (>= 0x4E00 and <= 0x9FFF) or (>= 0xF900 and <= 0xFAFF) or (>= 0x0E00 and <= 0x0E7F)
            or (>= 0x0E80 and <= 0x0EFF) or (>= 0x1000 and <= 0x109F) or (>= 0x1780 and <= 0x17FF);
    }

    public static bool HasUnspaced(string text) => text.EnumerateRunes().Any(IsUnspaced);

    /// <summary>Whether a unit is Latin script: characters below U+0250, the Latin Extended
    /// Additional block, or combining marks.</summary>
    public static bool IsLatin(string unit) =>
        unit.EnumerateRunes().All(r => r.Value is < 0x250 or (>= 0x1E00 and <= 0x1EFF) || IsMark(r));

    /// <summary>
    /// Multiset difference: a unit is missing only once its copies in the pool are used up, so
    /// ["a","a"] against ["a"] leaves ["a"].
    /// </summary>
    public static List<string> Missing(IEnumerable<string> units, IEnumerable<string> pool)
    {
        var available = new Dictionary<string, int>();
        foreach (var unit in pool) available[unit] = available.GetValueOrDefault(unit) + 1;
        var missing = new List<string>();
        foreach (var unit in units)
        {
            if (available.GetValueOrDefault(unit) > 0) available[unit]--;
            else missing.Add(unit);
        }
        return missing;
    }

    /// <summary>
    /// Multiset containment: each word uses up one copy from the pool, so repeated words need as
    /// many copies.
    /// </summary>
    public static bool ContainsAll(IEnumerable<string> pool, IEnumerable<string> words)
    {
        var available = new Dictionary<string, int>();
        foreach (var unit in pool) available[unit] = available.GetValueOrDefault(unit) + 1;
        foreach (var unit in words)
        {
            if (available.GetValueOrDefault(unit) <= 0) return false;
            available[unit]--;
        }
        return true;
    }
}
