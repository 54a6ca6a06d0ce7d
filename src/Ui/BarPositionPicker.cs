using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// Where the floating bar sits along the bottom of the screen: one small drawn screen per
/// <see cref="BarAnchor"/>, the bar lit in the accent on the chosen one. Optionally a row of the
/// "stay away for" durations under it (<see cref="BarPresence.HideSeconds"/>).
///
/// Self-contained: it writes <see cref="Settings.BarAnchor"/> and redraws itself from Settings, so
/// a host need not rebuild it. The compact strip fits a row of the bar's own settings sheet and
/// leaves the durations to the bar's Hide sheet.
/// </summary>
public sealed class BarPositionPicker : UserControl
{
    static readonly BarAnchor[] Anchors = { BarAnchor.Left, BarAnchor.Center, BarAnchor.Right };

    readonly bool _minutesRow;
    readonly IBrush _accent;
    readonly bool _compact;

    public BarPositionPicker(bool minutesRow = true, IBrush? accent = null, bool compact = false)
    {
        _minutesRow = minutesRow && !compact;
        _accent = accent ?? Palette.Primary;
        _compact = compact;
        Build();
        FrameKit.RebuildOn(this, Build, Settings.Shared);
    }

    void Build()
    {
        var current = Settings.Shared.BarAnchor;
        var places = new StackPanel { Orientation = Orientation.Horizontal, Spacing = _compact ? 4 : 8 };
        foreach (var anchor in Anchors)
            places.Children.Add(Place(anchor, anchor == current));
        if (!_minutesRow)
        {
            Content = places;
            return;
        }

        var column = new StackPanel { Spacing = 8 };
        column.Children.Add(places);
        var minutes = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
        minutes.Children.Add(new TextBlock
        {
            Text = L.T("floatbar.hide.heading"), FontSize = 12, Foreground = Palette.Secondary,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0),
        });
        string[] labels = { L.T("floatbar.hide.oneMinute"), L.T("floatbar.hide.fiveMinutes"),
                            L.T("floatbar.hide.oneHour"), L.T("floatbar.hide.twelveHours") };
        for (int i = 0; i < labels.Length; i++)
        {
            var seconds = BarPresence.HideSeconds[i];
            minutes.Children.Add(FrameKit.Pressable(new PressableBorder
            {
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(10, 4),
                BorderBrush = Palette.Hairline,
                BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = labels[i], FontSize = 12, Foreground = Palette.Ink },
            // The same hide the bar's own sheet sets: an expiry from now, restored across restarts.
            }, () => Settings.Shared.BarHiddenUntil = DateTimeOffset.Now.AddSeconds(seconds),
               Brushes.Transparent, Palette.Hairline, labels[i]));
        }
        column.Children.Add(minutes);
        Content = column;
    }

    /// <summary>A small screen with the bar drawn at the anchor's place along its bottom edge.</summary>
    Control Place(BarAnchor anchor, bool selected)
    {
        double width = _compact ? 30 : 64, height = _compact ? 20 : 40;
        var bar = new Border
        {
            Width = _compact ? 9 : 18, Height = _compact ? 3 : 5,
            CornerRadius = new CornerRadius(3),
            Background = selected ? _accent : Palette.Tertiary,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = anchor switch
            {
                BarAnchor.Left => HorizontalAlignment.Left,
                BarAnchor.Right => HorizontalAlignment.Right,
                _ => HorizontalAlignment.Center,
            },
            Margin = _compact ? new Thickness(4, 0, 4, 3) : new Thickness(8, 0, 8, 6),
        };
        var name = anchor switch
        {
            BarAnchor.Left => L.T("settings.system.position.left"),
            BarAnchor.Right => L.T("settings.system.position.right"),
            _ => L.T("settings.system.position.center"),
        };
        var screen = new PressableBorder
        {
            Role = PressRole.RadioButton,
            IsChecked = selected,
            Width = width, Height = height,
            CornerRadius = new CornerRadius(_compact ? 4 : 7),
            BorderBrush = selected ? _accent : Palette.Hairline,
            BorderThickness = new Thickness(selected ? 1.5 : 1),
            Background = Palette.Surface,
            Child = bar,
        };
        return FrameKit.Pressable(screen, () => Settings.Shared.BarAnchor = anchor, name: name, tooltip: name);
    }
}
