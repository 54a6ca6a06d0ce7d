using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorneVik.Ui;

/// <summary>
/// Style cards, and the row that lays them side by side.
/// </summary>
public static class StyleCards
{
    /// <summary>
    /// The cards are copied to an array once, so the lazy selection that builds them runs a single
    /// time.
    /// </summary>
    public static Control Row(IEnumerable<Control> cards, double gap = 14) =>
        PageKit.Columns(gap, cards.ToArray());

    /// <summary>
    /// One selectable card. It shows a title, a detail line, and the example in a bubble.
    /// It can also show an avatar letter.
    /// </summary>
    /// <param name="avatar">The letter for the avatar circle, or null for none.</param>
    /// <param name="marks">
    /// The words of the example to highlight. They are highlighted only while the card is hovered.
    /// </param>
    public static Control Card(string title, string detail, string example, bool selected,
        string? avatar, Action action, bool italic = false, IReadOnlyList<string>? marks = null,
        double minHeight = 250)
    {
        // Rows: title, detail, free space, example bubble, avatar. The star row pushes the bubble
        // and avatar to the bottom of cards of unequal height.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
            Margin = new Thickness(16),
        };

        // Scales the title down, rather than wrapping it, when the card is too narrow.
        grid.Children.Add(new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = title, FontFamily = Frame.Display, FontSize = 25, Foreground = Frame.Ink },
        });

        grid.Children.Add(PageKit.Spaced(PageKit.Row(PageKit.Text(detail, 13, Frame.Muted, italic: true), 1), top: 4, bottom: 16));

        // The example. Its marks are highlighted only while the card is hovered.
        var bubbleText = new TextBlock
        {
            FontSize = 12.5,
            FontStyle = italic ? FontStyle.Italic : FontStyle.Normal,
            Foreground = Frame.Ink,
            LineHeight = 19,
            TextWrapping = TextWrapping.Wrap,
        };

        void DrawExample(bool hovering)
        {
            // Rebuilt from scratch on each hover change, so the old runs must be cleared first.
            bubbleText.Inlines!.Clear();
            // With no marks, or when not hovered, the whole example is one unmarked run.
            IEnumerable<(string Text, bool Marked)> spans = hovering && marks is { Count: > 0 }
                ? Marked(example, marks)
                : new[] { (example, false) };
            foreach (var (text, marked) in spans)
            {
                var run = new Run(text);
                if (marked) run.Background = PageKit.Solid(0xF6DFA0);
                bubbleText.Inlines.Add(run);
            }
        }
        DrawExample(false);
        var bubble = new Border
        {
            Background = PageKit.Solid(0xF2F6F1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = bubbleText,
        };
        grid.Children.Add(PageKit.Row(bubble, 3));

        if (avatar != null)
        {
            var letter = new TextBlock
            {
                Text = avatar,
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                Foreground = selected ? Brushes.White : Frame.AccentText,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var circle = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
                Background = selected ? Frame.Accent : PageKit.ChartFill,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0),
                Child = letter,
            };
            grid.Children.Add(PageKit.Row(circle, 4));
        }

        // The card itself, outlined and shadowed in the accent when selected.
        var card = new PressableBorder
        {
            Background = Brushes.White,
            BorderBrush = selected ? Frame.Accent : Frame.RowLine,
            BorderThickness = new Thickness(selected ? 1.5 : 1),
            CornerRadius = new CornerRadius(12),
            MinHeight = minHeight,
            BoxShadow = selected ? BoxShadows.Parse("0 0 0 3 #1F2F7042") : default,
            Child = grid,
        };
        void ShowMarks(bool hovering)
        {
            DrawExample(hovering);
            // A selected card keeps its accent border; only unselected cards change border on
            // hover.
            if (!selected) card.BorderBrush = hovering ? Frame.Line : Frame.RowLine;
        }
        card.PointerEntered += (_, _) => ShowMarks(true);
        card.PointerExited += (_, _) => ShowMarks(false);
        AutomationProperties.SetName(card, title);

        return FrameKit.Pressable(card, action);
    }

    /// <summary>
    /// Breaks <paramref name="text"/> into runs that are marked and runs that are not.
    /// Only the first occurrence of each mark is marked.
    /// </summary>
    public static IReadOnlyList<(string Text, bool Marked)> Marked(string text, IReadOnlyList<string> marks)
    {
        // One flag per character; marks that overlap or touch merge into one marked run.
        var covered = new bool[text.Length];
        foreach (var mark in marks)
        {
            // Ordinal and case-sensitive. A mark not found is skipped, and an empty mark is found
            // at 0 and covers nothing.
            var at = text.IndexOf(mark, StringComparison.Ordinal);
            if (at < 0) continue;
            for (var i = at; i < at + mark.Length; i++) covered[i] = true;
        }

        var runs = new List<(string, bool)>();
        var start = 0;
        // Starts at 1 and runs to the length, so the last run is flushed when i reaches the end.
        // For "ab cd" with mark "cd": runs "ab " unmarked and "cd" marked.
        for (var i = 1; i <= text.Length; i++)
        {
            if (i < text.Length && covered[i] == covered[start]) continue;
            // For empty text this adds one empty unmarked run; the length check keeps covered[0]
            // from being read.
            runs.Add((text.Substring(start, i - start), covered.Length > 0 && covered[start]));
            start = i;
        }
        return runs;
    }
}
