using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// Building blocks for the settings page and the preferences panel, assembled in code.
/// Everything visual takes its colour from the <see cref="Frame"/> brushes.
/// </summary>
public static class FrameKit
{
    /// <summary>
    /// Rebuild when an observable changes — but debounced onto ONE dispatcher post. A storm of
    /// changes coalesces into a single rebuild. No-op if the owner detached before the posted
    /// rebuild ran. The hook is attached while the owner is in the visual tree and removed when
    /// it leaves.
    /// </summary>
    public static void RebuildOn(Control owner, Action rebuild, params Observable[] sources)
    {
        int pending = 0;
        void OnChanged()
        {
            // Exchange returns the old flag, so only the first change after a rebuild posts; later
            // changes return here until the posted work clears the flag.
            if (Interlocked.Exchange(ref pending, 1) == 1) return; // already queued
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The flag is cleared before rebuild runs, so a change raised during or after the
                // rebuild queues one more post rather than being lost.
                Interlocked.Exchange(ref pending, 0);
                // A post queued just before the owner detached still runs; this check turns it
                // into a no-op.
                if (owner.IsAttachedToVisualTree()) rebuild();
            });
        }
        // Handlers are only attached while the owner is in the visual tree, so changes made while
        // it is detached reach no handler and post no rebuild.
        owner.AttachedToVisualTree += (_, _) =>
        {
            foreach (var s in sources)
                s.AnyChanged += OnChanged;
        };
        owner.DetachedFromVisualTree += (_, _) =>
        {
            // Removing the same local function undoes the subscription made on attach, so attach
            // and detach must stay paired for each source.
            foreach (var s in sources) s.AnyChanged -= OnChanged;
        };
    }

    /// <summary>
    /// The control surface: a frosted panel with rounded, clipped corners.
    /// </summary>
    public static Border GlassPanel(Control child, double radius = 12)
        => new() { Background = Frame.Glass, CornerRadius = new CornerRadius(radius), ClipToBounds = true, Child = child };

    /// <summary>
    /// A modal card layer: white, shadowed surface around a clipped content surface.
    /// </summary>
    public static Border ModalSurface(Control child, double radius = 14)
        => new()
        {
            CornerRadius = new CornerRadius(radius),
            Background = Brushes.White,
            BoxShadow = BoxShadows.Parse("0 30 80 0 #40000000"),
            Child = new Border { CornerRadius = new CornerRadius(radius), ClipToBounds = true, Child = child },
        };

    /// <summary>A section header: 10.5px, weight 600, letter-spacing .7px, uppercase.</summary>
    public static TextBlock CapsLabel(string text) => new()
    {
        Text = text.ToUpper(L.Culture),
        FontSize = Frame.CapsSize,
        FontWeight = FontWeight.SemiBold,
        LetterSpacing = 0.7,
        Foreground = Frame.Muted,
    };

    /// <summary>
    /// Make a bordered element behave as a focusable button with a hand cursor.
    /// <list type="bullet">
    /// <item><c>hover</c> is the fill painted while the mouse is over it (enabled elements only);
    ///   pointer-off restores the fill it had when wired up</item>
    /// <item>a release inside the element's bounds runs <paramref name="action"/></item>
    /// <item>accessible name: <c>name</c>, when given</item>
    /// </list>
    /// Any explicit <c>Background</c> on <paramref name="target"/> is kept as the rest fill; pass
    /// <paramref name="rest"/> only for elements with no background of their own.
    /// </summary>
    public static T Pressable<T>(this T target, Action action, IBrush? rest = null, IBrush? hover = null, string? name = null, string? tooltip = null)
        where T : PressableBorder
    {
        target.Action = action;
        target.Focusable = true;
        target.Cursor = new Cursor(StandardCursorType.Hand);
        // The null-coalescing assignment keeps any background the caller set, so rest only fills
        // an element that has none; Transparent still lets the element receive pointer events
        // across its whole area.
        target.Background ??= rest ?? Brushes.Transparent;
        // This captures the rest fill after the default is applied; pointer-exit restores this
        // value, not any background set later.
        var resting = target.Background;
        if (hover is not null)
        {
            // Hover paints only enabled elements, but exit always restores the rest fill.
            target.PointerEntered += (_, _) => { if (target.IsEnabled) target.Background = hover; };
            target.PointerExited += (_, _) => target.Background = resting;
        }
        // Claim the press on the LEFT button only, so other buttons keep reaching their handlers.
        target.PointerPressed += (_, e) =>
        {
            // The press is marked handled only for the left button; right and middle presses stay
            // unhandled and keep bubbling.
            if (e.GetCurrentPoint(target).Properties.IsLeftButtonPressed)
                e.Handled = true;
        };
        target.PointerReleased += (_, e) =>
        {
            // A disabled element ignores the release and leaves it unhandled.
            if (!target.IsEnabled) return;
            // Only a release of the left button activates; other buttons leave it unhandled.
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            // Activate only while the cursor is still over the element (slide off to cancel).
            var p = e.GetPosition(target);
            // The position is relative to the element, so anything outside 0..Width by 0..Height
            // means the pointer slid off and the press is dropped.
            if (p.X < 0 || p.Y < 0 || p.X > target.Bounds.Width || p.Y > target.Bounds.Height) return;
            // The event is marked handled before the action runs, so a parent Pressable is not
            // activated by the same release.
            e.Handled = true;
            // The action runs only on an in-bounds, enabled, left-button release; focus and
            // keyboard activation are left to PressableBorder.
            action();
        };
        // A tooltip also names the element when no name is given.
        if (tooltip is not null)
            ToolTip.SetTip(target, tooltip);
        if ((name ?? tooltip) is { } accessible)
            AutomationProperties.SetName(target, accessible);
        return target;
    }

    /// <summary>
    /// <para>The button family: 13px text (12px compact), 8×14px pad (compact 5×10), r8, weight
    /// 500 single-line. Dark is the ink-filled button with white text, Soft the quiet button,
    /// Danger the soft button with danger-coloured text.</para>
    /// </summary>
    public static Border Button(string text, Action action, ButtonKind kind = ButtonKind.Soft, bool compact = false, bool enabled = true, bool sizeToContent = true, bool wide = false)
    {
        // Danger shares the Soft fills and hover; only its text colour differs.
        IBrush rest = kind == ButtonKind.Dark ? Frame.Ink : Frame.Soft;
        IBrush hover = kind == ButtonKind.Dark ? Frame.InkDeep : Frame.Line;
        var label = new TextBlock
        {
            Text = text,
            FontSize = compact ? 12 : 13,
            FontWeight = FontWeight.Medium,
            Foreground = kind switch
            {
                ButtonKind.Dark => Brushes.White,
                ButtonKind.Danger => Frame.Danger,
                _ => Frame.Ink,
            },
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The button text doubles as the accessible name.
        return Pressable(new PressableBorder
        {
            CornerRadius = new CornerRadius(8),
            Padding = compact ? new Thickness(10, 5) : new Thickness(14, 8),
            Background = rest,
            // Hugs its label unless told to fill the width it is given.
            HorizontalAlignment = sizeToContent && !wide ? HorizontalAlignment.Left : HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = enabled,
            Opacity = enabled ? 1 : 0.5,
            Child = label,
        }, action, rest, hover, text);
    }

    /// <summary>
    /// Borderless action link, wired like every Pressable and announced as a link.
    /// </summary>
    public static Border LinkButton(string text, Action action, double size = 12, IBrush? colour = null, FontWeight? weight = null)
        => Pressable(new PressableBorder
        {
            Role = PressRole.Link,
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = size, FontWeight = weight ?? FontWeight.Medium, Foreground = colour ?? Frame.Accent },
        }, action, name: text);

    /// <summary>Close (×) control: filled circle in the top-right corner, with an accessible name.</summary>
    public static Border CloseButton(Action action) => Pressable(new PressableBorder
    {
        Width = 26, Height = 26,
        CornerRadius = new CornerRadius(13),
        Background = Frame.CloseFill,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(14),
        Child = Icons.Glyph("\uE711", 10, Frame.Text3, 26),
    }, action, Frame.CloseFill, Frame.Line, L.T("common.close"));

    /// <summary>Toggle switch: 38×22 @ r11, 18px white knob with a soft shadow. Off uses the
    /// switch-off fill, on ink; the knob sits left or right. Announced as a checkbox whose help
    /// text carries the state word.</summary>
    public static Border Switch(bool on, Action<bool> onChange, string name, bool enabled = true, bool small = false)
    {
        // The knob is the track's only child; its horizontal alignment, not a transform, moves it
        // between the off and on positions.
        var knob = new Border
        {
            Width = small ? 14 : 18, Height = small ? 14 : 18,
            CornerRadius = new CornerRadius(small ? 7 : 9),
            Background = Brushes.White,
            BoxShadow = BoxShadows.Parse("0 1 1 0 #26000000"),
            Margin = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Paint refers to track before it is built, so the variable is declared first and assigned
        // below; Paint must not run before the assignment.
        PressableBorder track = null!;
        // The switch keeps its own copy of the state; a later change to the caller's value does
        // not repaint it unless the page rebuilds.
        var state = on;
        void Paint()
        {
            track.Background = state ? Frame.Ink : Frame.SwitchOff;
            track.IsChecked = state;
            knob.HorizontalAlignment = state ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            // The on/off word is set as help text on each repaint, so screen readers hear the
            // current state, not the initial one.
            AutomationProperties.SetHelpText(track, L.T(state ? "common.on" : "common.off"));
        }
        track = new PressableBorder
        {
            Role = PressRole.CheckBox,
            Width = small ? 30 : 38, Height = small ? 18 : 22,
            CornerRadius = new CornerRadius(small ? 9 : 11),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsEnabled = enabled,
            Opacity = enabled ? 1 : 0.5,
            Child = knob,
        };
        // This first paint sets the fill, checked state and knob side before the control is shown.
        Paint();
        // The state is flipped and repainted before onChange, so the callback sees the switch
        // already showing the new value.
        Pressable(track, () => { state = !state; Paint(); onChange(state); }, name: name);
        return track;
    }

    /// <summary>Settings group: one surface, 12px radius, 4×16px padding, rows stacked
    /// vertically.</summary>
    public static Border Group(params Control[] rows)
    {
        var stack = new StackPanel();
        foreach (var row in rows) stack.Children.Add(row);
        return new Border
        {
            Background = Frame.GroupFill,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 4),
            Child = stack,
        };
    }

    /// <summary>
    /// Group with non-default outer padding — for lists that must run edge-to-edge.
    /// </summary>
    public static Border GroupWith(Thickness padding, params Control[] rows)
    {
        var stack = new StackPanel();
        foreach (var row in rows) stack.Children.Add(row);
        return new Border
        {
            Background = Frame.GroupFill,
            CornerRadius = new CornerRadius(12),
            Padding = padding,
            Child = stack,
        };
    }

    /// <summary>
    /// Settings row: 14px vertical margin — title plus optional detail text, optional trailing
    /// control right-aligned beside them, optional child below all of it.
    /// </summary>
    public static Control Row(string title, string? detail = null, Control? trailing = null, Control? below = null)
    {
        // StackPanel so, with no trailing control, the title sits at the row's LEFT and the detail
        // below it. `below` goes under the whole head, not inside the title/detail block.
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = Frame.RowTitleSize,
            FontWeight = FontWeight.SemiBold,
            Foreground = Frame.Ink,
            TextWrapping = TextWrapping.Wrap,
        });
        if (detail is { Length: > 0 })
            text.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = Frame.RowDetailSize,
                Foreground = Frame.Text3,
                TextWrapping = TextWrapping.Wrap,
            });

        // Column 0 takes the remaining width so the text wraps, and column 1 sizes to the trailing
        // control.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        head.Children.Add(text);
        if (trailing is not null)
        {
            // The trailing control's column, left margin and vertical alignment are overwritten
            // here, so values set by the caller for these are lost.
            trailing[Grid.ColumnProperty] = 1;
            trailing.Margin = new Thickness(16, 0, 0, 0);
            trailing.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(trailing);
        }

        var row = new StackPanel { Spacing = 10, Margin = new Thickness(0, 14) };
        row.Children.Add(head);
        if (below is not null) row.Children.Add(below);
        return row;
    }

    /// <summary>The row divider: a 1px line.</summary>
    public static Control RowDivider() => new Border { Height = 1, Background = Frame.RowLine };

    /// <summary>
    /// A `Group` with a divider between each pair of rows.
    /// </summary>
    public static Border GroupOf(params Control[] rows) => GroupOf((IEnumerable<Control>)rows);

    public static Border GroupOf(IEnumerable<Control> rows)
    {
        // A divider goes before every row except the first, so three rows give row, divider, row,
        // divider, row; an empty sequence gives an empty group.
        var kept = new System.Collections.Generic.List<Control>();
        foreach (var row in rows)
        {
            if (kept.Count > 0) kept.Add(RowDivider());
            kept.Add(row);
        }
        return Group(kept.ToArray());
    }

    /// <summary>Group note: glyph (11px) + 12px muted text, 10px below the group. Pass null to
    /// suppress the glyph.</summary>
    public static Control GroupNote(string text, string? glyph = "\uE72E")
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(4, 10, 4, 0),
        };
        // Without a glyph, column 0 stays empty and auto-sizes to zero, so the text starts at the
        // left edge.
        if (glyph is not null)
        {
            var icon = Icons.Glyph(glyph, 11, Frame.Muted, 14);
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0, 1, 6, 0);
            grid.Children.Add(icon);
        }
        grid.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = Frame.Muted,
            TextWrapping = TextWrapping.Wrap,
            [Grid.ColumnProperty] = 1,
        });
        return grid;
    }

    /// <summary>
    /// Input field: 13px, ink on white, 1px line, 8px radius, 8×11px pad, no minimum height.
    /// <paramref name="monospaced"/> is for key / path fields.
    /// </summary>
    public static TextBox TextField(string placeholder, string text = "", bool monospaced = false)
    {
        var box = new TextBox
        {
            Watermark = placeholder,
            Text = text,
            FontSize = 13,
            Foreground = Frame.Ink,
            Background = Brushes.White,
            BorderBrush = Frame.InputLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(11, 8),
            MinHeight = 0,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        if (monospaced)
            // Consolas first, then Cascadia Mono, then the generic monospace fallback.
            box.FontFamily = new FontFamily("Consolas, Cascadia Mono, monospace");
        return box;
    }

    /// <summary>
    /// Segment chip: a pill — padding 6×12, radius 999, 13px; white with a line border, ink-filled
    /// when selected. `Pressable`, and announced as a radio button.
    /// </summary>
    public static Border SegmentChip(string title, bool selected, Action action)
    {
        var text = new TextBlock
        {
            Text = title,
            FontSize = 13,
            Foreground = selected ? Brushes.White : Frame.Ink,
        };
        return Pressable(new PressableBorder
        {
            Role = PressRole.RadioButton,
            IsChecked = selected,
            Background = selected ? Frame.Ink : Brushes.White,
            BorderBrush = selected ? Frame.Ink : Frame.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(12, 6),
            Child = text,
        }, action, name: title);
    }

    /// <summary>
    /// Key cap: white, 4px radius, 1px line, 2×7px pad, 11.5px medium text.
    /// </summary>
    public static Border KeyCap(string text) => new()
    {
        CornerRadius = new CornerRadius(4),
        Background = Brushes.White,
        BorderBrush = Frame.InputLine,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(7, 2),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = text,
            FontSize = 11.5,
            FontWeight = FontWeight.Medium,
            Foreground = Frame.Ink,
        },
    };

    /// <summary>
    /// Compact dropdown: white, 1px line, 8px radius, right-aligned. Each item carries its option
    /// in <c>Tag</c>; the preselected item is <paramref name="selected"/>, or the first one.
    /// </summary>
    public static ComboBox Select<T>(
        IReadOnlyList<T> options,
        T selected,
        Func<T, string> title,
        Action<T> onChoose,
        double width = 150,
        double? maxWidth = null)
    {
        var combo = new ComboBox
        {
            // With a ceiling the dropdown sizes to its choice up to it; otherwise it is fixed.
            Width = maxWidth is null ? width : double.NaN,
            MaxWidth = maxWidth ?? double.PositiveInfinity,
            FontSize = 13,
            Foreground = Frame.Ink,
            Background = Brushes.White,
            BorderBrush = Frame.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(11, 6),
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        foreach (var option in options)
            combo.Items.Add(new ComboBoxItem { Content = title(option), Tag = option });
        // Matching uses the default equality for T; when selected is not among the options,
        // FindIndex returns -1.
        int index = options.ToList().FindIndex(o => EqualityComparer<T>.Default.Equals(o, selected));
        // A missing match falls back to the first item. The index is set before SelectionChanged
        // is hooked, so the preselection does not call onChoose.
        combo.SelectedIndex = Math.Max(0, index);
        combo.SelectionChanged += (_, _) =>
        {
            // A null Tag never matches the type pattern, so null options are handled by the branch
            // below.
            if (combo.SelectedItem is ComboBoxItem { Tag: T chosen })
                onChoose(chosen);
            // An item whose option is null: forward default(T) when T can hold null.
            else if (combo.SelectedItem is ComboBoxItem { Tag: null } && default(T) is null)
                onChoose(default!);
        };
        return combo;
    }

    /// <summary>
    /// Progress meter: a rounded track (default 4px) with the accent fill for
    /// <paramref name="fraction"/>, clamped to 0..1.
    /// </summary>
    public static Control Meter(double fraction, double height = 4, double? width = null)
    {
        // Out-of-range input is clamped: -0.2 draws empty and 1.5 draws full.
        double f = Math.Clamp(fraction, 0, 1);
        var grid = new Grid { Height = height };
        // Both columns are star-sized in proportion f : 1-f, for example 0.3* and 0.7*. The 0.0001
        // floor keeps a zero fraction from producing a zero-star column.
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Math.Max(f, 0.0001), GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Math.Max(1 - f, 0.0001), GridUnitType.Star)));
        if (width is { } w) grid.Width = w;
        // The track spans both columns and is added first, so the accent fill added next draws
        // over it.
        grid.Children.Add(new Border
        {
            Background = Frame.Soft,
            CornerRadius = new CornerRadius(height / 2),
            [Grid.ColumnSpanProperty] = 2,
        });
        // The fill has no column set, so it sits in column 0 and its width follows the fraction.
        grid.Children.Add(new Border { Background = Frame.Accent, CornerRadius = new CornerRadius(height / 2) });
        return grid;
    }

    /// <summary>
    /// Title pill: horizontal stack with gap 6, padding 5 vertical × <paramref name="horizontalPadding"/>,
    /// radius 999, glass fill with a white hover. The tooltip and accessible name are
    /// <paramref name="help"/>. `PillText` builds a consistent label.
    /// </summary>
    public static Border TitlePill(string help, Action action, double horizontalPadding = 11, params Control[] label)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Each label control's own vertical alignment is overwritten with Center.
        foreach (var c in label)
        {
            // Children may be any control, so the alignment is set on the base Control.
            c.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(c);
        }
        var pill = new PressableBorder
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(horizontalPadding, 5),
            VerticalAlignment = VerticalAlignment.Center,
            Child = panel,
        };
        // The same help string is used as the tooltip and as the accessible name passed below.
        ToolTip.SetTip(pill, help);
        // Glass2 is only the rest fill when the pill has no background set; hover paints it white.
        return Pressable(pill, action, Frame.Glass2, Brushes.White, help);
    }

    /// <summary>
    /// A pill label in 12px; strong is semibold ink, plain is the secondary text colour. Long text
    /// ends with an ellipsis when space runs out.
    /// </summary>
    public static TextBlock PillText(string text, bool strong = false) => new()
    {
        Text = text,
        FontSize = 12,
        FontWeight = strong ? FontWeight.SemiBold : FontWeight.Normal,
        Foreground = strong ? Frame.Ink : Frame.Text2,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    /// <summary>Button kinds — see <see cref="Button"/>. Primary and Secondary are the
    /// action-role names of Dark and Soft.</summary>
    public enum ButtonKind { Dark, Soft, Danger, Primary = Dark, Secondary = Soft }
}
