using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// The pieces every translation is shown with — in the pill's card, in the record sheet, in the
/// history and the bar's recent list — so a translation reads the same wherever it turns up.
/// </summary>
public static class TranslateViews
{
    static readonly IBrush BadgeFill = Palette.DynamicAlpha(0x3D6584, 0.12, 0x8FB4D3, 0.18);

    /// <summary>The in-English blue's source language, when the two spoken languages name one.</summary>
    static string? Source => SpokenLanguages.Other(Settings.Shared.PreferredLanguages);

    /// <summary>The small blue tag that marks an entry as translated.</summary>
    public static Border Badge(double size) => new()
    {
        CornerRadius = new CornerRadius(size),
        Padding = new Thickness(Math.Round(size * 0.6), Math.Round(size * 0.12)),
        Background = BadgeFill,
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = TranslateWording.Badge(), FontSize = size, FontWeight = FontWeight.SemiBold,
            Foreground = Palette.InEnglish,
        },
    };

    /// <summary>The card's title: the translate mark and what it was translated from.</summary>
    public static Control Header(FindingsStack.Metrics m)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(Icons.Glyph("\uE8C1", m.ChipIcon, Palette.InEnglish, m.ChipIcon + 4));
        row.Children.Add(new TextBlock
        {
            Text = TranslateWording.CardTitle(Source), FontSize = m.ChipLabel, FontWeight = FontWeight.SemiBold,
            Foreground = Palette.InEnglish, VerticalAlignment = VerticalAlignment.Center,
        });
        return row;
    }

    /// <summary>
    /// The words said in English along the way — progress worth seeing. One trimmed line when
    /// <paramref name="compact"/>, otherwise the words wrap under their caption.
    /// </summary>
    public static Control ProgressLine(IReadOnlyList<string> words, FindingsStack.Metrics m, bool compact)
    {
        var caption = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        caption.Children.Add(Icons.Glyph("\uE73E", m.AlsoIcon, PillBrushes.Coin, m.AlsoIcon + 2));
        caption.Children.Add(new TextBlock
        {
            Text = L.T("home.stats.saidInEnglish").ToUpper(L.Culture), FontSize = m.LabelTitle,
            FontWeight = FontWeight.SemiBold, Foreground = CardInk.Said, VerticalAlignment = VerticalAlignment.Center,
        });
        var said = new TextBlock
        {
            Text = string.Join(", ", words), FontSize = m.AlsoRow, Foreground = Palette.InEnglish,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (!compact)
        {
            said.TextWrapping = TextWrapping.Wrap;
            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(caption);
            stack.Children.Add(said);
            return stack;
        }
        said.TextTrimming = TextTrimming.CharacterEllipsis;
        said.Margin = new Thickness(8, 0, 0, 0);
        var line = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        line.Children.Add(caption);
        line.Children.Add(said.Column(1));
        return line;
    }

    /// <summary>
    /// A translation itself: what it reads as, under it what was said, the English words said along
    /// the way, the phrase to try next, and — in the pill — the way to the full record.
    /// </summary>
    /// <param name="progress">The words said in English; the card's own when null.</param>
    /// <param name="onSeeAll">Opens the full record; no link without it.</param>
    /// <param name="width">The column's width, where the host does not set one.</param>
    public static Control Body(TranslationCard card, FindingsStack.Metrics m, IReadOnlyList<string>? progress,
        Action? onSeeAll, double? width)
    {
        var stack = new StackPanel { Spacing = m.InnerSpacing };
        if (width is { } w) stack.Width = w;
        stack.Children.Add(new TextBlock
        {
            Text = card.Typed, FontSize = m.Headline, FontWeight = FontWeight.SemiBold,
            Foreground = Palette.Ink, TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new Border
        {
            BorderBrush = Palette.Hairline, BorderThickness = new Thickness(2, 0, 0, 0), Padding = new Thickness(10, 0, 0, 0),
            Child = new TextBlock
            {
                Text = card.Said, FontSize = m.Quote, FontStyle = Style.Italic, FontFamily = Style.Serif,
                Foreground = CardInk.Said, TextWrapping = TextWrapping.Wrap,
            },
        });
        var words = progress ?? card.SaidInEnglish;
        if (words.Count > 0) stack.Children.Add(ProgressLine(words, m, false));
        if (card.TryNext is { Said.Length: > 0 } next)
        {
            var tryNext = new StackPanel { Spacing = 4 };
            tryNext.Children.Add(new TextBlock
            {
                Text = L.T("coach.words.tryNext").ToUpper(L.Culture), FontSize = m.LabelTitle,
                FontWeight = FontWeight.SemiBold, Foreground = CardInk.Said,
            });
            var phrase = new TextBlock { FontSize = m.Excerpt, TextWrapping = TextWrapping.Wrap };
            phrase.Inlines!.Add(new Run(next.Said) { Foreground = Palette.Ink });
            phrase.Inlines.Add(new Run("  →  ") { Foreground = CardInk.Said });
            phrase.Inlines.Add(new Run(next.English) { Foreground = Palette.InEnglish });
            tryNext.Children.Add(phrase);
            stack.Children.Add(tryNext);
        }
        if (onSeeAll is not null)
        {
            var seeAll = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 4, Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand), HorizontalAlignment = HorizontalAlignment.Left,
            };
            seeAll.Children.Add(new TextBlock
            {
                Text = L.T("pill.seeAll"), FontSize = 14, FontWeight = FontWeight.Medium, Foreground = CardInk.Muted,
            });
            var arrow = Icons.Glyph("\uF0AF", 11, CardInk.Muted, 13);
            // Tilted, as the card's other outward link is.
            arrow.RenderTransform = new RotateTransform(-45);
            seeAll.Children.Add(arrow);
            seeAll.PointerPressed += (_, e) => { onSeeAll(); e.Handled = true; };
            stack.Children.Add(seeAll);
        }
        return stack;
    }
}
