using System;
using System.Collections.Generic;

namespace NorneVik.Core;

/// <summary>
/// The narrated reply's prose: the daemon's own markdown-lite, a bounded subset read here.
/// Only `**bold**` spans are interpreted; every other character (the staff lines'
/// backticks and square brackets included) stays literal text, so the same prose renders the
/// same way read from the abbreviated text.
/// </summary>
public static class CoachProse
{
    /// <summary>
    /// One run of the prose with its bold attribute: contiguous and covering the
    /// canonical string exactly, <c>**</c> delimiters consumed as structure rather than content.
    /// </summary>
    public readonly record struct Piece(string Text, bool Bold);

    /// <summary>
    /// Spans within one sentence (keep bolds per sentence and short, because marked
    /// glyphs are raised past ascender clearance and can touch the preceding line): an opening
    /// marker directly followed by a space isn't one, so an ordinary star sequence stays plain,
    /// and a span with no closing marker on the same piece falls back to the same rule.
    /// </summary>
    public static IReadOnlyList<Piece> Pieces(string raw)
    {
        // An empty string gives an empty list, not one empty piece.
        var pieces = new List<Piece>();
        // Without a marker the whole string is one plain piece.
        if (!raw.Contains("**", StringComparison.Ordinal))
        {
            if (raw.Length > 0)
            {
                pieces.Add(new Piece(raw, false));
            }
            return pieces;
        }
        var start = 0;
        var cursor = 0;
        while (cursor < raw.Length)
        {
            var open = raw.IndexOf("**", cursor, StringComparison.Ordinal);
            if (open < 0)
            {
                break;
            }
            var contentStart = open + 2;
            // An opener followed by whitespace, the end of the string, or a third star stays
            // literal. For example, "** x**" remains plain text.
            if (contentStart >= raw.Length || char.IsWhiteSpace(raw[contentStart]) || raw[contentStart] == '*')
            {
                // Skipping only the two stars lets a later pair still open a span.
                cursor = open + 2;
                continue;
            }
            var close = FindClose(raw, contentStart);
            if (close < 0)
            {
                // An opener with no valid close leaves it and everything after it as literal plain
                // text.
                break;
            }
            if (open > start)
            {
                pieces.Add(new Piece(raw[start..open], false));
            }
            // Content hugs its markers, so annotation balloons sit snug against the span.
            pieces.Add(new Piece(raw[contentStart..close], true));
            // Both markers are consumed; scanning resumes after the closer.
            start = cursor = close + 2;
        }
        if (start < raw.Length)
        {
            pieces.Add(new Piece(raw[start..], false));
        }
        return pieces;
    }

    /// <summary>The next `**` that can close a span: not against whitespace (an opener's twin), not part of a longer star run.</summary>
    private static int FindClose(string raw, int from)
    {
        var at = from;
        while (true)
        {
            var close = raw.IndexOf("**", at, StringComparison.Ordinal);
            if (close < 0)
            {
                return -1;
            }
            // The closer must follow a non-space character and cannot sit at the content start, so
            // a span is never empty. For example, "**a b**" gives the bold piece "a b".
            if (close > from && !char.IsWhiteSpace(raw[close - 1]))
            {
                return close;
            }
            // Stepping one character lets the search find a valid pair inside a longer star run.
            at = close + 1;
        }
    }
}
