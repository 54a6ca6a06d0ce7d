namespace NorneVik.Ui;

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Shortcut = NorneVik.Core.Shortcut;

/// <summary>
/// Building blocks shared by the management pages and the learning coach: the setup banner, cards, list rows, the
/// tab line, tool buttons, stat tiles and the small labels on it.
///
/// One definition per idea keeps the pages small and makes them look the same because they *are* the same code.
/// </summary>
public static class PageKit
{
    /// <summary>
    /// The classes the stylesheet matches on. Kept as constants so a rename cannot silently un-style a border.
    /// </summary>
    public const string BannerClass = "pagekit-banner";

    /// <summary>
    /// A solid brush from a packed colour – `PageKit.Solid(0xF7F6F2u)`.
    /// </summary>
    public static IBrush Solid(uint hex)
    {
        return new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Palette.FromHex(hex), 1, null);
    }

    /// <summary>
    /// A translucent version of a solid colour, for tinted fills such as a green word chip.
    /// </summary>
    public static IBrush Alpha(uint hex, double alpha)
    {
        Color full = Palette.FromHex(hex);

        return new Avalonia.Media.Immutable.ImmutableSolidColorBrush(
            Color.FromArgb((byte)Math.Round(alpha * 255.0), full.R, full.G, full.B), 1, null);
    }

    /// <summary>
    /// A text block with the app's wrapping and padding defaults.
    /// </summary>
    public static TextBlock Text(
        string text, double size = 13, IBrush? brush = null, FontWeight? weight = null, bool wrap = true, bool italic = false)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = size,
            FontStyle = italic ? Style.Italic : FontStyle.Normal,
            Foreground = brush ?? Frame.Ink,
            FontWeight = weight ?? FontWeight.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            // A single line that cannot wrap would push the window wider instead, so it is clipped with an
            // ellipsis.
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
    }

    /// <summary>
    /// A display-serif run – the family carries the editorial voice of the words, numbers and banner titles.
    /// </summary>
    public static TextBlock Serif(string text, double size, IBrush? brush = null, bool italic = false)
    {
        return new TextBlock
        {
            Text = text,
            FontFamily = Frame.Display,
            FontSize = size,
            Foreground = brush ?? Frame.Ink,
            FontStyle = italic ? Style.Italic : FontStyle.Normal,
            TextWrapping = TextWrapping.Wrap,
        };
    }

    /// <summary>
    /// Sets a control's margin and hands the control back, so it can be used inline.
    /// </summary>
    public static T Spaced<T>(this T control, double left = 0, double top = 0, double right = 0, double bottom = 0)
        where T : Control
    {
        control.Margin = new Thickness(left, top, right, bottom);
        return control;
    }

    public static T Column<T>(this T control, int column) where T : Control
    {
        control[Grid.ColumnProperty] = column;
        return control;
    }

    public static T Row<T>(this T control, int row) where T : Control
    {
        control[Grid.RowProperty] = row;
        return control;
    }

    /// <summary>
    /// A scrolling page at the app's maximum width. The 28px inset is the sidebar's padding, so a heading lines up
    /// over the brand mark rather than floating in its own margin.
    /// </summary>
    public static Control Page(Control column, double width = 848)
    {
        // The 28px side inset is what lines a heading up with the sidebar, and the larger bottom
        // margin leaves room after the last card when scrolling.
        column.Margin = new Thickness(28, 40, 28, 60);
        column.MaxWidth = width;
        column.HorizontalAlignment = HorizontalAlignment.Stretch;
        return new ScrollViewer
        {
            Content = column,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
    }

    #region Headings

    /// <summary>
    /// A page title with an optional count or sentence beside it and an optional control at the far end.
    /// </summary>
    public static Control PageHeader(string title, string? detail = null, Control? trailing = null)
    {
        // Column 1 carries the count or sentence and gets whatever space is left between the title and the trailing
        // control.
        Grid header = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 0, 0, 22),
        };

        header.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
            Foreground = Frame.Ink,
            VerticalAlignment = VerticalAlignment.Center,
            // A single line cannot wrap, so it is clipped with an ellipsis rather than widening the window.
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        if (detail != null)
        {
            header.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 12.5,
                Foreground = Frame.Muted,
                Margin = new Thickness(10, 4, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            }.Column(1));
        }

        if (trailing != null)
        {
            trailing.VerticalAlignment = VerticalAlignment.Center;
            trailing.HorizontalAlignment = HorizontalAlignment.Right;
            header.Children.Add(trailing.Column(2));
        }

        return header;
    }

    #endregion

    #region Banner

    /// <summary>
    /// One of the four keepsake backgrounds – a cream base with the wash's soft colour patches above it.
    /// </summary>
    public static Control WashLayer(Wash wash)
    {
        // The page's cream showing through between the blurred patches is the warmth that sells the wash, so the
        // patches sit above it rather than replacing it. Each patch is a radial gradient of its own palette tone fading
        // to nothing, so the four corners stay quiet and the centre breathes.
        Panel stage = new() { Background = Solid(0xFBFAF4u), IsHitTestVisible = false };

        foreach (Blob blob in Blobs(wash))
        {
            Color colour = Palette.FromHex(blob.Colour);

            // Each patch is a brush rather than a shape that stretches one, so it stays round at every window size.
            stage.Children.Add(new Border
            {
                Background = new RadialGradientBrush
                {
                    Center = new RelativePoint(blob.X, blob.Y, RelativeUnit.Relative),
                    GradientOrigin = new RelativePoint(blob.X, blob.Y, RelativeUnit.Relative),
                    RadiusX = new RelativeScalar(blob.W * 0.62, RelativeUnit.Relative),
                    RadiusY = new RelativeScalar(blob.H * 0.62, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb((byte)(blob.Opacity * 255), colour.R, colour.G, colour.B), 0),
                        new GradientStop(
                            Color.FromArgb((byte)(blob.Opacity * 0.55 * 255), colour.R, colour.G, colour.B), 0.55),
                        new GradientStop(Color.FromArgb(0, colour.R, colour.G, colour.B), 1),
                    },
                },
            });
        }

        return stage;
    }

    /// <summary>
    /// The setup banner – its content stacked over the page's wash, with a close button at the top right when it can
    /// be dismissed.
    /// </summary>
    public static Control Banner(Wash wash, Action? onDismiss, params Control[] content)
    {
        StackPanel column = new()
        {
            Margin = new Thickness(28, 24, onDismiss == null ? 28 : 44, 24),
        };

        foreach (Control line in content)
        {
            column.Children.Add(line);
        }

        Panel layers = new();

        // Children of a Panel are drawn in the order they are added. The wash goes first so it
        // stays behind the text, and the close button goes last so it sits on top and gets the
        // pointer.
        layers.Children.Add(WashLayer(wash));
        layers.Children.Add(column);

        if (onDismiss != null)
        {
            layers.Children.Add(new PressableBorder
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(12),
                Child = Icons.Glyph("\uE711", 8, Frame.Ink, 22),
            }.Pressable(onDismiss, Alpha(0xFFFFFFu, 0.9), Brushes.White, L.T("common.close")));
        }

        Border banner = new()
        {
            CornerRadius = new CornerRadius(12),
            BorderBrush = Frame.RowLine,
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = layers,
        };

        banner.Classes.Add(BannerClass);
        return banner;
    }

    /// <summary>
    /// The banner's display-serif title, with a small gap under it.
    /// </summary>
    public static TextBlock BannerTitle(string text, double size = 31)
    {
        return Serif(text, size).Spaced(0, 0, 0, 6);
    }

    /// <summary>
    /// A banner title where asterisk-marked spans are set in italic serif and the page accent.
    /// </summary>
    public static TextBlock BannerTitleAccented(string localized, double size = 31)
    {
        // BannerTitle sets the serif family, size and gap. The plain text is cleared so the
        // inlines added below are the only content.
        TextBlock titleBlock = BannerTitle("", size);
        titleBlock.Text = null;
        // Split on '*' makes every odd index a span that was between a pair of asterisks, so "a
        // *b* c" gives ["a ", "b", " c"] and only "b" is accented. An unpaired asterisk accents
        // everything after it.
        string[] parts = localized.Split('*');

        for (int index = 0; index < parts.Length; index++)
        {
            // Empty parts come from asterisks at the very start or end, or from two in a row. They
            // are skipped so no empty run is added, and skipping one leaves the odd and even
            // indexes of the others unchanged.
            if (parts[index].Length == 0)
            {
                continue;
            }

            Run run = new(parts[index]);

            if (index % 2 == 1)
            {
                run.FontStyle = Style.Italic;
                run.Foreground = Frame.Accent;
            }

            titleBlock.Inlines.Add(run);
        }

        return titleBlock;
    }

    /// <summary>
    /// A banner title with a highlighted phrase in italic serif and the page accent. The phrase is given separately
    /// from the before and after text because the page lays the three out literally, like
    /// <c>Add your web page to <i>everything you read</i>.</c>
    /// </summary>
    public static TextBlock BannerTitleWith(string before, string emphasis, string after = "", double size = 31)
    {
        // Asterisks are stripped from all three pieces so a stray one in translated text cannot
        // shift which part is accented. The emphasis always ends up at index 1, which is odd, so
        // it alone is italic even when the before text is empty.
        return BannerTitleAccented($"{before.Replace("*", "")}*{emphasis.Replace("*", "")}*{after.Replace("*", "")}", size);
    }

    /// <summary>
    /// A banner's warm paragraph under its title.
    /// </summary>
    public static TextBlock BannerBody(string text, double maxWidth = double.PositiveInfinity)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 13.5,
            Foreground = Frame.Text3,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = maxWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    /// <summary>
    /// One of a banner's instruction chips – an ink pill or a white bordered one.
    /// Truncates with an ellipsis rather than wrapping so a long captured title cannot grow the row beyond the card.
    /// </summary>
    public static Border BannerChip(string text, bool solid, Action? action = null, bool enabled = true)
    {
        PressableBorder chip = new()
        {
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(12, 7),
            Background = solid ? Frame.Ink : Alpha(0xFFFFFFu, 0.7),
            BorderBrush = solid ? Frame.Ink : Alpha(0x1F2F24u, 0.1),
            BorderThickness = new Thickness(1),
            IsEnabled = enabled,
            Opacity = enabled ? 1 : 0.5,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 13,
                FontWeight = FontWeight.Medium,
                Foreground = solid ? Brushes.White : Frame.Ink,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 220,
            },
        };

        // The tooltip repeats the chip's text, so a title cut off by the ellipsis can still be
        // read in full.
        return action != null ? chip.Pressable(action, tooltip: text) : chip;
    }

    #endregion

    #region Lists, cards and controls
    /// <summary>
    /// A bordered list card of hairline rows with a separator between every pair of them.
    /// </summary>
    public static Border List(IEnumerable<Control> rows, double hairlineInset = 0)
    {
        StackPanel rowStrip = new();

        foreach (Control row in rows)
        {
            // A separator goes in before every row except the first, so n rows give n−1 hairlines
            // and an empty sequence gives an empty card.
            if (rowStrip.Children.Count > 0)
            {
                rowStrip.Children.Add(Hairline(hairlineInset));
            }

            rowStrip.Children.Add(row);
        }

        return Card(rowStrip);
    }

    /// <summary>
    /// A white rounded card with a hairline border.
    /// </summary>
    public static PressableBorder Card(Control child, IBrush? fill = null, Thickness? padding = null)
    {
        return new PressableBorder
        {
            Background = fill ?? Brushes.White,
            CornerRadius = new CornerRadius(12),
            BorderBrush = fill == null || fill == Brushes.White ? Frame.RowLine : null,
            BorderThickness = new Thickness(fill != null && fill != Brushes.White ? 0 : 1),
            Padding = padding ?? new Thickness(0),
            Child = child,
        };
    }

    /// <summary>
    /// A 1px horizontal rule.
    /// </summary>
    public static Control Hairline(double inset = 0, IBrush? brush = null)
    {
        return new Border
        {
            Height = 1,
            Background = brush ?? ListLine,
            Margin = new Thickness(inset, 0, 0, 0),
        };
    }

    /// <summary>
    /// A row background that fills instantly on hover and clears on exit, clickable the whole way along.
    /// </summary>
    public static Panel HoverRow(Control content, Action? onClick = null, Action<bool>? onHover = null, string? label = null, double inset = 4, double radius = 8, string? help = null)
    {
        // The rounded fill sits behind the content and does not take part in hit testing, so the row itself keeps
        // the pointer.
        Border fill = new()
        {
            CornerRadius = new CornerRadius(radius),
            Margin = new Thickness(inset),
            Background = Brushes.Transparent,
            IsHitTestVisible = false,
        };
        Panel stage = new()
        {
            Background = Brushes.Transparent,
            Children = { fill, content },
        };

        // Hovering shows the fill right away with no animation. The optional hover callback gets
        // true on entry and false on exit, so a caller can show or hide its own trailing controls
        // in step.
        stage.PointerEntered += (_, _) =>
        {
            fill.Background = RowHoverFill;
            onHover?.Invoke(true);
        };

        stage.PointerExited += (_, _) =>
        {
            fill.Background = Brushes.Transparent;
            onHover?.Invoke(false);
        };

        if (onClick != null)
        {
            stage.Cursor = new Cursor(StandardCursorType.Hand);

            // Claim the left press itself rather than counting on whatever handles it below, so the matching
            // release reaches the row.
            stage.PointerPressed += (_, e) =>
            {
                // Only the left button is claimed. Right and middle presses pass through to
                // whatever handles them below.
                if (e.GetCurrentPoint(stage).Properties.IsLeftButtonPressed)
                {
                    e.Handled = true;
                }
            };

            stage.PointerReleased += (_, e) =>
            {
                // Only a release of the left button activates, as only its press was claimed.
                if (e.InitialPressMouseButton != MouseButton.Left)
                {
                    return;
                }

                // Only a press that ended over the row counts – a press that starts inside and is let go outside
                // opens nothing.
                Point release = e.GetPosition(stage);

                // The release position is in the row's own coordinates, so it lies outside the row
                // when it is negative on either axis or larger than the row's size on that axis.
                if (release.X < 0 || release.Y < 0 || release.X > stage.Bounds.Width || release.Y > stage.Bounds.Height)
                {
                    return;
                }

                // The release is marked handled before the callback runs, so a parent row or card
                // does not also treat it as a click.
                e.Handled = true;
                onClick();
            };

            // The automation name is set only on clickable rows, because a row without a click
            // action does nothing a screen reader could offer to do.
            if (label != null)
            {
                AutomationProperties.SetName(stage, label);
            }
        }

        // The help line explains what the row opens; it shows on hover and is read as help text.
        if (help != null)
        {
            ToolTip.SetTip(stage, help);
            AutomationProperties.SetHelpText(stage, help);
        }

        return stage;
    }

    /// <summary>
    /// A small uppercase caption over a block, with an optional control at its trailing edge.
    /// </summary>
    public static Control ListCaption(string text, Control? trailing = null, double top = 4, double bottom = 10)
    {
        // Minimum height, content centred vertically — so a plain caption and a caption with an add button sit at
        // the same height.
        Grid header = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, top, 0, bottom),
            MinHeight = 18,
        };

        header.Children.Add(new TextBlock
        {
            Text = text.ToUpper(L.Culture),
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 0.7,
            Foreground = Frame.Muted,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        if (trailing != null)
        {
            trailing.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(trailing.Column(1));
        }

        return header;
    }

    /// <summary>
    /// Underlined tabs with an optional count each and a trailing control at the right – the line runs the full width
    /// under the row. Used by Manage word lists (Your word lists | Shared).
    /// </summary>
    public static Control UnderlineTabs<T>(
        IReadOnlyList<T> tabs, T selected, Func<T, string> title, Action<T> onSelect, Control? trailing = null,
        Func<T, int?>? count = null)
    {
        StackPanel strip = new() { Orientation = Orientation.Horizontal, Spacing = 22 };

        foreach (T tab in tabs)
        {
            // Comparing with the default comparer means value types and records are matched by
            // their content, and reference types by identity unless they override Equals.
            bool isSelected = EqualityComparer<T>.Default.Equals(tab, selected);

            TextBlock label = new()
            {
                FontSize = 14,
                Foreground = isSelected ? Frame.Ink : Frame.Text3,
                Inlines = { new Run(title(tab)) { FontWeight = isSelected ? FontWeight.SemiBold : FontWeight.Normal } },
            };

            // A null count, or no count function at all, leaves the tab as just its title. A count
            // of zero is still shown.
            if (count?.Invoke(tab) is int number)
            {
                label.Inlines!.Add(new Run("  " + number.ToString(L.Culture))
                {
                    FontSize = 13,
                    Foreground = Frame.Faint,
                });
            }

            StackPanel cell = new()
            {
                Spacing = 8,
                Children =
                {
                    label,
                    new Border { Height = 2, Background = isSelected ? Frame.Ink : Brushes.Transparent },
                },
            };

            // The loop variable is copied into a local so that each tab's lambda keeps hold of its
            // own tab.
            T captured = tab;
            strip.Children.Add(new PressableBorder { Child = cell }.Pressable(() => onSelect(captured), tooltip: title(tab)));
        }

        Grid bar = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 20) };
        Border underline = new() { Height = 1, Background = TabLine, VerticalAlignment = VerticalAlignment.Bottom };
        // The underline spans both columns and sits at the bottom of the grid, so the line runs
        // under the trailing control as well, and the selected tab's 2px bar draws on top of it.
        underline[Grid.ColumnSpanProperty] = 2;
        bar.Children.Add(underline);
        // The tab strip scrolls sideways with its scrollbar hidden, so many or long tab titles
        // scroll instead of pushing out the trailing control.
        bar.Children.Add(new ScrollViewer
        {
            Content = strip,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        });

        if (trailing != null)
        {
            trailing.VerticalAlignment = VerticalAlignment.Top;
            trailing.Margin = new Thickness(12, 2, 0, 0);
            bar.Children.Add(trailing.Column(1));
        }

        return bar;
    }

    /// <summary>
    /// A square borderless toolbar button that reports its toggled state in its colour.
    /// </summary>
    public static Border ToolButton(string glyph, string help, bool on, Action action)
    {
        PressableBorder button = new()
        {
            Width = 24,
            Height = 20,
            CornerRadius = new CornerRadius(5),
            Child = Icons.Glyph(glyph, 12, on ? Frame.Ink : Frame.Faint, 24),
        };

        // The help text serves as both the hover tip and the accessible name passed to Pressable.
        ToolTip.SetTip(button, help);

        return button.Pressable(action, Brushes.Transparent, Frame.HoverFill, help);
    }
    #endregion

    #region Tiles and numbers
    /// <summary>
    /// A stat tile – a large figure, a label and an optional green delta under it.
    /// </summary>
    public static Border StatTile(string value, string label, string? delta = null, IBrush? deltaBrush = null, bool serif = true)
    {
        StackPanel panel = new() { Spacing = 4 };

        // A Viewbox rather than a fixed size, so a four-digit count ("1,000") shrinks to fit the cell instead of
        // running off it.
        panel.Children.Add(new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = value,
                FontFamily = serif ? Frame.Display : Style.Sans,
                FontSize = serif ? 30 : 26,
                FontWeight = serif ? FontWeight.Normal : FontWeight.SemiBold,
                Foreground = Frame.Ink,
            },
        });

        panel.Children.Add(Text(label, 12.5, Frame.Text3));

        if (delta != null)
        {
            panel.Children.Add(Text(delta, 12, deltaBrush ?? Frame.Accent, FontWeight.SemiBold).Spaced(0, 2, 0, 0));
        }

        return new Border
        {
            Background = StatFill,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 14),
            Child = panel,
        };
    }

    /// <summary>
    /// The same number formatting every stat uses.
    /// </summary>
    public static string Number(double value, int decimals = 0)
    {
        // With decimals set to zero the output has group separators and no fraction, e.g. 1234.6
        // gives "1,235". Any other value uses "#,0.#", which keeps at most one decimal and drops a
        // trailing zero: 3.25 gives "3.3" and 3.0 gives "3". Both follow L.Culture.
        return value.ToString(decimals == 0 ? "N0" : "#,0.#", L.Culture);
    }

    /// <summary>
    /// Equal-width columns side by side, with the gap split between each neighbouring pair.
    /// </summary>
    public static Grid Columns(double gap, params Control[] items)
    {
        Grid grid = new();

        for (int index = 0; index < items.Length; index++)
        {
            // Every column is a single star, so all columns get the same width whatever their
            // content.
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            items[index][Grid.ColumnProperty] = index;
            // Each inner edge takes half of the gap, so two neighbours sit exactly gap apart while
            // the outer edges stay flush. With gap 16 and three items the margins are (0,8), (8,8)
            // and (8,0). Setting this replaces any margin the item already had.
            items[index].Margin = new Thickness(index == 0 ? 0 : gap / 2, 0, index == items.Length - 1 ? 0 : gap / 2, 0);
            grid.Children.Add(items[index]);
        }

        return grid;
    }

    /// <summary>
    /// One card of the Insights deep-dive grid – a title, a muted question as its subtitle, and a piece of content.
    /// </summary>
    public static Border InsightCard(string title, string? subtitle, Control content)
    {
        StackPanel panel = new();

        panel.Children.Add(Text(title, 15, Frame.Ink, FontWeight.SemiBold));

        if (subtitle != null)
        {
            panel.Children.Add(Text(subtitle, 12.5, Frame.Muted).Spaced(0, 2, 0, 0));
        }

        content.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(content);

        return Card(panel, null, new Thickness(18, 16));
    }

    #endregion

    #region Coach tips and writing
    /// <summary>
    /// A tip kind's own colours – its tint and its text brush.
    /// </summary>
    public static (IBrush Tint, IBrush Text) KindColours(Core.CoachKind kind)
    {
        return kind switch
        {
            Core.CoachKind.Vocabulary => (WarmTint, Frame.Bark),
            Core.CoachKind.Phrasing => (Solid(0xE6F1F8u), Solid(0x2A7FAEu)),
            Core.CoachKind.Grammar => (Frame.AccentTint, Frame.AccentText),
            Core.CoachKind.Gap => (Solid(0xE3EBF2u), Solid(0x3D6584u)),
            _ => (Solid(0xF8E8E1u), Frame.Danger),
        };
    }

    /// <summary>
    /// One of a Find section's structured tips – the kind tag and, when `showFix` is set, the before → after beside it.
    ///
    /// Without `tinted` the tip is painted in the warm honey palette; with it (and always for a Gap tip) the kind keeps
    /// its own colour.
    /// </summary>
    public static Border TipChip(
        Core.CoachKind kind, string before, string after, Core.BriefForm? form = null,
        bool tinted = false, bool showFix = true, string? context = null)
    {
        (IBrush tint, IBrush wordBrush) = tinted || kind == Core.CoachKind.Gap
            ? KindColours(kind)
            : (WarmTint, Frame.Bark);

        TextBlock tag = new()
        {
            MaxLines = 1,  // never wrap to two lines
            Text = showFix ? $"{Core.CoachKindInfo.Label(kind)} · " : Core.CoachKindInfo.Label(kind),
            FontSize = 12,
            Foreground = wordBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };

        Control line = tag;

        if (showFix)
        {
            // The tag column is sized to its content and the fix gets the rest, so the fix wraps
            // and the tag never does.
            Grid fixRow = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

            fixRow.Children.Add(tag);

            double fixSize = 12;
            Control fix = BriefText.ForTip(
                kind, before, after, form, context, new BriefText.Look(fixSize, wordBrush, wordBrush, Solid(0xB78A68u), FontWeight.Normal, 8, 5, 160, Wraps: true));

            fix.Column(1);
            fixRow.Children.Add(fix);
            line = fixRow;
        }

        return new Border
        {
            Background = tint,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 2),
            HorizontalAlignment = HorizontalAlignment.Left,  // hugs its content rather than spanning the column
            Child = line,
        };
    }

    /// <summary>
    /// A before → after line – the struck-through original, an arrow, and the fix.
    /// </summary>
    public static TextBlock BeforeAfter(string before, string after, double size = 13, bool boldFix = true, bool wrap = true)
    {
        return new TextBlock
        {
            FontSize = size,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Inlines =
            {
                new Run(before) { TextDecorations = Avalonia.Media.TextDecorations.Strikethrough, Foreground = Struck },
                new Run("  →  ") { Foreground = Frame.Muted },
                new Run(after) { Foreground = boldFix ? Frame.Accent : Frame.Ink, FontWeight = boldFix ? FontWeight.SemiBold : FontWeight.Normal },
            },
        };
    }

    /// <summary>
    /// A green pill beside a word.
    /// </summary>
    public static Border GreenTag(string text, bool warm = false)
    {
        return new Border
        {
            Background = warm ? Solid(0xFFE7D1u) : Frame.AccentTint,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                FontWeight = FontWeight.SemiBold,
                Foreground = warm ? Frame.Bark : Frame.AccentText,
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
        };
    }

    /// <summary>
    /// A bordered, fully rounded pill around a piece of content.
    /// </summary>
    public static Border Capsule(Control content, bool warm = false)
    {
        return new Border
        {
            Background = warm ? WarmTint : Alpha(0xFFFFFFu, 0.8),
            BorderBrush = warm ? Solid(0xF5D8BCu) : TabLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(11, 4),
            Child = content,
        };
    }

    /// <summary>
    /// A checkmark dot – a tinted tick when a step is done, a plain ring while it waits.
    /// </summary>
    public static Control CheckDot(bool done)
    {
        Border dot = new()
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(7),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };

        if (done)
        {
            dot.Background = Frame.AccentTint;
            dot.Child = Icons.Glyph("\uE73E", 7.5, Frame.Accent, 14);
        }
        else
        {
            dot.BorderBrush = Struck;
            dot.BorderThickness = new Thickness(1.5);
        }

        return dot;
    }

    /// <summary>
    /// A glyph line – the small glyph on the left, top-aligned, and its text wrapping beside it.
    /// </summary>
    public static Grid GlyphRow(Control glyph, Control prose, double gap = 8)
    {
        glyph.VerticalAlignment = VerticalAlignment.Top;
        // Only the glyph's top margin is kept. Its left and bottom margins are cleared, and its
        // right margin becomes the gap.
        glyph.Margin = new Thickness(0, glyph.Margin.Top, gap, 0);

        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        row.Children.Add(glyph);
        row.Children.Add(prose.Column(1));
        return row;
    }

    /// <summary>
    /// An in-card placeholder, such as no words for this step.
    /// </summary>
    public static Control Empty(string text)
    {
        return Text(text, 13.5, Frame.Muted).Spaced(0, 24, 0, 24);
    }
    #endregion

    #region Widgets fed to the sections

    /// <summary>
    /// The coach's caption for two states – not signed in, then still working.
    /// </summary>
    public static string LoadingOrSignedOut => Core.SessionStore.Shared.State.IsSignedIn
        ? L.T("common.loading") : L.T("coach.signedOut");

    /// <summary>
    /// The English-only note – a small glyph beside the scope line.
    /// </summary>
    public static Control EnglishOnlyNote()
    {
        return GlyphRow(
            Icons.Glyph("\uE774", 10, Frame.Muted, 12).Spaced(0, 2, 0, 0),
            Text(L.T("report.englishOnly"), 12, Frame.Muted),
            6);
    }

    /// <summary>
    /// A prose line with the shortcut chips set inline where the localized sentence's placeholder stands.
    /// </summary>
    public static Control ChipSentence(string key, IReadOnlyList<Shortcut> shortcuts, bool emphasized, double size = 13.5, IBrush? brush = null)
    {
        // The placeholder is filled with a control character that a translation will not contain,
        // so splitting on it separates the text before the chips from the text after them. When
        // the sentence has no placeholder, halves has one element and the trailing text is empty.
        string[] halves = L.T(key, new object[] { "\u0001" }).Split("\u0001");
        string leading = halves[0];
        string trailing = halves.Length > 1 ? halves[1] : "";

        // The chips stay whole inside the line, with a little space on the sides that have text.
        Control strip = Widgets.ShortcutChips(shortcuts, emphasized);
        // There is only a 2px side gap where text sits beside the chips, so a sentence that opens
        // or closes with the chips has no stray indent.
        strip.Margin = new Thickness(leading.Length > 0 ? 2 : 0, 2, trailing.Length > 0 ? 2 : 0, 2);
        // The chips are pushed 4px down so they sit on the text line's baseline. The Padding on
        // the prose below leaves room for that nudge, so the chips are not cut off at the bottom.
        strip.RenderTransform = new TranslateTransform(0, 4);

        // Bottom padding leaves room for the chips, which are nudged down below the line.
        TextBlock prose = new() { FontSize = size, Foreground = brush ?? Frame.Text3, TextWrapping = TextWrapping.Wrap, ClipToBounds = false, Padding = new Thickness(0, 0, 0, 4) };

        if (leading.Length > 0)
        {
            prose.Inlines.Add(new Run(leading));
        }

        // TextBottom lines up the bottom of the chip strip with the bottom of the text, so the
        // chips stay in the line even when they are taller than the text around them.
        prose.Inlines.Add(new InlineUIContainer(strip) { BaselineAlignment = BaselineAlignment.TextBottom });

        if (trailing.Length > 0)
        {
            prose.Inlines.Add(new Run(trailing));
        }

        return prose;
    }

    /// <summary>
    /// A visit's time of day in the signed-in user's chosen language and calendar.
    /// </summary>
    public static string Time(DateTimeOffset at)
    {
        // The local conversion turns the instant into the machine's time zone, and the "t"
        // short-time pattern then follows L.Culture.
        return at.LocalDateTime.ToString("t", L.Culture);
    }
    #endregion

    public static readonly IBrush StatFill = Solid(0xF1EFEAu);
    public static readonly IBrush PanelFill = Solid(0xFAF9F6u);
    public static readonly IBrush ChartFill = Solid(0xCFE3D4u);
    public static readonly IBrush SlipLine = Solid(0xB45309u);
    public static readonly IBrush ListLine = Solid(0xEFEDE8u);
    public static readonly IBrush TabLine = Solid(0xE4E2DCu);
    public static readonly IBrush RowHoverFill = Solid(0xF7F6F2u);
    public static readonly IBrush Grey5F = Solid(0x5F665Fu);
    public static readonly IBrush Struck = Solid(0x9AA09Au);
    public static readonly IBrush WarmTint = Solid(0xFFF1E4u);
    public static readonly IBrush Gold = Solid(0xE0B43Au);

    public enum Wash
    {
        Golden, Coast, Redwood, Fogbank,
    }

    /// <summary>
    /// The blobs a banner's wash is drawn from – a colour, an opacity, a centre and a fade-out diameter, the last two
    /// as fractions of its width and height.
    /// </summary>
    readonly record struct Blob(uint Colour, double Opacity, double X, double Y, double W, double H);

    /// <summary>
    /// Any wash without its own case falls through to the Fogbank set. X and Y are fractions of the
    /// layer's size, and values of 0 or 1 put a blob's centre on an edge so that only half of it
    /// shows.
    /// </summary>
    static Blob[] Blobs(Wash wash)
    {
        return wash switch
        {
            Wash.Golden => [new(0x9EC4E2u, 0.36, 0.50, 0.00, 1.00, 0.70), new(0xF0CE7Cu, 0.34, 0.82, 0.32, 0.70, 0.60), new(0xA8C38Eu, 0.34, 0.50, 1.00, 1.20, 0.70)],
            Wash.Coast => [new(0x9EC4E2u, 0.46, 0.80, 0.10, 0.90, 0.80), new(0xA8C38Eu, 0.36, 0.15, 0.70, 0.60, 0.70), new(0xF0CE7Cu, 0.26, 0.60, 1.00, 0.50, 0.60)],
            Wash.Redwood => [new(0xF0CE7Cu, 0.38, 0.20, 0.00, 0.80, 0.70), new(0xFF9A3Du, 0.18, 0.85, 0.60, 0.60, 0.70), new(0xA8C38Eu, 0.32, 0.40, 1.00, 1.00, 0.70)],
            _ => [new(0xA8C38Eu, 0.40, 0.30, 0.00, 0.90, 0.70), new(0x9EC4E2u, 0.34, 0.85, 0.50, 0.70, 0.60), new(0xF0CE7Cu, 0.28, 0.30, 1.00, 0.80, 0.60)],
        };
    }
}
