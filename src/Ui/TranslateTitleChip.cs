namespace NorneVik.Ui;

using System;
using NorneVik.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

/// <summary>
/// The translate chip wearing its filled "on" state and, on hover, the small card that says
/// what the setting does. The card floats below the chip, on the frame's tooltip layer.
/// The Accessibility name carries the same wording.
/// </summary>
public sealed class TranslateTitleChip : PressableBorder
{
    /// <summary>
    /// Shows the translation card under the chip as soon as it is attached, without a pointer.
    /// </summary>
    internal static bool PreviewTooltip;

    public static readonly TimeSpan TooltipDelay = TimeSpan.FromMilliseconds(450);
    public static readonly TimeSpan TooltipGrace = TimeSpan.FromMilliseconds(250);

    private bool _chipHover;
    private bool _cardHover;
    private Border? _card;
    private DispatcherTimer? _pending;
    private Canvas? _layer;

    public TranslateTitleChip()
    {
        CornerRadius = new CornerRadius(999);
        Padding = new Thickness(11, 5);
        VerticalAlignment = VerticalAlignment.Center;
        Refresh();
        FrameKit.Pressable(this, Clicked);
        PointerEntered += (_, _) => { _chipHover = true; Paint(); HoverChanged(); };
        PointerExited += (_, _) => { _chipHover = false; Paint(); HoverChanged(); };
        AttachedToVisualTree += (_, _) =>
        {
            Settings.Shared.PropertyChanged += OnSettings;
            Refresh();
            // Looked up on every attach, since the chip may land under a different frame; with no
            // frame, no card is ever shown.
            _layer = this.FindAncestorOfType<FrameRoot>()?.TooltipLayer;
            if (PreviewTooltip) Show(true);
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _chipHover = false;
            // Stopped first so a pending tick can't show the card again after it has been removed.
            _pending?.Stop();
            Show(false);
            _layer = null;
            Settings.Shared.PropertyChanged -= OnSettings;
        };
        // The chip moves when the page lays out again, so the card follows it.
        LayoutUpdated += (_, _) => Place();
    }

    public bool On => Settings.Shared.TranslateEnabled;
    public bool Available => Settings.Shared.TranslateAvailable;

    private void OnSettings(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these settings change the chip or the card's wording; other changes are ignored.
        if (e.PropertyName is not (nameof(Settings.TranslateEnabled) or nameof(Settings.TranslateAvailable) or nameof(Settings.PreferredLanguages))) return;
        Refresh();
        // The open card is rebuilt rather than edited, so it picks up the new state's text and
        // link.
        if (_card is not null) { Show(false); Show(true); } // the wording changes with the state
    }

    private void Clicked()
    {
        // Without translation available, the chip opens the spoken-languages setting instead.
        if (!Available)
        {
            MainWindowModel.Shared.OpenSettings(SettingsSection.General,
                                               SettingsFocus.SpokenLanguages);
            return;
        }
        Settings.Shared.TranslateEnabled = !Settings.Shared.TranslateEnabled;
        // Raised after the toggle, so the event carries the new state.
        TipEvents.Emit(new TipEvent.TranslateSwitched(Settings.Shared.TranslateEnabled, true));
    }

    private void Refresh()
    {
        var on = On;
        var pill = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                Icons.Glyph("\uE8C1", 11.5, on ? Brushes.White : Frame.Text3, 14),
                FrameKit.PillText(TranslateWording.ChipState(on)),
            },
        };
        (pill.Children[0] as TextBlock)!.FontWeight = FontWeight.SemiBold;
        var label = (TextBlock)pill.Children[1];
        label.Foreground = on ? Brushes.White : Frame.Text2;
        label.FontWeight = on ? FontWeight.Medium : FontWeight.Normal;
        pill.Children[0].VerticalAlignment = pill.Children[1].VerticalAlignment = VerticalAlignment.Center;
        Child = pill;
        // An unavailable chip still reacts to clicks, leading to the spoken-languages setting.
        Role = Available ? PressRole.Primary : PressRole.Ghost;
        IsChecked = on;
        // An unavailable chip is a live link (to the place the pack is added), so it tones with
        // the rest while they sit disabled.
        Opacity = Available ? 1 : 0.5;
        // The accessible name uses the card's plain wording, so screen readers hear what the card
        // says.
        AutomationProperties.SetName(this, TranslateWording.TooltipPlain(Available, on, TranslateWording.Source));
        Paint();
    }

    private void Paint()
    {
        Background = On ? Palette.InEnglishFill : _chipHover && Available ? Brushes.White : Frame.Glass2;
    }

    /// A card waits out the delay before it appears and a short grace before it goes, so
    /// crossing the gap between the chip and the card keeps it up.
    private void HoverChanged()
    {
        var want = _chipHover || _cardHover;
        _pending?.Stop();
        // A new timer on every change replaces any pending one, so only the most recent hover
        // state acts.
        _pending = new DispatcherTimer { Interval = want ? TooltipDelay : TooltipGrace };
        _pending.Tick += (_, _) =>
        {
            _pending?.Stop();
            // Acts only if the hover state still matches when the timer fires; a pointer that came
            // back or left in time leaves the card as it is.
            if ((_chipHover || _cardHover) == want) Show(want);
        };
        _pending.Start();
    }

    private void Show(bool up)
    {
        if (!up)
        {
            // Removing also drops the card's hover flag, since its PointerExited won't fire once
            // it is gone.
            if (_card is not null) _layer?.Children.Remove(_card);
            _card = null;
            _cardHover = false;
            return;
        }
        // At most one card at a time, and none without a tooltip layer.
        if (_card is not null || _layer is null) return;
        _card = Card(Available, On, TranslateWording.Source,
                     () => { Show(false); MainWindowModel.Shared.OpenSettings(SettingsSection.General, SettingsFocus.SpokenLanguages); });
        _card.PointerEntered += (_, _) => { _cardHover = true; HoverChanged(); };
        _card.PointerExited += (_, _) => { _cardHover = false; HoverChanged(); };
        _layer.Children.Add(_card);
        Place();
    }

    private void Place()
    {
        if (_card is null || _layer is null) return;
        // Null when the chip and the layer share no visual root; the card then keeps its last
        // position.
        if (this.TranslatePoint(new Point(Bounds.Width, Bounds.Height), _layer) is not { } corner) return;
        // Measured first, because a freshly added card has no desired size until layout runs.
        _card.Measure(Size.Infinity);
        // Right edges meet, the card sits 8 px below the chip and at least 8 px from the
        // layer's left edge.
        Canvas.SetLeft(_card, Math.Max(8, corner.X - _card.DesiredSize.Width));
        Canvas.SetTop(_card, corner.Y + 8);
    }

    /// The card itself: a title and a detail line, with a link to add a language where
    /// there is no translation to offer.
    internal static Border Card(bool available, bool on, string source, Action addLanguage)
    {
        var icon = Icons.Glyph("\uE8C1", 14, available ? Palette.InEnglish : Frame.Ink, 18);
        icon.VerticalAlignment = VerticalAlignment.Top;

        var text = new StackPanel
        {
            Spacing = 3,
            Children =
            {
                new TextBlock { Text = TranslateWording.TooltipTitle(available, source), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Frame.Ink, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = TranslateWording.TooltipDetail(available, on), FontSize = 12, Foreground = Frame.Muted, TextWrapping = TextWrapping.Wrap },
            },
        };
        if (!available)
        {
            var link = FrameKit.LinkButton(TranslateWording.TooltipLink, addLanguage);
            link.HorizontalAlignment = HorizontalAlignment.Left;
            link.Margin = new Thickness(0, 5, 0, 0);
            text.Children.Add(link);
        }

        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        content.Children.Add(icon);
        text[Grid.ColumnProperty] = 1;
        text.Margin = new Thickness(9, 0, 0, 0);
        content.Children.Add(text);

        return new Border
        {
            MaxWidth = 300,
            Padding = new Thickness(12, 10, 14, 11),
            CornerRadius = new CornerRadius(12),
            Background = Brushes.White,
            BorderBrush = Frame.RowLine,
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 8 24 0 #22000000"),
            Child = content,
        };
    }
}
