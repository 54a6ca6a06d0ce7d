using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace NorneVik.Core;

/// <summary>
/// Word-boundary detection: given the character on each side of the
/// caret, does one unit end here and the next begin?
///
/// <para>
/// Must be <b>deterministic</b> and <b>script-aware</b>. A switch from
/// Devanagari to the Latin alphabet is a token boundary. Because a
/// Devanagari letter and a Latin word are different scripts, English
/// typed after Hindi never forms one token with it.
/// </para>
///
/// <para>
/// Driver contract: <b>negative means "start or end of content."</b>
/// IsBoundary(c, -1) is true.
/// </para>
/// </summary>
public static class WordBoundary
{
    // MARK: script ranges

    // Unicode code points are NOT UTF-16 code units. Everything here is
    // defined in code points.

    private static readonly (int Start, int End, string Script)[] Ranges =
    {
        (0x0000, 0x036F, "latin"),
        (0x0370, 0x03FF, "greek"),
        (0x0400, 0x052F, "cyrillic"),
        (0x0530, 0x058F, "armenian"),
        (0x0590, 0x05FF, "hebrew"),
        (0x0600, 0x06FF, "arabic"),
        (0x0750, 0x077F, "arabic"),
        (0x0870, 0x08FF, "arabic"),

        // Indic — each script is its own class. The 128-per-script split
        // costs nothing (word-ness comes from IsWordChar, not the class)
        // and keeps Hindi and Tamil from looking like one script.
        (0x0900, 0x0DFF, "indic"),

        (0x0E00, 0x0E7F, "thai"),
        (0x0E80, 0x0EFF, "lao"),
        (0x0F00, 0x0FFF, "tibetan"),
        (0x1000, 0x109F, "myanmar"),
        (0x10A0, 0x10FF, "georgian"),
        (0x1100, 0x11FF, "hangul"),
        (0x1780, 0x17FF, "khmer"),
        (0x1C80, 0x1C8F, "cyrillic"),
        (0x1E00, 0x1EFF, "latin"),
        (0x1F00, 0x1FFF, "greek"),
        (0x2C60, 0x2C7F, "latin"),
        (0x2DE0, 0x2DFF, "cyrillic"),
        (0x2E80, 0x2FDF, "cjk"),
        (0x3005, 0x3007, "cjk"),
        (0x3021, 0x3029, "cjk"),
        (0x3038, 0x303B, "cjk"),
        (0x3040, 0x30FF, "cjk"),
        (0x3130, 0x318F, "hangul"),
        (0x31F0, 0x31FF, "cjk"),
        (0x3400, 0x4DBF, "cjk"),
        (0x4E00, 0x9FFF, "cjk"),
        (0xA640, 0xA69F, "cyrillic"),
        (0xA720, 0xA7FF, "latin"),
        (0xA960, 0xA97F, "hangul"),
        (0xAC00, 0xD7FF, "hangul"),
        (0xF900, 0xFAFF, "cjk"),
        // Hebrew presentation forms are Hebrew, not "other".
        (0xFB1D, 0xFB4F, "hebrew"),
        (0xFB50, 0xFDFF, "arabic"),
        (0xFE70, 0xFEFF, "arabic"),
        (0xFF10, 0xFF19, "latin"),
        (0xFF21, 0xFF3A, "latin"),
        (0xFF41, 0xFF5A, "latin"),
        (0xFF66, 0xFF9F, "cjk"),
        (0xFFA0, 0xFFDC, "hangul"),
        (0x20000, 0x3FFFF, "cjk")
    };

    /// <summary>
    /// These classes put a boundary between any two characters, so each character of them is its
    /// own unit.
    /// </summary>
    private static readonly HashSet<string> Unspaced = new()
    {
        "cjk", "thai", "lao", "khmer", "myanmar"
    };

    /// <summary>Script class of a code point. Indic ranges are split per
    /// script so Devanagari and Tamil never accidentally look identical.</summary>
    public static string ScriptClass(int cp)
    {
        // Ranges must stay sorted by start and must not overlap: the scan stops at the first range
        // that starts past cp, so an out-of-order entry would be skipped.
        foreach (var (start, end, script) in Ranges)
        {
            // Once cp is below a start, no later range can hold it; cp falls in a gap between
            // ranges.
            if (cp < start)
                break;
            // The indic block spans several scripts; cp >> 7 tags each 128-code-point slice, so
            // 0x0915 gives "indic18" and 0x0B95 gives "indic23", and the two never match.
            if (cp <= end)
                return script == "indic" ? $"indic{cp >> 7}" : script;
        }

        // Gaps, negative values and anything above 0x3FFFF land here; all such characters share
        // one class.
        return "other";
    }

    /// <summary>True for scripts written without spaces between words.</summary>
    public static bool IsUnspaced(int cp) => Unspaced.Contains(ScriptClass(cp));

    /// <summary>True for combining marks — they always belong to whatever
    /// they combine with, so they must never cause a split.</summary>
    private static bool IsMark(int cp)
    {
        // Invalid code points, such as lone surrogates, come back as OtherNotAssigned and so are
        // never marks.
        var cat = CategoryOf(cp);
        return cat is UnicodeCategory.NonSpacingMark
            or UnicodeCategory.SpacingCombiningMark
            or UnicodeCategory.EnclosingMark;
    }

    /// <summary>True for characters that extend a token: letters, digits
    /// and other numbers, and combining marks.</summary>
    public static bool IsWordChar(int cp)
    {
        // Surrogate halves and values above 0x10FFFF are not word characters, so IsBoundary splits
        // around them.
        var cat = CategoryOf(cp);
        return cat is UnicodeCategory.UppercaseLetter
            or UnicodeCategory.LowercaseLetter
            or UnicodeCategory.TitlecaseLetter
            or UnicodeCategory.ModifierLetter
            or UnicodeCategory.OtherLetter
            or UnicodeCategory.LetterNumber
            or UnicodeCategory.DecimalDigitNumber
            or UnicodeCategory.OtherNumber
            or UnicodeCategory.NonSpacingMark
            or UnicodeCategory.SpacingCombiningMark
            or UnicodeCategory.EnclosingMark;
    }

    /// <summary>
    /// True where one unit ends between <paramref name="before"/>
    /// and <paramref name="after"/> (code points; negative = start or end).
    /// </summary>
    public static bool IsBoundary(int before, int after)
    {
        // Negative stands for the start or end of the content, which always ends a unit.
        if (before < 0 || after < 0)
            return true;

        // Whitespace and punctuation end a token.
        if (!IsWordChar(before) || !IsWordChar(after))
            return true;

        // Checked before the script compare: a combining mark may sit in another range or in none,
        // and splitting there would tear it from its base.
        if (IsMark(after))
            return false;

        // Different scripts are different tokens. End a Devanagari run and
        // start Latin, and the two never form one token.
        var beforeScript = ScriptClass(before);
        // A mark in the before slot still goes through the script compare, so a letter after a
        // mark may split from it.
        var afterScript = ScriptClass(after);
        if (beforeScript != afterScript)
            return true;

        // Scripts written without spaces: every character is its own unit.
        if (Unspaced.Contains(beforeScript))
            return true;

        // Same spaced script: one token.
        return false;
    }

    /// <summary>
    /// Takes code points rather than chars so characters above 0xFFFF, such as the 0x20000 block,
    /// classify as one unit.
    /// </summary>
    private static UnicodeCategory CategoryOf(int cp)
    {
        // new Rune throws on surrogates and values above 0x10FFFF; this guard keeps it from being
        // reached with them.
        if (!Rune.IsValid(cp))
            return UnicodeCategory.OtherNotAssigned;

        // Needs to agree with Parse: WireValue lowercases the enum name, so a member whose
        // lowercase name differs from its Parse string would not round-trip.
        return Rune.GetUnicodeCategory(new Rune(cp));
    }
}
