/*
 * Builds two static imitation app windows, Chat and Mail, each wrapping a caller-supplied field
 * control in fixed chrome and handing the result to DrawnWindow with a title and two brushes. Chat
 * uses a two-column grid: a fixed-width sidebar, then a DockPanel whose header docks to the top,
 * whose composer box docks to the bottom, and whose message fills the space left between them.
 * Mail stacks a toolbar, three ruled lines and the field vertically. Chan and Caption are the
 * shared TextBlock factories, and the Aubergine brush is the only state kept between calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace NorneVik.Ui;

// Imitation app windows for onboarding: Chat and Mail. The same chrome
// whatever the practice field holds; in Chat the question is drawn as
// ordinary body text.

public static class DrawnApps
{
    /// <summary>
    /// The sidebar background and Chat's DrawnWindow brush argument both use this one brush, so
    /// changing it recolours both.
    /// </summary>
    private static readonly IBrush Aubergine = OB.Hex(0x3B1E40);

    /// <summary>The chat-DM imitation.</summary>
    public static Control Chat(string question, Control field, bool narrow = false)
    {
        // dot: each contact gets their own colour.
        Control Person(string name, IBrush dot, bool selected) => new Border
        {
            Padding = new Thickness(6, 4),
            CornerRadius = new CornerRadius(5),
            Background = selected ? OB.Hex(0x1164A3) : Brushes.Transparent,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = dot, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = name, FontSize = 12.5, Foreground = selected ? OB.White : OB.Hex(0xFFFFFF, 0.85) },
                },
            },
        };

        // A narrow Chat shrinks the sidebar from 140 to 120, which leaves those 20 pixels to the
        // star column holding the conversation. Only Sam is passed selected = true, so the
        // highlighted entry matches the "Sam" header.
        var sidebar = new Border
        {
            Width = narrow ? 120 : 140,
            Padding = new Thickness(10),
            Background = Aubergine,
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = "Acme", FontSize = 14, FontWeight = FontWeight.Bold, Foreground = OB.White, Margin = new Thickness(0, 0, 0, 4) },
                    Chan("# general"),
                    Chan("# launch"),
                    new TextBlock
                    {
                        Text = L.T("onboarding.app.directMessages"), FontSize = 10.5, FontWeight = FontWeight.Medium,
                        Foreground = OB.Hex(0xFFFFFF, 0.6), Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap,
                    },
                    Person("Sam", OB.White, true),
                    Person("Priya", OB.Hex(0xD9C6DB), false),
                },
            },
        };

        // The message is just a line of text: name and time as two runs
        // (one bold, one muted), the question below.
        var message = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 10,
            Margin = new Thickness(14),
            Children =
            {
                new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(6), Background = OB.Hex(0x93B8DA), VerticalAlignment = VerticalAlignment.Top },
                new StackPanel
                {
                    Spacing = 2,
                    [Grid.ColumnProperty] = 1,
                    Children =
                    {
                        new TextBlock
                        {
                            // Inlines let the name and the time share one line at different sizes
                            // and colours; the two leading spaces in the time run are the only gap
                            // between them.
                            Inlines =
                            {
                                new Run("Sam") { FontSize = 12.5, FontWeight = FontWeight.Bold, Foreground = OB.Ink },
                                new Run("  9:41") { FontSize = 11, Foreground = OB.Faint },
                            },
                        },
                        OB.Text(question, 13, OB.Ink, wrap: true),
                    },
                },
            },
        };

        // The field's own chrome (chip-line border, radius 8) and the
        // B I S · ⛓ · ≡ toolbar row that sits above it are the
        // "chrome whatever the question says".
        var header = new Border
        {
            Height = 34,
            Padding = new Thickness(14, 0),
            BorderBrush = OB.Hairline,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new TextBlock { Text = "Sam", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = OB.Ink, VerticalAlignment = VerticalAlignment.Center },
        };
        // A DockPanel docks its children in order, and only the last one fills what remains. The
        // header therefore takes the top strip before the box and the message are placed.
        DockPanel.SetDock(header, Dock.Top);

        // The box, not the field, carries the border, the radius and the fill. The field sits in
        // an inner Border with no top margin, so it starts directly under the toolbar text.
        var box = new Border
        {
            Margin = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            Background = OB.Hex(0xF7F6F2),
            BorderBrush = OB.ChipLine,
            BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "B  I  S  ·  ⛓  ·  ≡", FontSize = 10.5, Foreground = OB.Muted, Margin = new Thickness(10, 5) },
                    new Border { Margin = new Thickness(4, 0, 4, 4), Child = field },
                },
            },
        };
        // Docked at the bottom, the composer keeps its natural height and grows upward as the
        // field grows, taking space from the message area above it.
        DockPanel.SetDock(box, Dock.Bottom);

        // The message must stay last in the DockPanel's children so that it fills the space
        // between the header and the box; the grid's MinHeight of 210 keeps the window from
        // collapsing when the field is short.
        return new DrawnWindow(L.T("onboarding.app.chat"), new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                MinHeight = 210,
                Children =
                {
                    sidebar,
                    new DockPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Children = { header, box, message },
                    },
                },
            }, Aubergine, OB.White, true, true);
    }

    /// <summary>The Mail imitation: a small toolbar, then the To / CC /
    /// Subject lines with their hairline over-rules, then the field.</summary>
    public static Control Mail(Control field, string? to = null, string? subject = null)
    {
        // Mail line: 30px, padding 0 14, a hairline rule on the line's top.
        Control Line(params Control[] parts)
        {
            // The Border has no vertical padding, so centring the row places the parts in the
            // middle of the 30-pixel line.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            // Parts are laid out left to right in argument order. The CC line passes only its
            // label, so it shows as an empty ruled row.
            foreach (var part in parts)
                row.Children.Add(part);
            // Each line rules only its top edge, so consecutive lines share one rule. The field's
            // own top rule closes the Subject line.
            return new Border
            {
                Height = 30,
                Padding = new Thickness(14, 0),
                BorderBrush = OB.Hairline,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = row,
            };
        }

        // The first toolbar glyph and the contact chip's text both use this accent, so they stay
        // in step.
        var accent = OB.Hex(0x2F6FE0);
        // The toolbar uses the same 30-pixel height and 14-pixel horizontal padding as Line, so
        // its content lines up with the labels below it.
        var toolbar = new Border
        {
            Height = 30,
            Padding = new Thickness(14, 0),
            Background = OB.Hex(0xF7F6F2),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 16,
                Children =
                {
                    OB.Glyph("\uE724", 12, accent),
                    Caption("Aa", OB.Muted),
                    OB.Glyph("\uE723", 12, OB.Muted),
                },
            },
        };

        // A null recipient or subject falls back to the defaults shown, but an empty string is not
        // null: it renders an empty chip or an empty subject.
        var body = new StackPanel
        {
            Children =
            {
                toolbar,
                Line(
                    Caption(L.T("onboarding.app.to"), OB.Faint),
                    // The contact chip: pale blue fill, accent ink.
                    new Border { Padding = new Thickness(6, 2), CornerRadius = new CornerRadius(4), Background = OB.Hex(0xE5EEFB), Child = Caption(to ?? "Priya Shah", accent) }),
                Line(Caption(L.T("onboarding.app.cc"), OB.Faint)),
                Line(Caption(L.T("onboarding.app.subject"), OB.Faint), Caption(subject ?? L.T("onboarding.app.launchPlan"), OB.Ink)),
                new Border { Padding = new Thickness(12), BorderBrush = OB.Hairline, BorderThickness = new Thickness(0, 1, 0, 0), Child = field },
            },
        };

        // Unlike Chat, this window sets no minimum height, so its height is the sum of the stacked
        // rows and the field.
        return new DrawnWindow(L.T("onboarding.app.newMessage"), body, OB.Hex(0xF0EFEB), OB.Muted, true, true);
    }

    // A sidebar channel entry, white at the given opacity.
    internal static Control Chan(string name, double opacity = 0.85) =>
        new TextBlock { Text = name, FontSize = 12.5, Foreground = OB.Hex(0xFFFFFF, opacity) };

    /// <summary>
    /// Centring the caption vertically keeps labels and chip text level inside the 30-pixel lines.
    /// </summary>
    internal static TextBlock Caption(string text, IBrush brush) =>
        new TextBlock { Text = text, FontSize = 12.5, Foreground = brush, VerticalAlignment = VerticalAlignment.Center };
}
