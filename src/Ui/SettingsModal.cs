/*
 * Renders the settings page as a two-column modal: a fixed-width sidebar of app and account
 * sections, and a scrolling body for the section held in the shared model. Build reads the model's
 * section, records it in _shown and replaces the whole Content. The constructor hooks
 * FrameKit.RebuildOn so that later model changes rebuild only when the section differs from the
 * one on screen. Clicking a sidebar row writes its section back to the model, which triggers that
 * rebuild, and the close button clears the model's overlay.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorneVik.Ui;

/// <summary>
/// Settings page: a sidebar of app and account sections beside the selected section's content.
/// </summary>
public sealed class SettingsModal : UserControl
{
    private readonly MainWindowModel _model = MainWindowModel.Shared;
    /// <summary>
    /// The section the current tree was built for, so the rebuild callback can skip model changes
    /// that leave the section unchanged.
    /// </summary>
    private SettingsSection? _shown;

    public SettingsModal()
    {
        MaxWidth = 800;
        MaxHeight = 680;
        Build();
        FrameKit.RebuildOn(this, () =>
        {
            if (_shown != _model.SettingsSection) Build();
        }, _model);
    }

    private void Build()
    {
        var section = _model.SettingsSection;
        _shown = section;
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        root.Children.Add(new TextBlock
        {
            Text = SettingsSectionInfo.Title(section), FontFamily = Frame.Display, FontSize = 27, Foreground = Frame.Ink,
            Margin = new Thickness(36, 30, 56, 20)
        });

        var body = new SettingsSectionBody(section) { Margin = new Thickness(36, 0, 36, 30) };
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, [Grid.RowProperty] = 1, Content = body
        };
        // Fades the last 28 units of the scroll area so content fades out at the bottom instead of
        // being cut off.
        FadeBottomEdge(scroll, 28);
        root.Children.Add(scroll);

        // The sidebar gets a fixed 178-unit column and the section content takes the rest of the
        // width.
        var frame = new Grid { ColumnDefinitions = new ColumnDefinitions("178,*") };
        frame.Children.Add(Nav(section));
        // Both children sit in one Panel, so the close button is layered over the title and body
        // rather than taking its own row.
        frame.Children.Add(new Panel
        {
            [Grid.ColumnProperty] = 1,
            Children = { root, FrameKit.CloseButton(() => _model.Overlay = null) }
        });
        Content = FrameKit.ModalSurface(frame, 14);
    }

    /// <summary>
    /// Fades the bottom edge of a control to transparent.
    /// </summary>
    internal static void FadeBottomEdge(Control control, double height)
    {
        void Apply()
        {
            // The gradient uses absolute coordinates, so the fade is always height units tall. For
            // example, a 300-high control with height 28 is opaque down to y=272 and transparent
            // at 300. Math.Max starts the fade at 0 when the control is shorter than height, and a
            // zero height before layout leaves the mask unset.
            var bounds = control.Bounds.Height;
            if (bounds <= 0) return;
            control.OpacityMask = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, Math.Max(0, bounds - height), RelativeUnit.Absolute),
                EndPoint = new RelativePoint(0, bounds, RelativeUnit.Absolute),
                GradientStops = { new GradientStop(Colors.Black, 0), new GradientStop(Colors.Transparent, 1) }
            };
        }
        // Absolute points go stale when the control resizes, so the mask is rebuilt on every size
        // change.
        control.SizeChanged += (_, _) => Apply();
        Apply();
    }

    private Control Nav(SettingsSection selected)
    {
        var list = new StackPanel { Spacing = 1 };
        list.Children.Add(NavCaps(L.T("window.sidebar.settings"), 0));
        foreach (var section in SettingsSectionInfo.App) list.Children.Add(NavRow(section, section == selected));
        list.Children.Add(NavCaps(L.T("settings.section.account"), 14));
        foreach (var section in SettingsSectionInfo.AccountGroup) list.Children.Add(NavRow(section, section == selected));
        // The star row lets the section list scroll, while the Auto row keeps the version line
        // pinned below it.
        var layout = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), Margin = new Thickness(10, 18) };
        layout.Children.Add(new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, Content = list });
        layout.Children.Add(new TextBlock
        {
            Text = L.T("frame.settings.version %@ %@", Env.DisplayName, Env.AppVersion),
            FontSize = 11,
            Foreground = Frame.Faint,
            Margin = new Thickness(8, 8, 8, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            [Grid.RowProperty] = 1
        });
        return new Border { Background = Frame.GroupFill, Child = layout };
    }

    private static Control NavCaps(string text, double top)
    {
        var label = FrameKit.CapsLabel(text);
        label.Margin = new Thickness(8, top, 8, 6);
        return label;
    }

    private Control NavRow(SettingsSection section, bool selected)
    {
        var cell = new PressableBorder
        {
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(8, 6),
            Child = new TextBlock
            {
                Text = SettingsSectionInfo.Title(section), FontSize = 13.5, Foreground = Frame.Ink,
                TextTrimming = TextTrimming.CharacterEllipsis
            }
        };
        // A selected row uses SelectedFill for both of its brushes, so hovering it shows no
        // change.
        return FrameKit.Pressable(cell, () => _model.SettingsSection = section,
            selected ? Frame.SelectedFill : Brushes.Transparent, selected ? Frame.SelectedFill : Frame.HoverFill,
            SettingsSectionInfo.Title(section));
    }
}
