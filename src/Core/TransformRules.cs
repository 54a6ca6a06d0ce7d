using System;

namespace NorneVik.Core;

/// <summary>
/// The pure half of the selection transforms — everything decidable without a machine: what
/// counts as a selection worth sending (the caller must refuse BEFORE spending a model call),
/// and turning the model's rewrite back into the exact same selection span.
/// </summary>
public static class TransformRules
{
    /// <summary>The longest trimmed selection that is sent.</summary>
    public const int MaxSelectionChars = 6000;

    public enum Refusal
    {
        /// <summary>
        /// Sent as is; only None means the model call may be made.
        /// </summary>
        None,
        /// <summary>Trimmed length under 2 chars.</summary>
        TooShort,
        /// <summary>Over MaxSelectionChars.</summary>
        TooLong,
    }

    /// <summary>The trimmed selection and whether it is worth sending, decided in one place.</summary>
    public static (string Trimmed, Refusal Why) Prepare(string selection)
    {
        var trimmed = selection.Trim();
        // Checked on the trimmed text, so a whitespace-only selection of any length is TooShort. A
        // one-character word is also refused.
        if (trimmed.Length < 2) return (trimmed, Refusal.TooShort);
        // Length is in UTF-16 code units, so text outside the BMP counts two per character toward
        // the 6000 limit.
        if (trimmed.Length > MaxSelectionChars) return (trimmed, Refusal.TooLong);
        return (trimmed, Refusal.None);
    }

    /// <summary>
    /// The replacement that puts the rewrite back where the selection was — the selection's
    /// leading and trailing whitespace kept around the rewrite. Null when the result is empty or
    /// identical to what was sent: nothing to paste.
    /// </summary>
    public static string? Replacement(string selection, string sent, TransformResult result)
    {
        var fresh = result.Text;
        // Compared against the trimmed text that was sent, not the raw selection, so an unchanged
        // rewrite pastes nothing.
        if (fresh == null || fresh.Length == 0 || fresh == sent) return null;
        // Whitespace taken from the original selection: "  hi\n" with rewrite "Hi." gives "
        // Hi.\n".
        var leading = selection[..(selection.Length - selection.TrimStart().Length)];
        var trailing = selection[(selection.TrimEnd().Length)..];
        return leading + fresh + trailing;
    }
}
