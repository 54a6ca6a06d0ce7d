using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorneVik.Core;
using NorneVik.Platform;

namespace NorneVik.Ui;

// The microphone permission step. While it is shown the app polls for
// access; when access arrives the window is brought forward and the
// level check appears.
public sealed class PermissionsScreen : SplitScreenBase
{
    // Polls the permission while the screen is shown.
    private DispatcherTimer? _poll;
    private bool _wasGranted;
    private bool _shown;
    private MicCheckStrip? _strip;

    // Stages a status for previews; when null the live status is read.
    private readonly MicrophonePermission.Status? _previewStatus;
    /// <summary>
    /// Setting this through init runs Rebuild, so a preview that stages a status shows it at once
    /// instead of the live one.
    /// </summary>
    public MicrophonePermission.Status? PreviewStatus
    {
        get => _previewStatus;
        init { _previewStatus = value; Rebuild(); }
    }

    // The level check shown once access is granted.
    private readonly MicTest _test = new();

    public PermissionsScreen(bool animated = true) : base(animated)
    {
        Watch(MicrophonePermission.Shared);
        // Seeded from the live state so that a grant already held at construction does not count
        // as newly granted and activate the window.
        _wasGranted = MicrophonePermission.Shared.IsGranted;
        if (!animated) _test.AdoptPreview();
        // The bars are repainted in place on each level change; _strip is null while access is
        // missing, so the event is then ignored.
        _test.LevelsChanged += () => _strip?.PaintBars();
        Rebuild();
    }

    private MicrophonePermission.Status Status =>
        PreviewStatus ?? MicrophonePermission.Shared.Current;

    protected override Control Build()
    {
        var status = Status;
        bool granted = status == MicrophonePermission.Status.Allowed;

        // When access has just been granted, bring the window forward
        // (the system settings may have taken focus).
        if (granted && !_wasGranted && Animated &&
            TopLevel.GetTopLevel(this) is Window w)
            w.Activate();
        // Recorded on every build, so the window is activated only on the transition to Allowed,
        // not on each later rebuild.
        _wasGranted = granted;

        var body = new StackPanel();
        body.Children.Add(ObShapes.SplitHeading(
            granted ? L.T("onboarding.permissions.done")
                    : L.T("win.onboarding.permissions.title"),
            L.T("win.onboarding.permissions.subtitle")));

        // The microphone card: a header, then a blurb or a detail line.
        var rail = new StackPanel { Spacing = 12 };

        // "Microphone  ✓" in the body's own ink; a check when granted.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        header.Children.Add(OB.Text(L.T("onboarding.permissions.mic %@", Env.DisplayName),
                                    15, OB.Ink, FontWeight.SemiBold));
        if (granted)
        {
            var check = OB.Glyph("\uE73E", 15, OB.Accent);
            Grid.SetColumn(check, 1);
            header.Children.Add(check);
        }
        rail.Children.Add(header);

        if (!granted)
        {
            var blurb = OB.Text(
                status == MicrophonePermission.Status.NoDevice
                    ? L.T("win.onboarding.microphone.blurb.noDevice")
                    : L.T("win.onboarding.microphone.blurb.blocked %@", Env.DisplayName),
                13.5, OB.Text3, FontWeight.Normal);
            // Only a denial offers the settings button; with no device there is nothing for the
            // user to switch on.
            if (status == MicrophonePermission.Status.Denied)
            {
                var open = OB.Button(L.T("win.permission.openWindowsSettings"),
                                     MicrophonePermission.OpenSettings, OB.ButtonKind.Dark);
                rail.Children.Add(blurb);
                rail.Children.Add(open);
            }
            else
            {
                rail.Children.Add(blurb);
            }
        }
        else
        {
            rail.Children.Add(OB.Text(L.T("onboarding.permissions.mic.detail"),
                                      13.5, OB.Text3, FontWeight.Normal));
        }

        // The card's padding, radius and border match MicCheckStrip, so the two cards stack as a
        // pair.
        body.Children.Add(new Border
        {
            Padding = new Thickness(18, 16),
            CornerRadius = new CornerRadius(11),
            Background = OB.White,
            BorderBrush = OB.ChipLine,
            BorderThickness = new Thickness(1),
            Child = rail
        });

        // The check is only worth offering once the grant is in.
        _strip = null;
        if (granted)
        {
            _strip = new MicCheckStrip(_test)
                { Margin = new Thickness(0, 12, 0, 0) };
            body.Children.Add(_strip);
            // Only started here when the screen is already visible; before the first show, OnShown
            // starts the check instead.
            if (_shown && Animated) _test.Start();
        }

        var drawing = SettingsDrawing(status);
        drawing.Margin = new Thickness(48, 0);
        drawing.VerticalAlignment = VerticalAlignment.Center;
        // The granted flag is passed to the split layout together with the two halves.
        return Split(body, drawing, granted);
    }

    // A drawing of the system privacy settings with the microphone
    // toggles, on while access is not denied.
    public static Control SettingsDrawing(MicrophonePermission.Status status)
    {
        // This is true for every status except Denied, so the drawn toggles show
        // as on for Allowed and NoDevice too and off only when denied.
        bool switchedOn = status != MicrophonePermission.Status.Denied;
        var blue = OB.Hex(0x0067C0);

        var list = new StackPanel { Spacing = 4, Margin = new Thickness(14, 12, 14, 14) };
        var path = OB.Text(L.T("win.onboarding.permissions.settingsPath"), 15,
                           OB.Ink, FontWeight.SemiBold);
        path.Margin = new Thickness(0, 0, 0, 8);
        list.Children.Add(path);

        list.Children.Add(Item(L.T("win.onboarding.permissions.access"), switchedOn));
        list.Children.Add(Item(L.T("win.onboarding.permissions.desktopApps"), switchedOn));
        list.Children.Add(Item(Env.DisplayName, switchedOn, indent: true, app: true));

        return new DrawnWindow(L.T("win.onboarding.permissions.settings"), list) { MaxWidth = 400 };

        // A row with a label and a drawn toggle.
        Control Item(string title, bool value, bool indent = false, bool app = false)
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 10,
                Margin = new Thickness(indent ? 22 : 0, 0, 0, 0)
            };
            if (app)
            {
                var icon = Brand.Mark(18);
                if (icon != null) row.Children.Add(icon);
            }
            var label = OB.Text(title, 12.5, OB.Ink,
                                app ? FontWeight.Medium : FontWeight.Normal);
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(label, 1);
            row.Children.Add(label);
            var sw = OB.SwitchDrawing(value, blue);
            Grid.SetColumn(sw, 2);
            row.Children.Add(sw);
            return new Border
            {
                Padding = new Thickness(12, 9),
                CornerRadius = new CornerRadius(6),
                Background = OB.Hex(0xFBFBFB),
                BorderBrush = OB.Hairline,
                BorderThickness = new Thickness(1),
                Child = row
            };
        }
    }

    // Polls once a second, refreshing the permission until it is
    // granted; also refreshes the devices and starts the level check.
    protected override void OnShown()
    {
        _shown = true;
        // Previews and non-animated instances never poll or start the microphone, so a staged
        // status stays fixed.
        if (!Animated || PreviewStatus.HasValue) return;
        // Background priority keeps the once-a-second check behind input and layout work. Once
        // access is granted the tick does nothing but the timer keeps running until the screen is
        // hidden.
        _poll = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) =>
        {
            if (!MicrophonePermission.Shared.IsGranted)
                MicrophonePermission.Shared.Refresh();
        });
        _poll.Start();
        MicrophoneSelection.Shared.DevicesDidChange();
        _test.Start();
    }

    protected override void OnHidden()
    {
        // Cleared first so a rebuild that happens while hidden does not restart the level check.
        _shown = false;
        // The timer is stopped but kept; a later show replaces it with a new one.
        _poll?.Stop();
        _test.Stop();
    }
}

// The level check: fourteen bars driven by the microphone, with a
// link below them to change the device.
public sealed class MicCheckStrip : Border
{
    private readonly MicTest _test;
    private readonly StackPanel _bars;

    public MicCheckStrip(MicTest test)
    {
        _test = test;
        _bars = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Height = 34
        };
        for (int i = 0; i < MicTest.BarCount; i++)
            _bars.Children.Add(new Border
            {
                Width = 7,
                CornerRadius = new CornerRadius(3.5),
                Background = OB.Accent,
                VerticalAlignment = VerticalAlignment.Center
            });
        PaintBars();

        // The link is created with an empty action and the click is wired afterwards, because the
        // handler needs the link itself as the menu anchor.
        var change = OB.Link(L.T("onboarding.mic.change"), () => { }, OB.Ink, 13.5, "\uE720");
        change.Click += () => ShowDevices(change);
        change.HorizontalAlignment = HorizontalAlignment.Left;

        Child = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                OB.Text(L.T("onboarding.mic.question"), 14, OB.Text2, FontWeight.SemiBold),
                OB.WellBox(_bars, minHeight: 44),
                change
            }
        };
        Padding = new Thickness(18, 16);
        CornerRadius = new CornerRadius(11);
        Background = OB.White;
        BorderBrush = OB.ChipLine;
        BorderThickness = new Thickness(1);
    }

    public void PaintBars()
    {
        // Bounded by both counts, so a Levels array shorter or longer than fourteen never indexes
        // past either list.
        for (int i = 0; i < _bars.Children.Count && i < _test.Levels.Length; i++)
            ((Border)_bars.Children[i]).Height = 6 + _test.Levels[i] * 24;
    }

    // The system default plus every connected microphone. Each pick
    // restarts the check on the chosen device.
    private void ShowDevices(Control anchor)
    {
        var selection = MicrophoneSelection.Shared;
        // Read once when the menu opens, so the tick reflects the choice at that moment, not one
        // made while the menu is open.
        var ticked = selection.TickedUid;
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // A null id stands for the system default; the tick lands on it when TickedUid is also
        // null.
        menu.Items.Add(Row(L.T("onboarding.mic.systemDefault"), null)); // id null
        // Disconnected devices are left out of the picker.
        foreach (var row in selection.MenuRows.Where(r => r.IsConnected))
            menu.Items.Add(Row(row.Device.Name, row.Device.Uid));
        menu.ShowAt(anchor);

        MenuItem Row(string title, string? id)
        {
            var item = new MenuItem
            {
                Header = title,
                Icon = ticked == id ? OB.Glyph("\uE73E", 12, OB.Ink) : null
            };
            item.Click += (_, _) =>
            {
                selection.Choose(id);
                // The check is restarted after each pick so the bars follow the newly chosen
                // device.
                _test.Restart();
            };
            return item;
        }
    }
}

// A drawn window frame: a title strip with inert minimise, maximise
// and close glyphs, and the content beneath it.
public sealed class DrawnWindow : Border
{
    public DrawnWindow(string title, Control content, IBrush? titleBar = null,
                       IBrush? titleColor = null, bool centeredTitle = false,
                       bool showTitle = true)
    {
        var ink = titleColor ?? OB.Ink;

        var strip = new Grid
        {
            Height = 30,
            Background = titleBar ?? OB.White,
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        if (showTitle)
        {
            // Both branches give the same size; centring only changes alignment, span and margin
            // below.
            var label = OB.Text(title, centeredTitle ? 12.5 : 12.5, ink,
                                FontWeight.SemiBold, false);
            label.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(12, 0, 8, 0);
            if (centeredTitle)
            {
                label.HorizontalAlignment = HorizontalAlignment.Center;
                Grid.SetColumnSpan(label, 2);
                // The wide side margins keep a centred title clear of the glyph buttons in the
                // right column.
                label.Margin = new Thickness(96, 0);
            }
            strip.Children.Add(label);
        }

        // Minimise, maximise, close — drawn, inert, faded back.
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 18,
            Margin = new Thickness(0, 0, 14, 0)
        };
        foreach (var glyph in new[] { "\uE921", "\uE922", "\uE8BB" })
        {
            var b = OB.Glyph(glyph, 8.5, ink);
            b.Opacity = 0.7;
            buttons.Children.Add(b);
        }
        Grid.SetColumn(buttons, 1);
        strip.Children.Add(buttons);

        // The strip is docked to the top first, so the content added next fills the rest of the
        // frame.
        var frame = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(strip, Dock.Top);
        frame.Children.Add(strip);
        frame.Children.Add(content);

        Background = OB.White;
        CornerRadius = new CornerRadius(8);
        BorderBrush = OB.Hairline;
        BorderThickness = new Thickness(1);
        BoxShadow = OB.Shadow(8, 36, 0.08);
        // Clipping keeps the content and the strip inside the rounded corners.
        ClipToBounds = true;
        Child = frame;
    }
}
