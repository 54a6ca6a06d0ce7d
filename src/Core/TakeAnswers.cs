using System.Globalization;
using System.Text;

namespace NorneVik.Core;

/// <summary>
/// Whether a take returned anything worth reading.
/// </summary>
public static class TakeAnswers
{
    /// <summary>True when <paramref name="text"/> has a letter, digit or symbol in it.</summary>
    /// <remarks>
    /// A take that is only punctuation, such as a bare period, does not count as answered.
    /// </remarks>
    public static bool HasWords(string text)
    {
        // Null and empty both read as unanswered.
        if (string.IsNullOrEmpty(text)) return false;

        // Runes keep a surrogate pair together, so an emoji or a supplementary ideograph is judged
        // by its own category.
        foreach (var rune in text.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);

            // UnicodeCategory orders letters, combining marks and numbers first, so this one
            // comparison admits all of them, marks included. Symbols are listed separately, and
            // ModifierSymbol is left out, so a lone caret or accent does not count as an answer.
            if (category <= UnicodeCategory.OtherNumber
                || category is UnicodeCategory.MathSymbol
                    or UnicodeCategory.CurrencySymbol
                    or UnicodeCategory.OtherSymbol)
            {
                return true;
            }
        }

        return false;
    }
}
