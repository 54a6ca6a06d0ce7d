namespace NorneVik.Core;

/// <summary>
/// A word change between two fields, reduced to the part that changed: the
/// common head and tail of both words are kept, and only a short pure insertion or
/// deletion of letters between them is reported. Anything else — whitespace in either
/// word, no change, a replacement, too many changed letters, too little kept, or a change
/// that is not all letters — leaves no edit and the caller keeps its whole word.
/// </summary>
/// <param name="Head">The common start of both fields.</param>
/// <param name="Removed">Before-field letters at the edit; empty for an insertion.</param>
/// <param name="Added">After-field letters at the edit; empty for a pure delete.</param>
/// <param name="Rest">The common end of both fields.</param>
public sealed record LetterEdit(string Head, string Removed, string Added, string Rest)
{
    /// <summary>
    /// Beyond this many changed letters the word itself is the better answer.
    /// </summary>
    public const int MaxLetters = 3;

    /// <summary>
    /// Floor of the common head+tail: with less overlap than this no letter edit is offered.
    /// </summary>
    public const int MinKept = 3;

    public static LetterEdit? Between(string old, string @new)
    {
        // A field with whitespace is not a single word; equal fields have no edit.
        if (old.Any(char.IsWhiteSpace) || @new.Any(char.IsWhiteSpace) || old == @new) return null;
        var pre = 0;
        while (pre < old.Length && pre < @new.Length && old[pre] == @new[pre]) pre++;
        var suf = 0;
        // The tail is bounded by what remains after the head, so head and tail never overlap; "aa"
        // to "aaa" gives pre 2, suf 0, added "a".
        while (suf < old.Length - pre && suf < @new.Length - pre
            && old[^(suf + 1)] == @new[^(suf + 1)]) suf++;

        var removedLen = old.Length - suf - pre;
        var addedLen = @new.Length - suf - pre;
        var removed = old[pre..^suf];
        var added = @new[pre..^suf];
        // Example: "colour" to "color" gives pre 4, suf 1, removed "u", added "", kept 5, so the
        // edit is accepted.
        if (removedLen == 0 == (addedLen == 0)            // exactly one side must be empty: a pure insertion or deletion
            || Math.Max(removedLen, addedLen) > MaxLetters
            || pre + suf < MinKept
            || !(removed + added).All(char.IsLetter)) return null;
        // Head and Rest are taken from old; they are equal in both fields.
        return new LetterEdit(old[..pre], removed, added, old[^suf..]);
    }
}
