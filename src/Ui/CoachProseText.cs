using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// The coach's prose PRINTED. Wraps to any width and says <b>all</b> of its words.
/// <paramref name="strong"/> is the one emphasis choice a surface can't make alone: without it, bold pieces
/// weight up (700); with it, they are picked out by that color at 600.
public static class CoachProseText
{
    public static TextBlock Block(string raw, double size, IBrush foreground, IBrush? strong = null)
    {
        var block = new TextBlock
        {
            FontSize = size,
            Foreground = foreground,
            TextWrapping = TextWrapping.Wrap
        };
        var pieces = CoachProse.Pieces(raw);
        // With no bold piece the raw string is set whole, with no runs, and that raw text is
        // exactly what is shown.
        if (pieces.All(p => !p.Bold))
        {
            block.Text = raw;
            return block;
        }
        block.Inlines = new Avalonia.Controls.Documents.InlineCollection();
        foreach (var piece in pieces)
        {
            var run = new Avalonia.Controls.Documents.Run(piece.Text);
            // A strong brush swaps weight for color: SemiBold plus that brush rather than Bold, so
            // emphasis doesn't rely on weight alone.
            if (piece.Bold && strong is not null)
            {
                run.FontWeight = Avalonia.Media.FontWeight.SemiBold;
                run.Foreground = strong;
            }
            else if (piece.Bold)
            {
                run.FontWeight = Avalonia.Media.FontWeight.Bold;
            }
            block.Inlines.Add(run);
        }
        return block;
    }
}
