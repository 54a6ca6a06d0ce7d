using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// The sidebar: the brand, the product sections in <see cref="MainTabInfo.Product"/> order (the
/// transforms listed under their section), and the account corner at the foot.
///
/// Collapsed it is a 52-pixel rail of glyphs whose names move into tooltips; the width itself is
/// set by <see cref="FrameRoot"/>, this only decides what fits in it.
/// </summary>
public sealed class FrameSidebar : UserControl
{
    readonly MainWindowModel _model = MainWindowModel.Shared;

    public FrameSidebar()
    {
        Build();
        // The session feeds the account corner; the model the selection and the collapse.
        FrameKit.RebuildOn(this, Build, _model, SessionStore.Shared);
    }

    void Build()
    {
        var collapsed = _model.SidebarShowsCollapsed;

        var nav = new StackPanel { Spacing = 2 };
        foreach (var tab in MainTabInfo.Product)
        {
            // An open habit belongs to the coach, so the Coach row stays lit while it shows.
            var selected = _model.HabitId is null ? _model.Tab == tab : tab == MainTab.Coach;
            nav.Children.Add(NavRow(tab.Glyph(), tab.Title(), selected, collapsed, () => { _model.Show(tab); Recede(); }));
            // The transforms open as sheets over the page, so they are actions, not sections.
            if (tab == MainTab.Transforms && !collapsed)
                foreach (var kind in TransformInfo.All)
                    nav.Children.Add(TransformRow(kind));
        }

        var column = new DockPanel { Margin = collapsed ? new Thickness(8, 16, 8, 12) : new Thickness(14, 18, 14, 14) };
        var foot = Account(collapsed);
        DockPanel.SetDock(foot, Dock.Bottom);
        column.Children.Add(foot);
        if (!collapsed)
        {
            // The brand sits at the 28px inset the pages use (14 here plus the row's own 14), so a
            // page heading lines up under it.
            var brand = new TextBlock
            {
                Text = Env.DisplayName,
                FontFamily = Frame.Display,
                FontSize = Frame.BrandSize,
                Foreground = Frame.Ink,
                Margin = new Thickness(14, 4, 0, 22),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            DockPanel.SetDock(brand, Dock.Top);
            column.Children.Add(brand);
        }
        column.Children.Add(new ScrollViewer
        {
            Content = nav,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        });
        Content = column;
    }

    /// <summary>
    /// One section: glyph and title, the selected one on the selected fill. Announced as one
    /// choice of a set, checked when it is the section shown.
    /// </summary>
    static Control NavRow(string glyph, string title, bool selected, bool collapsed, Action open)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(Icons.Glyph(glyph, 15, selected ? Frame.Ink : Frame.Text3, 20));
        if (!collapsed)
            row.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = Frame.NavSize,
                FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal,
                Foreground = selected ? Frame.Ink : Frame.Text2,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });

        var item = new PressableBorder
        {
            Role = PressRole.RadioButton,
            IsChecked = selected,
            CornerRadius = new CornerRadius(8),
            Padding = collapsed ? new Thickness(8) : new Thickness(10, 8),
            Background = selected ? Frame.SelectedFill : Brushes.Transparent,
            HorizontalAlignment = collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Stretch,
            Child = row,
        };
        // The rail hides the titles, so the tooltip carries them there.
        return FrameKit.Pressable(item, open, hover: selected ? null : Frame.HoverFill, name: title,
            tooltip: collapsed ? title : null);
    }

    /// <summary>A transform under its section: its title in the small nav size, opening its sheet.</summary>
    Control TransformRow(TransformKind kind)
    {
        var item = new PressableBorder
        {
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(40, 5, 10, 5),
            Child = new TextBlock
            {
                Text = kind.Title(),
                FontSize = Frame.NavSmallSize,
                Foreground = Frame.Text3,
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
        };
        return FrameKit.Pressable(item, () => { _model.OpenTransform(kind); Recede(); }, Brushes.Transparent, Frame.HoverFill, kind.Title());
    }

    /// <summary>
    /// In a narrow window the expanded sidebar is only a temporary pane over the receded rail, so
    /// a pick closes it again; the wide window's own collapse state is left alone.
    /// </summary>
    void Recede()
    {
        if (_model.WindowIsNarrow && !_model.SidebarShowsCollapsed) _model.ToggleSidebar();
    }

    /// <summary>
    /// The account corner: signed out, the way to sign in; signed in, the avatar and name (to the
    /// account settings), the upgrade link while the free words last and billing is offered, and
    /// the code sheet.
    /// </summary>
    Control Account(bool collapsed)
    {
        var session = SessionStore.Shared;
        var state = session.State;
        var stack = new StackPanel { Spacing = 6, Margin = new Thickness(0, 12, 0, 0) };
        stack.Children.Add(new Border { Height = 1, Background = Frame.Hairline, Margin = new Thickness(4, 0, 4, 6) });

        if (!state.IsSignedIn)
        {
            var signIn = L.T("frame.user.signIn");
            stack.Children.Add(NavRow(Icons.Person, signIn, false, collapsed,
                () => _model.OpenSettings(SettingsSection.Account)));
            return stack;
        }

        var user = state.User;
        var name = user?.DisplayName is { Length: > 0 } display ? display : user?.Email ?? "";
        var avatar = new Border
        {
            Width = 26, Height = 26,
            CornerRadius = new CornerRadius(13),
            Background = Frame.Avatar,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = StylePeople.Initial,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        row.Children.Add(avatar);
        if (!collapsed)
            row.Children.Add(new TextBlock
            {
                Text = name,
                FontSize = Frame.NavSmallSize,
                FontWeight = FontWeight.Medium,
                Foreground = Frame.Ink,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                [Grid.ColumnProperty] = 1,
            });
        var title = SettingsSection.Account.Title();
        var card = new PressableBorder
        {
            CornerRadius = new CornerRadius(8),
            Padding = collapsed ? new Thickness(5) : new Thickness(8, 6),
            HorizontalAlignment = collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Stretch,
            Child = row,
        };
        stack.Children.Add(FrameKit.Pressable(card, () => _model.OpenSettings(SettingsSection.Account),
            Brushes.Transparent, Frame.HoverFill, title, collapsed ? name : null));

        if (collapsed) return stack;

        var links = new WrapPanel { Margin = new Thickness(8, 0, 0, 0) };
        if (state.Subscription is { OnAllowance: true } && session.CurrentBilling.Available)
            links.Children.Add(FrameKit.LinkButton(L.T("frame.user.upgrade"),
                () => _model.OpenSettings(SettingsSection.Plans), Frame.NavSmallSize - 0.5)
                .WithMargin(new Thickness(0, 0, 14, 0)));
        links.Children.Add(FrameKit.LinkButton(L.T("settings.plans.haveCode"), _model.OpenCode,
            Frame.NavSmallSize - 0.5, Frame.Muted));
        stack.Children.Add(links);
        return stack;
    }
}
