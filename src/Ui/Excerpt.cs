using System;

namespace NorneVik.Ui;

/// <param name="Before">Context just left of the match, prefixed <c>…</c> when cut.</param>
/// <param name="Match">The matched phrase, exactly as it reads in the text.</param>
/// <param name="After">Context just right of the match, suffixed <c>…</c> when cut.</param>
public readonly record struct Excerpt(string Before, string Match, string After)
{
    private const int Window = 64;

    /// <summary>
    /// Returns null when the trimmed phrase or the text is empty, or the phrase isn't found; only
    /// the first case-insensitive match is used.
    /// </summary>
    public static Excerpt? Of(string phrase, string text)
    {
        phrase = phrase.Trim();
        if (phrase.Length == 0 || text.Length == 0)
        {
            return null;
        }
        var start = text.IndexOf(phrase, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return null;
        }
        var end = start + phrase.Length;

        // Cut the context back to a word boundary, and say so with an ellipsis — plain text cut mid-word is the
        // one thing that immediately reads as broken.
        var from = Math.Max(0, start - Window);
        var until = Math.Min(text.Length, end + Window);
        if (from > 0)
        {
            // The search stops at the match itself, so a space inside the phrase never moves the
            // cut; with no space in the window, the cut stays mid-word.
            var space = text.IndexOf(' ', from, start - from);
            if (space >= 0)
            {
                from = space + 1;
            }
        }
        if (until < text.Length)
        {
            // Searches backward from the window's last character down to the match end only, so
            // the match is never trimmed.
            var space = text.LastIndexOf(' ', until - 1, until - end);
            if (space >= 0)
            {
                until = space;
            }
        }

        // Zero means the context reaches the text's start, so nothing was cut and no ellipsis is
        // added.
        var lead = from == 0 ? "" : "…";
        return new Excerpt(
            lead + text[from..start],
            text[start..end],
            text[end..until] + (until == text.Length ? "" : "…"));
    }
}
