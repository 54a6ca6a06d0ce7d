/*
 * Builds the window's title bar in two parts: a left part with the sidebar toggle and the
 * microphone, key and languages pills, and a right part with the Translate chip and the Settings
 * pill. Build reruns whenever Settings or the microphone selection changes, and it only replaces
 * _rebuilt's content; BuildFixed runs once, in the constructor. Attaching to a window, and each
 * later activation of that window, asks MicrophoneSelection to re-probe devices, which in turn
 * feeds Build. Presses that no button handled go to WindowDragStrip.Drag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Layout;
using Avalonia.Threading;
using NorneVik.Core;
using NorneVik.Platform;

namespace NorneVik.Ui;

/// <summary>
/// The title bar: sidebar toggle, microphone / key / languages pills, and the Settings + Translate chrome.
///
/// The whole bar drags, except over the buttons: the drag gives up on a press that a button claimed.
/// </summary>
public sealed class FrameTitleBar : UserControl
{
    readonly MainWindowModel _model;

    /// <summary>
    /// Holds the part that Build replaces. It sits in the star column, so the fixed cluster keeps
    /// its Auto column on the right.
    /// </summary>
    readonly ContentControl _rebuilt;

    public FrameTitleBar()
    {
        _model = MainWindowModel.Shared;
        _rebuilt = new ContentControl();

        Background = Brushes.Transparent;

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(_rebuilt);
        grid.Children.Add(BuildFixed());
        Content = grid;

        Build();
        FrameKit.RebuildOn(this, Build,
            Settings.Shared,                                            // a microphone pick in Settings
            MicrophoneSelection.Shared);                                // the resolved microphone

        // The microphone probe is cached, so a window that comes back would still name the fallback;
        // re-probe on attach and whenever the window is activated.
        AttachedToVisualTree += (_, _) =>
        {
            MicrophoneSelection.Shared.DevicesDidChange();
            // The window can only be reached once the bar is attached, so the Activated
            // subscription is made here and not in the constructor.
            if (TopLevel.GetTopLevel(this) is Window w)
                w.Activated += OnActivated;
        };
        DetachedFromVisualTree += (_, e) =>
        {
            // Unsubscribes from the window the detach args report as root, so a detached bar no
            // longer re-probes when that window is activated.
            if (e.Root is Window w)
                w.Activated -= OnActivated;
        };

        // Drag returns early on e.Handled, so a press that a child control already handled never
        // starts a drag.
        PointerPressed += (_, e) => WindowDragStrip.Drag(this, e);
    }

    void OnActivated(object? sender, EventArgs e) => MicrophoneSelection.Shared.DevicesDidChange();

    void Build()
    {
        var settings = Settings.Shared;

        var hamburger = new PressableBorder
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(6),
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = Icons.Glyph("\uE700", 13, Frame.Text3, 28),
        };
        ToolTip.SetTip(hamburger, L.T("frame.titlebar.toggleSidebar"));
        var sidebarToggle = FrameKit.Pressable(hamburger, _model.ToggleSidebar, Brushes.Transparent, Frame.HoverFill, L.T("frame.titlebar.toggleSidebar"));

        var resolved = MicrophoneSelection.Shared.Resolved;
        // The dot is Poppy when the resolved microphone is a fallback and Accent otherwise; with
        // no device, the pill shows the system-default label.
        var micDot = new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(3.5), Background = resolved.IsFallback ? Frame.Poppy : Frame.Accent };
        var micName = FrameKit.PillText(resolved.Device?.Name ?? L.T("settings.general.microphone.systemDefault"), strong: true);
        micName.MaxWidth = 220;
        micName.TextTrimming = TextTrimming.CharacterEllipsis;
        // The help text names the missing microphone when one is recorded, otherwise it falls back
        // to the generic help.
        var micPill = FrameKit.TitlePill(resolved.MissingName is { } name
            ? L.T("mic.fallback %@", name) : L.T("frame.pill.microphone.help"),
            () => _model.OpenSettings(SettingsSection.General), 11, micDot, micName);

        // Only the first dictation shortcut is shown, or a dash when the list is empty.
        var keyPill = FrameKit.TitlePill(L.T("frame.pill.key.help"), () => _model.OpenSettings(SettingsSection.Shortcuts), 11,
            FrameKit.PillText(L.T("frame.pill.key")), FrameKit.PillText(settings.Dictation.FirstOrDefault()?.DisplayString ?? "—", strong: true));

        var langPill = FrameKit.TitlePill(L.T("frame.pill.languages.help"), () => _model.OpenSettings(SettingsSection.General), 11,
            LanguagesLabel(settings.PreferredLanguages));

        var leftCluster = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 6, 0) };
        leftCluster.Children.Add(micPill);
        leftCluster.Children.Add(keyPill);
        leftCluster.Children.Add(langPill);
        leftCluster.SetValue(Grid.ColumnProperty, 1);

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        row.Children.Add(sidebarToggle);
        row.Children.Add(leftCluster);

        // Right-aligned within the star column, the pills sit against the fixed Translate and
        // Settings cluster while the toggle stays at the left edge.
        leftCluster.HorizontalAlignment = HorizontalAlignment.Right;
        _rebuilt.Content = row;
    }

    Control BuildFixed()
    {
        var settings = FrameKit.TitlePill(L.T("frame.pill.settings.help"), () => _model.OpenSettings(), 9, Icons.Glyph("\uE713", 12, Frame.Ink, 14));

        var cluster = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 144, 0),
            Children = { new TranslateTitleChip(), settings },
        };
        cluster.SetValue(Grid.ColumnProperty, 1);
        return cluster;
    }

    /// <summary>The languages pill: the first preferred language's name, then the others' own names. Auto-detect when the list is empty.</summary>
    static Control[] LanguagesLabel(IReadOnlyList<string> codes)
    {
        // An empty list reads as auto-detect. Example: ["en", "de-DE", "fr"] gives
        // DictationLanguage's name for "en", then "+ Deutsch + Français".
        if (codes.Count == 0)
            return [FrameKit.PillText(L.T("frame.pill.languages.auto"), strong: true)];

        var parts = new List<Control> { FrameKit.PillText(DictationLanguage.NameFor(codes[0]), strong: true) };
        if (codes.Count > 1)
            parts.Add(FrameKit.PillText("+ " + string.Join(" + ", codes.Skip(1).Select(Autonym))));
        return parts.ToArray();
    }

    /// <summary>A language's own name, capitalised. Only the family counts (<c>de-DE</c> reads as Deutsch).</summary>
    public static string Autonym(string code)
    {
        var family = code.Split('-')[0];
        try
        {
            var native = CultureInfo.GetCultureInfo(family).NativeName;
            var paren = native.IndexOf(" (", StringComparison.Ordinal);
            // Keeps only the text before " (", so a name of the form "X (Y)" reads as X; a paren
            // at index 0 is left in place.
            if (paren > 0)
                native = native[..paren];
            // Uppercases with the language's own culture, so its casing rules apply; an empty
            // native name falls back to the raw code.
            return native.Length == 0 ? code : char.ToUpper(native[0], CultureInfo.GetCultureInfo(family)) + native[1..];
        }
        catch (CultureNotFoundException)
        {
            // An unknown language family returns the code unchanged, and the pill still renders.
            return code;
        }
    }
}
