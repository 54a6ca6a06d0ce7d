using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// One gesture's chords as a row of slots: a keycap per chord (click it, press the new chord, and
/// it replaces that one; click again to stop recording), a × beside each while the gesture may
/// lose one, and a last slot that records an alternate while it may gain one. One
/// implementation for the Settings page and the onboarding's compact rows, so both record,
/// refuse and report the same way. The row draws what the settings and the capture hold when it
/// is built: its owner rebuilds it on their changes (both watch Settings and ShortcutCapture).
/// <paramref name="onConflict"/> hears the outcome of each recording: the reason it was refused,
/// or an empty string once it was accepted or abandoned, which clears an earlier reason.
/// </summary>
public static class ShortcutSlots
{
    /// <summary>The Settings page's row, in the frame's palette.</summary>
    public static Control Build(ShortcutBinding binding, Action<string> onConflict)
        => Row(binding, onConflict, compact: false);

    internal static Control Row(ShortcutBinding binding, Action<string> onConflict, bool compact)
    {
        var capture = ShortcutCapture.Shared;
        var row = new WrapPanel
        {
            Orientation = Orientation.Horizontal, ItemSpacing = compact ? 6 : 8, LineSpacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var shortcuts = binding.Current();
        var removable = binding.CanRemove();
        for (var i = 0; i < shortcuts.Count; i++)
        {
            var index = i;
            var field = binding.Field(index);
            var recording = capture.ActiveField == field;
            var slot = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            slot.Children.Add(Slot(recording ? L.T("shortcuts.recorder.recording") : shortcuts[i].DisplayString,
                recording, compact, () => Record(binding, field, index, onConflict), binding.Title()));
            if (removable)
                slot.Children.Add(Remove(compact, () => binding.RemoveAt(index)));
            row.Children.Add(slot);
        }

        // The add slot reads "not set" on an empty gesture and is a bare + beside existing chords.
        if (binding.CanAdd())
        {
            var field = binding.AddField();
            var recording = capture.ActiveField == field;
            var label = recording ? L.T("shortcuts.recorder.recording")
                : shortcuts.Count == 0 ? L.T("shortcuts.recorder.notSet") : "+";
            row.Children.Add(Slot(label, recording, compact, () => Record(binding, field, null, onConflict),
                binding.Title(), open: !recording));
        }
        return row;
    }

    /// <summary>Starts recording into <paramref name="field"/>, or stops when it already is.</summary>
    private static void Record(ShortcutBinding binding, string field, int? replacing, Action<string> onConflict)
    {
        var capture = ShortcutCapture.Shared;
        if (capture.ActiveField == field)
        {
            capture.Cancel();
            return;
        }
        // A cancelled or timed-out capture hands back null, which Assign takes as no change.
        capture.Begin(field, recorded => onConflict(binding.Assign(recorded, replacing) ?? ""));
    }

    private static Control Slot(string text, bool recording, bool compact, Action action, string name, bool open = false)
    {
        var label = new TextBlock
        {
            Text = text, FontSize = compact ? 12.5 : 11.5, FontWeight = FontWeight.Medium,
            Foreground = recording ? (compact ? OB.AccentText : Palette.Primary)
                : open ? (compact ? OB.Muted : Frame.Muted) : (compact ? OB.Ink : Frame.Ink),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The add slot is unfilled, so it reads as room for a chord rather than as one.
        var rest = recording ? (compact ? OB.GreenTint : Frame.AccentTint) : open ? Brushes.Transparent : Brushes.White;
        var cap = new Pressable
        {
            MinWidth = compact ? 40 : 32, MaxWidth = 240,
            Padding = compact ? new Thickness(9, 3) : new Thickness(7, 2),
            CornerRadius = new CornerRadius(compact ? 6 : 4),
            BorderThickness = new Thickness(1),
            Child = label,
        };
        cap.Paint = s =>
        {
            cap.Background = s.Hover && !recording ? (compact ? OB.Hex(0xFAF9F6) : Frame.HoverFill) : rest;
            cap.BorderBrush = recording ? (compact ? OB.Accent : Frame.Accent) : (compact ? OB.ChipLine : Frame.InputLine);
        };
        cap.Click += action;
        AutomationProperties.SetName(cap, $"{name}: {text}");
        return cap;
    }

    private static Control Remove(bool compact, Action action)
    {
        var glyph = OB.Glyph(OB.GlyphClose, compact ? 8 : 7.5, compact ? OB.Muted : Frame.Muted);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        var button = new Pressable
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
            VerticalAlignment = VerticalAlignment.Center, Child = glyph,
        };
        button.Paint = s => button.Background = s.Hover ? (compact ? OB.Soft : Frame.HoverFill) : Brushes.Transparent;
        button.Click += action;
        AutomationProperties.SetName(button, L.T("common.delete"));
        return button;
    }
}

/// <summary>The onboarding's shortcut editors, in its own palette.</summary>
public static class OnboardingShortcuts
{
    /// <summary>The key step's and the team-chat step's slot row: smaller than Settings', in OB ink.</summary>
    public static Control CompactSlots(ShortcutBinding binding, Action<string> onConflict)
        => ShortcutSlots.Row(binding, onConflict, compact: true);
}
