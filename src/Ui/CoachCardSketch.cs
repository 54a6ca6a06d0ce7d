/*
 * Builds one fixed grammar card from constants: a horizontal row of the grammar glyph, the
 * uncorrected phrase, an arrow glyph and the fix, stacked above an optional headline and
 * explanation. The expanded flag alone decides whether that second block appears and which corner
 * radius the card gets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// A sample coach card: the words to be corrected and their fix, with the rule
/// explained below when expanded.
public static class CoachCardSketch
{
    /// <summary>
    /// The phrases differ only by a trailing “s”, but they are shown as two plain text blocks
    /// rather than through BriefText, so no letters are marked.
    /// </summary>
    const string Before = "each of the segment", After = "each of the segments";
    const string Headline = "Plural after “each of”", Explanation = "“Each of” is followed by a plural noun — the phrase already picks one out of many.";

    public static Control Build(bool expanded)
    {
        // The one grammar tint colours both the leading glyph and the fix text.
        var tint = CoachKindInfo.Tint(CoachKind.Grammar);
        var inline = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        inline.Children.Add(Icons.Glyph(CoachKindInfo.Glyph(CoachKind.Grammar), 10, tint, 12));
        inline.Children.Add(new TextBlock { Text = Before, FontSize = 11, Foreground = Palette.Secondary, VerticalAlignment = VerticalAlignment.Center });
        inline.Children.Add(Icons.Glyph("\uE72A", 8, Palette.Tertiary, 10));
        inline.Children.Add(new TextBlock { Text = After, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = tint, VerticalAlignment = VerticalAlignment.Center });
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(inline);
        if (expanded)
        {
            var explain = new StackPanel { Spacing = 4 };
            explain.Children.Add(new TextBlock { Text = Headline, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Palette.Ink });
            explain.Children.Add(new TextBlock { Text = Explanation, FontSize = 10, Foreground = Palette.Secondary, TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(explain);
        }
        // The radius is 14 collapsed and 10 expanded; MaxWidth 300 is what makes the explanation
        // wrap.
        return new Border
        {
            Padding = new Thickness(10, 8), Margin = new Thickness(0, 2, 0, 0), MaxWidth = 300, HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(expanded ? 10 : 14), Background = Palette.Surface,
            BorderBrush = Palette.Hairline, BorderThickness = new Thickness(1), Child = stack,
        };
    }
}
