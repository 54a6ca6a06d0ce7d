using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// A saved entry's card, larger, behind a dimming scrim: its translation or its findings. Clicking
/// the scrim or the close circle, or pressing Escape, closes it.
/// </summary>
public sealed class SuggestionsCardModal : UserControl {
    public const double MaxStackHeight = 480;

    public SuggestionsCardModal(Guid entryId, Action onClose) {
        // The entry may be gone from history by the time the modal opens; a null entry leads to
        // the gone notice.
        var entry = HistoryStore.Shared.Entries.FirstOrDefault(e => e.Id == entryId);
        Background = new SolidColorBrush(Colors.Black, 0.25);
        // Any press on the scrim closes the modal; presses inside the card are marked handled
        // first so they never reach it.
        PointerPressed += (_, e) => { onClose(); e.Handled = true; };
        Focusable = true;
        KeyDown += (_, e) => { // Escape; AttachedToVisualTree below hands this the focus
            if (e.Key != Key.Escape) { return; }
            onClose();
            e.Handled = true;
        };
        // Focus is taken once attached, because Focus() has no effect before the control is in the
        // visual tree, and Escape needs the modal focused.
        AttachedToVisualTree += (_, _) => Focus();
        var card = new Border {
            Width = 560, Padding = new Thickness(24), CornerRadius = new CornerRadius(20),
            Background = Palette.Surface, BorderBrush = Palette.Hairline, BorderThickness = new Thickness(1),
            BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 12, Blur = 28, Color = Color.FromArgb(64, 0, 0, 0) }),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // Inside the card, the scrim's tap must not close it.
        card.PointerPressed += (_, e) => e.Handled = true;
        card.Child = ModalBody();
        Content = card;

        // The translation's card when there is one, else the findings, else the gone notice.
        Control ModalBody() {
            // A translation takes priority over findings, even when the entry also has a tip.
            var translated = entry == null ? null : TranslationCard.For(entry);
            if (entry != null && translated != null) {
                return Translated(entry, translated, onClose);
            }
            if (entry?.Tip is not { } tip) { return Gone(onClose); }
            return Round(entry, tip, onClose);
        }
    }

    /// <summary>The tip and its asides, highest score first, under a header.</summary>
    static Control Round(HistoryStore.Entry entry, CoachTip tip, Action onClose) {
        var items = new List<FindingsStack.Item> { FindingsStack.Item.From(tip) };
        // The tip always leads; only the asides are sorted, highest score first, so the tip is
        // first whatever its score.
        items.AddRange(entry.Also.OrderByDescending(a => a.Score).Select(FindingsStack.Item.From));
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto," + "*") };
        // A single finding keeps its kind chip; with an aside behind it, the count names the stack
        grid.Children.Add(Header(items.Count == 1 ? CategoryChip(items[0].Kind) : new TextBlock { Text = L.T("suggestions.count %lld", items.Count), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Palette.Secondary,
            VerticalAlignment = VerticalAlignment.Center }, entry.CreatedAt, onClose));
        var stack = new FindingsStack(items, 0, true, entry.RawText ?? entry.Text,
            FindingsStack.Metrics.Modal, entry.SaidInEnglish, false);
        // Opening an item records its index on the stack, so the stack tracks the opened item
        // itself.
        stack.OnOpen = i => stack.Opened = i;
        return Framed(grid, stack);
    }

    /// <summary>The entry's translation under a header.</summary>
    static Control Translated(HistoryStore.Entry entry, TranslationCard card, Action onClose) {
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto," + "*") };
        grid.Children.Add(Header(TranslateViews.Header(FindingsStack.Metrics.Modal), entry.CreatedAt, onClose));
        return Framed(grid, TranslateViews.Body(card, FindingsStack.Metrics.Modal,
            null, null, null));
    }

    /// <summary>The header row over the scrolling stack, capped at <see cref="MaxStackHeight"/>.</summary>
    static Control Framed(Grid grid, Control stack) {
        // The stack goes in row 1 beneath the header and scrolls vertically once it passes 480;
        // horizontal scrolling is off so content wraps to the card's width.
        grid.Children.Add(new ScrollViewer {
            [Grid.RowProperty] = 1, Margin = new Thickness(0, 16, 0, 0), MaxHeight = MaxStackHeight,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = stack,
        });
        return grid;
    }

    static readonly IBrush CloseFill = Palette.DynamicAlpha(0x1F2F24, 0.06, 0xFFFFFF, 0.08);

    /// <summary>The lead, the entry's moment beside it in 12pt tertiary, and the 24pt close circle at
    /// the trailing end.</summary>
    static Control Header(Control lead, DateTimeOffset createdAt, Action onClose) {
        // The third star column pushes the close circle to the trailing edge while lead and moment
        // stay packed at the start.
        var row = new Grid {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
        };
        row.Children.Add(lead);
        var moment = new TextBlock {
            Text = Moment(createdAt.LocalDateTime), FontSize = 12, Foreground = Palette.Tertiary,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 0, 0),
        };
        moment[Grid.ColumnProperty] = 1;
        row.Children.Add(moment);
        var close = new Border {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Background = CloseFill,
            Cursor = new Cursor(StandardCursorType.Hand), VerticalAlignment = VerticalAlignment.Center,
            Child = Icons.Glyph("\uE711", size: 11, brush: Palette.Secondary, box: 24),
        };
        close[Grid.ColumnProperty] = 3;
        ToolTip.SetTip(close, L.T("common.close"));
        close.PointerPressed += (_, e) => { onClose(); e.Handled = true; };
        row.Children.Add(close);
        return row;
    }

    /// <summary>The card's time: the abbreviated day, then the short time, both in the app's
    /// locale.</summary>
    static string Moment(DateTime local) {
        var format = L.Culture.DateTimeFormat;
        // Swaps the full month name for the abbreviated one in the culture's own month-day order,
        // so en-US "MMMM d" becomes "MMM d", e.g. "Mar 5 3:07 PM".
        var day = format.MonthDayPattern.Replace("MMMM", "MMM");
        return $"{local.ToString(day, L.Culture)} {local.ToString(format.ShortTimePattern, L.Culture)}";
    }

    /// <summary>The kind's glyph leading its label, both in the kind's tint.</summary>
    static Control CategoryChip(CoachKind kind) {
        var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9, VerticalAlignment = VerticalAlignment.Center };
        chip.Children.Add(Icons.Glyph(CoachKindInfo.Glyph(kind), size: 13, brush: CoachKindInfo.Tint(kind), box: 18));
        chip.Children.Add(new TextBlock { Text = CoachKindInfo.Label(kind), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = CoachKindInfo.Tint(kind), VerticalAlignment = VerticalAlignment.Center });
        return chip;
    }

    /// <summary>The entry has nothing left to show: a notice beside the close circle that puts the
    /// overlay away.</summary>
    static Control Gone(Action onClose) {
        // The notice takes the remaining width and wraps, leaving the close circle its fixed 24px
        // column.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(new TextBlock {
            Text = L.T("win.suggestions.gone"), FontSize = 13, Foreground = Palette.Secondary,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
        });
        var close = new Border {
            [Grid.ColumnProperty] = 1, Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
            Background = CloseFill, Cursor = new Cursor(StandardCursorType.Hand),
            Child = Icons.Glyph("\uE711", size: 11, brush: Palette.Secondary, box: 24),
        };
        close.PointerPressed += (_, e) => { onClose(); e.Handled = true; };
        row.Children.Add(close);
        return row;
    }
}
