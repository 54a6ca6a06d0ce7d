using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// The findings of one check. The opened one shows what is wrong, the better version and
/// why; the others fold into rows that open on click. The same shape serves the floating
/// pill and the record sheet; only the size differs.
public sealed class FindingsStack : StackPanel
{
    /// Sizes used where it is presented: the pill and the modal.
    public sealed record Metrics(
        double Headline = 18, double Quote = 16, double Explanation = 15, double Excerpt = 14,
        double AlsoRow = 14, double AlsoIcon = 12, double ChipIcon = 14, double ChipLabel = 14,
        double LabelTitle = 12, double AlsoStem = 14, double AlsoPill = 14.5,
        double RowSpacing = 6, double InnerSpacing = 12, double OpenedPadding = 14)
    {
        public static readonly Metrics Pill = new();
        public static readonly Metrics Modal = new(Headline: 19, Quote: 17, Explanation: 16,
            Excerpt: 15, AlsoRow: 15, AlsoIcon: 13, ChipIcon: 15, ChipLabel: 14, LabelTitle: 12,
            AlsoStem: 15, AlsoPill: 15.5, RowSpacing: 7, InnerSpacing: 14, OpenedPadding: 16);
    }

    /// The corrected piece a finding presents: what kind of fix it is, what was wrong, the
    /// better version, the why, and the alternatives.
    public sealed record Item(CoachKind Kind, string Before, string After, string Headline,
        string Explanation, IReadOnlyList<string> Alternatives, string? Target = null,
        BriefForm? Form = null)
    {
        public static Item From(CoachTip tip) => new(tip.Kind, tip.Before, tip.After, tip.Headline,
            tip.Explanation, tip.Alternatives, tip.Target, tip.Form);

        public static Item From(CoachAside aside) => new(aside.Kind, aside.Before, aside.After,
            aside.Headline, aside.Explanation, Array.Empty<string>(), aside.Target, aside.Form);
    }

    /// The fix as one line with the change marked in place, when it is small enough to read
    /// that way. Null for a gap, or when the change is too large to go in line.
    public static Brief? InPlace(Item item)
    {
        // A gap adds what was missing rather than changing words, so it has no in-place form.
        if (item.Kind == CoachKind.Gap) return null;
        var brief = Brief.Make(item.Before, item.After, item.Form);

        return brief switch
        {
            Brief.Insert => brief,
            Brief.Inline i when Brief.IsSmallEdit(i.Struck, i.Fix) => brief,
            _ => null
        };
    }

    private readonly IReadOnlyList<Item> _items;
    private readonly string _utterance;
    private readonly Metrics _m;
    private int _opened;
    public Action<int>? OnOpen;
    private readonly bool _foldOthers;
    private readonly IReadOnlyList<string> _progress;
    private readonly bool _pendingRow;

    public FindingsStack(IReadOnlyList<Item> items, int opened, bool foldOthers = true,
        string utterance = "", Metrics? metrics = null, IReadOnlyList<string>? progress = null,
        bool pendingRow = false)
    {
        _items = items;
        // The index is clamped into the item range, so -3 opens the first finding and 9 of 4 opens
        // the last. With no items the upper bound is -1, so no index matches and nothing is
        // opened.
        _opened = Math.Min(Math.Max(0, opened), items.Count - 1);
        _foldOthers = foldOthers;
        _utterance = utterance;
        _m = metrics ?? Metrics.Pill;
        _progress = progress ?? Array.Empty<string>();
        _pendingRow = pendingRow;
        Spacing = _m.RowSpacing;
        Build();
    }

    /// <summary>
    /// Setting the same index does nothing; any other value rebuilds every row, which also drops
    /// the click handlers of the old rows.
    /// </summary>
    public int Opened { get => _opened; set { if (_opened == value) return;
            _opened = value; Children.Clear(); Build(); } }

    private void Build()
    {
        // The gap below the progress line tops the panel's row spacing up to the inner spacing;
        // with the pill sizes that is 12 - 6 = 6, and never less than zero.
        if (_progress.Count > 0)
            Children.Add(PageKit.Spaced<Control>(TranslateViews.ProgressLine(_progress, _m, false),
                0, 0, 0, Math.Max(0, _m.InnerSpacing - _m.RowSpacing)));

        for (var i = 0; i < _items.Count; i++)
        {
            // When folding is off, every finding is shown opened.
            if (_foldOthers && i != _opened)
            {
                var row = AlsoRow(_items[i]);
                var index = i;
                // The index is copied before the closure so each row opens its own finding and not
                // the last value of the loop counter. The stack opens the row itself before
                // telling the listener, and marks the press handled so it goes no further.
                row.PointerPressed += (_, e) => { Opened = index; OnOpen?.Invoke(index); e.Handled = true; };
                Children.Add(row);
            }
            else Children.Add(OpenedFinding(_items[i]));
        }

        if (_pendingRow) Children.Add(PendingPlaceholder());
    }

    private Control OpenedFinding(Item item)
    {
        var block = new StackPanel { Spacing = _m.InnerSpacing };
        // The kind chip only tells findings apart, so it is left out when there is just one.
        if (_items.Count > 1) block.Children.Add(CategoryChip(item.Kind, _m));

        var headline = item.Headline;
        if (headline is { Length: > 0 })
            block.Children.Add(new TextBlock
            {
                Text = headline, FontSize = _m.Headline, FontWeight = FontWeight.SemiBold, Foreground = Palette.Ink,
                TextWrapping = TextWrapping.Wrap
            });

        var quotes = new StackPanel { Spacing = 6 };
        // A small edit reads best as one line with the change marked in place; larger changes and
        // gaps show the before and after as separate quotes.
        var inPlace = InPlace(item);
        if (inPlace is not null)
            quotes.Children.Add(BriefText.Line(inPlace, new BriefText.Look(_m.Quote,
                CoachKindInfo.Tint(item.Kind), CardInk.Muted, CardInk.Said,
                FontWeight.Normal, 9.0, 5, 160,
                true, true)));
        else
        {
            quotes.Children.Add(Quote(item.Before, CardInk.Said, CoachKindInfo.MarksBeforeAsWrong(item.Kind), said: null));
            // A gap's after text has the added words set in bold rather than underlined as
            // evidence.
            quotes.Children.Add(item.Kind == CoachKind.Gap ? GapAfter(item)
                : Quote(item.After, CoachKindInfo.Tint(item.Kind), strikethrough: false, said: item.Before));
        }
        var where = WhereYouSaidIt(item);
        if (where is not null) quotes.Children.Add(where);
        block.Children.Add(quotes);

        var explanation = item.Explanation;
        if (explanation is { Length: > 0 })
        {
            // The prose is set one point above the explanation size.
            var body = CoachProseText.Block(explanation, _m.Explanation + 1, CardInk.Muted, CardInk.Strong);
            body.FontFamily = Style.Serif;
            block.Children.Add(body);
        }

        if (item.Alternatives.Count > 0) block.Children.Add(AlsoNaturalChips(item));

        // A lone finding is shown bare; among several, the opened one is framed so it stands apart
        // from the folded rows.
        if (_items.Count == 1) return block;
        return new Border { Padding = new Thickness(_m.OpenedPadding), CornerRadius = new CornerRadius(9),
            Background = PillBrushes.OpenedFill, BorderBrush = Palette.Hairline, BorderThickness = new Thickness(1),
            Child = block };
    }

    /// A natural rendering of the same thought each way: the shared beginning stated once,
    /// then the varying piece as a pill, so the tail that changes is what reads as a chip.
    private Control AlsoNaturalChips(Item item)
    {
        // The alternatives are split into a shared beginning and the differing tails; the tails
        // are read by the same index as the alternatives, so they are taken to match them in order
        // and count.
        var d = AlsoNatural.Distil(item.After, item.Alternatives);
        var block = new StackPanel { Spacing = 6 };

        block.Children.Add(new TextBlock { Text = L.T("suggestions.alsoNatural").ToUpper(L.Culture),
            FontSize = _m.LabelTitle, FontWeight = FontWeight.SemiBold, Foreground = CardInk.Said });

        var words = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
        if (d.Stem is { } stem)
            words.Children.Add(new TextBlock { Text = stem + " …", FontSize = _m.AlsoStem,
                Foreground = CardInk.Stem, Margin = new Thickness(0, 4), VerticalAlignment = VerticalAlignment.Center });

        var tint = CoachKindInfo.Tint(item.Kind);
        // Each tail is stacked over a rounded wash of the tint at a tenth opacity, so the wash
        // takes the size of the text and its margin.
        for (var n = 0; n < d.Rests.Count; n++)
        {
            var tail = new TextBlock { FontSize = _m.AlsoPill, Foreground = tint, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(10, 4) };
            // The whole alternative is passed so keywords that span into the shared beginning are
            // found and then cut to the tail.
            UnderliningKeywords(tail, d.Rests[n], said: item.Before, whole: item.Alternatives[n]);
            // A faint wash of the tint behind the words, the same size as the text with its margin.
            words.Children.Add(new Panel { Children =
            {
                new Border { Background = tint, Opacity = 0.10, CornerRadius = new CornerRadius(100) },
                tail
            } });
        }
        block.Children.Add(words);
        return block;
    }

    private Control PendingPlaceholder()
    {
        // The placeholder takes the height and icon size of a folded row so the layout does not
        // jump when the real row replaces it.
        var box = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            Height = _m.AlsoRow * 1.25, Margin = new Thickness(4, 2) };
        box.Children.Add(new Border { Width = _m.AlsoIcon + 3, Child = new Avalonia.Controls.Shapes.Ellipse
            { Width = _m.AlsoIcon - 2, Height = _m.AlsoIcon - 2, Fill = CardInk.Placeholder,
              HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
        box.Children.Add(new Border { Width = 150, Height = _m.AlsoRow * 0.62, CornerRadius = new CornerRadius(3),
            Background = CardInk.PlaceholderBar, Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, [Grid.ColumnProperty] = 1 });
        // The placeholder has no text, so it is given a spoken name for screen readers.
        AutomationProperties.SetName(box, L.T("pill.findings.pending"));
        return box;
    }

    private TextBlock Quote(string text, IBrush tint, bool strikethrough, string? said = null)
    {
        var block = new TextBlock { FontSize = _m.Quote, Foreground = tint };
        block.TextDecorations = strikethrough ? TextDecorations.Strikethrough : null;
        block.TextWrapping = TextWrapping.Wrap;
        UnderliningKeywords(block, text, said);
        return block;
    }

    /// Each word that decided the suggestion, underlined in its own text, so the mark is
    /// spent on evidence and never says what a pull-quote already says.
    public static void UnderliningKeywords(TextBlock block, string text,
        string? said, string? whole = null)
    {
        var runs = KeywordRuns(text, said, whole);
        // With no keywords the text is set plainly, without inlines.
        if (runs.Count == 0) { block.Text = text; return; }
        block.Inlines = new InlineCollection();
        var at = 0;
        // The runs are taken to be in order and not to overlap; each gap before a run is added as
        // plain text.
        foreach (var (a, b) in runs)
        {
            if (a > at) block.Inlines.Add(new Run(text[at..a]));
            block.Inlines.Add(new Run(text[a..b]) { TextDecorations = TextDecorations.Underline });
            at = b;
        }
        if (at < text.Length) block.Inlines.Add(new Run(text[at..]));
    }

    /// Which words of the shown text to underline. When the shown text is the tail of
    /// whole, the keywords are found in whole and their offsets moved into the tail.
    public static IReadOnlyList<(int A, int B)> KeywordRuns(string text, string? said, string? whole = null)
    {
        // With no utterance to compare against there is nothing to prove, so nothing is
        // underlined.
        if (said is null) return Array.Empty<(int, int)>();
        // Keywords are looked for in the whole alternative only when it ends with the shown text;
        // otherwise the shown text is searched on its own and the offset is zero.
        var w = whole is not null && whole.EndsWith(text, StringComparison.Ordinal) ? whole : text;
        // How far the shown text starts into the searched string; for a whole of 20 characters and
        // a tail of 8, the offset is 12.
        var offset = w.Length - text.Length;
        var runs = new List<(int, int)>();
        foreach (var (a0, b0) in AlsoNatural.Keywords(w, said))
        {
            var a = a0 - offset; var b = b0 - offset;
            // Keywords that fall partly or wholly in the shared beginning land before zero after
            // the shift and are dropped, as are empty spans.
            if (a >= 0 && b <= text.Length && a < b) runs.Add((a, b));
        }
        return runs;
    }

    private TextBlock GapAfter(Item item)
    {
        var block = new TextBlock { FontSize = _m.Quote, Foreground = CoachKindInfo.Tint(item.Kind),
            TextWrapping = TextWrapping.Wrap };
        // Location by words, not by offset the model may have got wrong.
        var at = item.Target is { Length: > 0 } w ? item.After.IndexOf(w, StringComparison.OrdinalIgnoreCase) : -1;
        if (at < 0) { block.Text = item.After; return block; }

        // The target's length is used from the after text's match, which assumes the ignore-case
        // match has the same length.
        var end = at + item.Target!.Length;
        block.Inlines = new InlineCollection();
        if (at > 0) block.Inlines.Add(new Run(item.After[..at]));
        block.Inlines.Add(new Run(item.After[at..end]) { FontWeight = FontWeight.Bold });
        if (end < item.After.Length) block.Inlines.Add(new Run(item.After[end..]));
        return block;
    }

    private Control AlsoRow(Item item)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var glyph = Icons.Glyph(CoachKindInfo.Glyph(item.Kind), _m.AlsoIcon, CoachKindInfo.Tint(item.Kind), _m.AlsoIcon + 3);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(glyph);

        var text = BriefText.ForTip(item.Kind, item.Before, item.After, item.Form, _utterance,
            new BriefText.Look(_m.AlsoRow, CoachKindInfo.Tint(item.Kind),
                CardInk.Muted, CardInk.Said, FontWeight.Normal,
                _m.AlsoIcon - 1, 6, 160,
                CoachKindInfo.MarksBeforeAsWrong(item.Kind), false));
        text.Margin = new Thickness(6, 0, 0, 0);
        text[Grid.ColumnProperty] = 1;
        row.Children.Add(text);

        var wrap = new Border { Padding = new Thickness(4, 2), CornerRadius = new CornerRadius(5),
            Background = Brushes.Transparent, Child = row };
        wrap.Cursor = new Cursor(StandardCursorType.Hand);
        wrap.PointerEntered += (_, _) => wrap.Background = PillBrushes.HoverFill;
        wrap.PointerExited += (_, _) => wrap.Background = Brushes.Transparent;
        return wrap;
    }

    /// Where the writer said the part this finding fixes, so the correction sits in their own
    /// sentence rather than floating free. The match is set off from the words around it.
    private Control? WhereYouSaidIt(Item item)
    {
        // With no match of the wrong words in what was said, no excerpt is shown.
        if (Excerpt.Of(item.Before, _utterance) is not { } where) return null;
        return new TextBlock
        {
            FontSize = _m.Excerpt, FontStyle = FontStyle.Italic, TextWrapping = TextWrapping.Wrap,
            MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 3, 0, 0),
            Inlines = new InlineCollection
            {
                new Run(where.Before) { Foreground = Palette.Tertiary },
                new Run(where.Match) { Foreground = Palette.Secondary, FontWeight = FontWeight.Medium },
                new Run(where.After) { Foreground = Palette.Tertiary }
            }
        };
    }

    public static Control CategoryChip(CoachKind kind, Metrics m)
    {
        var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        chip.Children.Add(Icons.Glyph(CoachKindInfo.Glyph(kind), m.ChipIcon, CoachKindInfo.Tint(kind), m.ChipIcon + 4));
        chip.Children.Add(new TextBlock { Text = CoachKindInfo.Label(kind), FontSize = m.ChipLabel,
            FontWeight = FontWeight.SemiBold, Foreground = CoachKindInfo.Tint(kind) });
        return chip;
    }
}
