/*
 * Builds two drawn onboarding mock-ups as Avalonia control trees: a messaging window and a
 * video-call window. Each one puts a field control from the caller into a composer row and passes
 * the finished layout to DrawnWindow. The video call's remote pane shows a teacher portrait made
 * of shapes placed at fixed positions on a 400 x 236 canvas, wrapped in a Viewbox so it scales.
 * Shared private helpers place children on canvases, lay out rows of books that sit on a common
 * baseline, turn a 0xRRGGBB integer into a Color, build top-to-bottom gradients and center a
 * child. Every call creates new controls, but the field is added as a grid child, so one field
 * control can't sit in both scenes at once.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;

namespace NorneVik.Ui;

/// <summary>
/// Drawn onboarding scenes: a messaging window and a video call with a
/// teacher portrait.  The portrait is drawn on a 400 x 236 canvas and
/// scaled to fill its pane.
/// </summary>
public static class OnboardingScenes
{
    /// <summary>A messaging window: contact header, one received message,
    /// composer with the input field at the bottom.</summary>
    public static Control Messages(string contact, string message, Control field)
    {
        // Avatar diameter; a corner radius of s / 2 = 19 turns the 38 x 38 border into a circle.
        // The initial comes from Substring(0, 1), so contact must be at least one character long
        // or the call throws.
        const double s = 38;
        var avatar = new Border
        {
            Width = s, Height = s, CornerRadius = new CornerRadius(s / 2),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Vertical(0xA8AEB8, 0x868C96),
            Child = new TextBlock { Text = contact.Substring(0, 1), FontSize = 17, FontWeight = FontWeight.SemiBold, Foreground = OB.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        // The contact name is centered under the avatar; the text alignment centers wrapped lines
        // and the control alignment centers the block in the StackPanel.
        var name = OB.Text(contact, 11.5, OB.Ink, FontWeight.Normal, align: TextAlignment.Center);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        // A one-unit bottom border draws the hairline that separates the header from the thread.
        var header = new Border
        {
            Padding = new Thickness(0, 8), Background = OB.Hex(0xF6F6F6, 1), BorderBrush = OB.Hairline, BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new StackPanel { Spacing = 4, Children = { avatar, name } }
        };

        // The timestamp is a fixed string, not the current time.
        var stamp = OB.Text("9:41", 10.5, OB.Faint, FontWeight.Medium, align: TextAlignment.Center);
        stamp.HorizontalAlignment = HorizontalAlignment.Center;
        // The bubble is left-aligned like a received message, and MaxWidth 300 makes a long
        // message wrap instead of stretching across the window.
        var bubble = new Border
        {
            Padding = new Thickness(12, 8), CornerRadius = new CornerRadius(17), Background = OB.Hex(0xE9E9EB, 1),
            MaxWidth = 300, HorizontalAlignment = HorizontalAlignment.Left,
            Child = OB.Text(message, 13.5, Avalonia.Media.Brushes.Black, FontWeight.Normal, wrap: true)
        };
        // The thread is the DockPanel's last child, so it takes whatever height is left between
        // the header and the composer.
        var thread = new StackPanel
        {
            Spacing = 6, Margin = new Thickness(14),
            Children = { stamp, bubble }
        };

        // Corner radius of plusSize / 2 makes the 22-unit button round.
        const double plusSize = 22;
        // Bottom alignment keeps the button at the bottom edge if the field grows taller. The plus
        // has no Grid.SetColumn, so it stays in column 0.
        var plus = new Border
        {
            Width = plusSize, Height = plusSize, CornerRadius = new CornerRadius(plusSize / 2),
            Background = OB.Hex(0xB9BCC2, 1), VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 10),
            Child = Centered(OB.Glyph("\uE710", 10, OB.White))
        };
        // The send button is 2 units larger than the plus, so its bottom margin is one unit
        // smaller: 9 + 24 / 2 = 21 and 10 + 22 / 2 = 21, which puts both centers 21 units above
        // the composer's bottom margin.
        var send = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Background = OB.Hex(0x1E88F5, 1),
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 9),
            Child = Centered(OB.Glyph("\uE74A", 11, OB.White))
        };
        // Auto columns fit the two buttons, and the star column gives the field all the remaining
        // width.
        var composer = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8, Margin = new Thickness(12, 10, 12, 12) };
        composer.Children.Add(plus);
        Grid.SetColumn(field, 1);
        composer.Children.Add(field);
        Grid.SetColumn(send, 2);
        composer.Children.Add(send);

        // Order matters: the header and composer are docked and added first, so the thread, added
        // last, fills the space between them.
        var dock = new DockPanel { MinHeight = 220, Background = OB.White };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(composer, Dock.Bottom);
        dock.Children.Add(header);
        dock.Children.Add(composer);
        dock.Children.Add(thread);
        // The empty first argument gives this window no title text.
        return new DrawnWindow("", dock, OB.Hex(0xF6F6F6, 1), OB.Muted, true, false);
    }

    /// <summary>
    /// A video-call window: the teacher asks the question, the self view
    /// sits in the corner, the input field lies below the control bar.
    /// </summary>
    public static Control VideoCall(string question, Control field)
    {
        // Round call-control button: a 30-unit square with corner radius 15 and a centered white
        // glyph.
        static Control CallButton(string glyph, IBrush fill)
        {
            const double d = 30;
            return new Border { Width = d, Height = d, CornerRadius = new CornerRadius(d / 2), Background = fill, Child = Centered(OB.Glyph(glyph, 12, OB.White)) };
        }

        // The localized caller name is used twice: in the label over the question and as the
        // window title.
        string caller = L.T("onboarding.meet.caller");
        var label = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 5,
            Children =
            {
                OB.Glyph("\uE720", 10.5, OB.Hex(0xFFFFFF, 0.75)),
                OB.Text(caller, 11, OB.Hex(0xFFFFFF, 0.75), FontWeight.SemiBold)
            }
        };
        // The right margin of 110 keeps the question clear of the self tile, which takes 84 + 12 =
        // 96 units from the right edge, leaving a 14-unit gap.
        var question_ = new Border
        {
            Margin = new Thickness(12, 0, 110, 12), Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(10), Background = OB.Hex(0x000000, 0.55),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
            Child = new StackPanel
            {
                Spacing = 3,
                Children = { label, OB.Text(question, 16, OB.White, FontWeight.Medium, wrap: true) }
            }
        };

        // Self view in the bottom-right corner.
        var self = SelfTile();
        // Alignment and margins pin the tile 12 units from the right and bottom edges of the
        // remote pane.
        self.HorizontalAlignment = HorizontalAlignment.Right;
        self.VerticalAlignment = VerticalAlignment.Bottom;
        self.Margin = new Thickness(0, 0, 12, 12);

        // The remote pane is 236 units high; the control bar brings the call to 280.
        const double vh = 236;
        // A Panel stacks its children in the order they are added, so the portrait goes in first
        // and the question and self view are drawn over it. ClipToBounds cuts off any part of the
        // scaled portrait that spills past the 236-unit pane.
        var screen = new Panel { Height = vh, ClipToBounds = true };
        screen.Children.Add(TeacherPortrait());
        screen.Children.Add(question_);
        screen.Children.Add(self);

        // 280 - 236 leaves a 44-unit control bar.
        const double barH = 280 - vh;
        var bar = new Border
        {
            Height = barH, Background = OB.Hex(0x1F2023, 1),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 14,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    CallButton("\uE720", OB.Hex(0xFFFFFF, 0.16)),
                    CallButton("\uE714", OB.Hex(0xFFFFFF, 0.16)),
                    CallButton("\uE778", OB.Hex(0xEB4D3D, 1))
                }
            }
        };

        // The label is top-aligned with a 12-unit top margin, so it stays next to the first line
        // if the field grows taller.
        var you = OB.Text(L.T("onboarding.meet.you"), 12, OB.Muted, FontWeight.SemiBold);
        you.VerticalAlignment = VerticalAlignment.Top;
        you.Margin = new Thickness(0, 12, 0, 0);
        var composer = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10, Margin = new Thickness(12) };
        composer.Children.Add(you);
        Grid.SetColumn(field, 1);
        composer.Children.Add(field);

        // A vertical StackPanel piles the remote pane, the control bar and the white composer
        // strip from top to bottom.
        var doc = new StackPanel
        {
            Children =
            {
                screen,
                bar,
                new Border { Background = OB.White, Child = composer }
            }
        };

        // The caller name goes in as the window title.
        return new DrawnWindow(caller, doc, OB.Hex(0x2A2B2E, 1), OB.Hex(0xFFFFFF, 0.85), true, true);
    }

    /// <summary>
    /// Builds the 84 x 60 self-view tile: a body ellipse and a head ellipse, both centered at x =
    /// 42 (15.96 + 52.08 / 2 and 29.4 + 25.2 / 2). The body runs from y 46.2 to 76.2, past the
    /// 60-unit height, and the Border's ClipToBounds trims it to look like shoulders.
    /// </summary>
    private static Control SelfTile()
    {
        const double wn = 84, hn = 60;
        var tile = new Canvas { Width = wn, Height = hn, Background = Vertical(0x5A5F66, 0x3A3E44) };
        Add(tile, new Ellipse { Width = 52.08, Height = 30, Fill = OB.Hex(0x8C9199, 1) }, 15.96, 46.2);
        Add(tile, new Ellipse { Width = 25.2, Height = 25.2, Fill = OB.Hex(0x9EA3AB, 1) }, 29.4, 16.2);
        Add(tile, OB.Glyph("\uE720", 8, OB.White), 4, 46);

        return new Border
        {
            Width = wn, Height = hn, CornerRadius = new CornerRadius(7), ClipToBounds = true,
            BorderBrush = OB.Hex(0xFFFFFF, 0.6), BorderThickness = new Thickness(1),
            BoxShadow = OB.Shadow(2, 8, 0.3),
            Child = tile
        };
    }

    // ---- the teacher -----------------------------------------------------
    // A window and a bookshelf behind her, a potted plant on the right.

    private static readonly IBrush Skin = OB.Hex(0xC98E66, 1);
    /// <summary>
    /// Shared static brushes reused by every portrait that is built, so changing one recolors the
    /// face, ears, nose or hair everywhere it appears.
    /// </summary>
    private static readonly IBrush SkinShade = OB.Hex(0xB37A55, 1);
    private static readonly IBrush Hair = OB.Hex(0x2E2320, 1);
    private static readonly IBrush Cardigan = OB.Hex(0x3F6E6A, 1);

    /// <summary>
    /// Canvas children are painted in the order they are added, so each later shape covers the
    /// earlier ones: background, then window, shelves and plant, then hair behind the head,
    /// shoulders, neck, ears, face and facial features. Reordering these calls changes what is
    /// hidden.
    /// </summary>
    public static Control TeacherPortrait()
    {
        // 400 x 236 matches the 236-unit remote pane height used by VideoCall.
        var c = new Canvas { Width = 400, Height = 236, ClipToBounds = true };

        // This full-canvas backdrop is added first so every other shape is drawn over it.
        Add(c, new Rectangle { Width = 400, Height = 236, Fill = Vertical(0xE8DCCB, 0xD4C2A9) }, 0, 0);

        // Window with its cross bars, upper right.
        Add(c, new Rectangle { Width = 92, Height = 120, RadiusX = 4, RadiusY = 4, Fill = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative), GradientStops = { new GradientStop(Rgb(0xF7F1E6), 0), new GradientStop(Rgb(0xEADFCC), 1) } } }, 292, 22);
        // The vertical bar at x 336 and the horizontal bar at y 80 roughly split the 92 x 120 pane
        // at x 292, y 22 into quarters.
        Add(c, new Rectangle { Width = 3, Height = 120, Fill = OB.Hex(0xD9CBB5, 1) }, 336, 22);
        Add(c, new Rectangle { Width = 92, Height = 3, Fill = OB.Hex(0xD9CBB5, 1) }, 292, 80);
        // Bookshelf boards, left.
        Add(c, new Rectangle { Width = 110, Height = 5, Fill = OB.Hex(0x9C7A5B, 1) }, 14, 98);
        // The upper board at y 46 and the lower board at y 98 are the baselines the two Books
        // calls below line up with.
        Add(c, new Rectangle { Width = 110, Height = 5, Fill = OB.Hex(0x9C7A5B, 1) }, 14, 46);

        // Books on the lower board.
        Books(c, [0xB5523B, 0x3F6E6A, 0xD8A84E, 0x5B6C8F, 0x8A5A7A, 0xC9C1B0, 0x7A8F5A], [44, 38, 46, 40, 42, 36, 45], 9, x: 22, top: 52);
        // Books on the upper board.
        Books(c, [0x5B6C8F, 0xD8A84E, 0xB5523B, 0x3F6E6A, 0xC9C1B0], [36, 40, 33, 41, 38], 10, x: 30, top: 5);

        // Potted plant: fanned leaves over a terracotta pot.
        for (int i = 0; i < 5; i++)
        {
            // Rotating by (i - 2) * 22 gives -44, -22, 0, 22 and 44 degrees around each leaf's
            // bottom center, so all five fan out from a single base at x 352, y 176.
            Add(c, new Ellipse { Width = 16, Height = 38, Fill = OB.Hex(i % 2 == 0 ? 0x5F8A55u : 0x739E66u, 1), RenderTransformOrigin = new RelativePoint(0.5, 1, RelativeUnit.Relative), RenderTransform = new RotateTransform((i - 2) * 22) }, 344, 138);
        }
        // The pot is drawn after the leaves and centered on x 352 as well (337 + 15), so it covers
        // their base from y 172 down.
        Add(c, new Rectangle { Width = 30, Height = 26, RadiusX = 3, RadiusY = 3, Fill = OB.Hex(0xB86E4B, 1) }, 337, 172);

        // ---- figure (cardigan over a light blouse) ----
        Add(c, new Ellipse { Width = 118, Height = 132, Fill = Hair }, 141, 26);   // hair, back
        // This rounded block extends the hair below the back ellipse so it falls to the shoulders.
        Add(c, new Rectangle { Width = 112, Height = 96, RadiusX = 30, RadiusY = 30, Fill = Hair }, 144, 76);
        // The shoulders reach y 306, past the 236 canvas, and the canvas clip turns them into a
        // cut-off torso.
        Add(c, new Rectangle { Width = 236, Height = 130, RadiusX = 60, RadiusY = 60, Fill = Vertical(0x3F6E6A, 0x335B57) }, 82, 176);   // shoulders
        // The blouse V runs from the collar at y 178 down to a point on the bottom edge at (200,
        // 236).
        Path($"M176,178 L224,178 L200,236 Z", OB.Hex(0xF3EEE6, 1));                                    // blouse
        // The neck is drawn after the blouse and overlaps its top edge down to y 184.
        Add(c, new Rectangle { Width = 36, Height = 34, RadiusX = 10, RadiusY = 10, Fill = Vertical(0xB37A55, 0xC98E66) }, 182, 150);   // neck
        // A skin-colored curve dips 18 units below the collar line to round off the neckline.
        Path($"M182,178 Q200,196 218,178 Z", Skin);
        // The ears go in before the face, so the face ellipse (x 158 to 242) covers their inner
        // halves.
        Add(c, new Ellipse { Width = 14, Height = 22, Fill = SkinShade }, 152, 92);   // ear
        Add(c, new Ellipse { Width = 14, Height = 22, Fill = SkinShade }, 234, 92);   // ear

        // The earrings are added after the ears so they sit on top of the earlobes.
        Add(c, new Ellipse { Width = 5, Height = 5, Fill = OB.Hex(0xE7C46A, 1) }, 156, 113);   // earrings
        Add(c, new Ellipse { Width = 5, Height = 5, Fill = OB.Hex(0xE7C46A, 1) }, 239, 113);

        // face
        Add(c, new Ellipse { Width = 84, Height = 108, Fill = new RadialGradientBrush { Center = new RelativePoint(0.42, 0.4, RelativeUnit.Relative), GradientOrigin = new RelativePoint(0.42, 0.4, RelativeUnit.Relative), RadiusX = new RelativeScalar(0.75, RelativeUnit.Relative), RadiusY = new RelativeScalar(0.6, RelativeUnit.Relative), GradientStops = { new GradientStop(Rgb(0xD49C74), 0), new GradientStop(Rgb(0xC98E66), 0.55), new GradientStop(Rgb(0xB37A55), 1) } } }, 158, 50);

        // hair fringe and brows
        Path($"M157,92 Q160,48 200,44 Q246,50 244,90 Q226,62 196,64 Q168,66 157,92 Z", Hair);
        // Brows tilt -8 and +8 degrees around their own centers, mirroring each other.
        Add(c, new Rectangle { Width = 17, Height = 3.5, RadiusX = 1.75, RadiusY = 1.75, Fill = Hair, RenderTransform = new RotateTransform(-8) }, 172, 84);
        Add(c, new Rectangle { Width = 17, Height = 3.5, RadiusX = 1.75, RadiusY = 1.75, Fill = Hair, RenderTransform = new RotateTransform(8) }, 211, 84);

        // eyes: white, iris and a small catch-light.
        foreach (double cx in new[] { 179.5, 218.5 })
        {
            // The white, iris and catch-light are all placed relative to cx: the white (11 wide)
            // and iris (6.5 wide) are centered on it, and the 1.8-wide highlight sits slightly
            // right of center.
            Add(c, new Ellipse { Width = 11, Height = 7, Fill = OB.Hex(0xFFFFFF, 0.9) }, cx - 5.5, 94);
            Add(c, new Ellipse { Width = 6.5, Height = 6.5, Fill = OB.Hex(0x3B2A22, 1) }, cx - 3.25, 94.3);
            Add(c, new Ellipse { Width = 1.8, Height = 1.8, Fill = OB.White }, cx - 0.5, 95);
        }

        // glasses
        var frame = OB.Hex(0x2B2B2B, 1);
        // The lenses are centered on the eyes (166.5 + 13 = 179.5, 205.5 + 13 = 218.5) and have
        // only a stroke, so the eyes show through.
        Add(c, new Rectangle { Width = 26, Height = 19, RadiusX = 7, RadiusY = 7, Stroke = frame, StrokeThickness = 1.8 }, 166.5, 88);
        Add(c, new Rectangle { Width = 26, Height = 19, RadiusX = 7, RadiusY = 7, Stroke = frame, StrokeThickness = 1.8 }, 205.5, 88);
        // The bridge runs from the inner edge of the left lens at 192.5 to the inner edge of the
        // right lens at 205.5, curving up between them.
        Path($"M192.5,95 Q199,91 205.5,95", null, frame, 1.6);

        // nose
        Path($"M199,104 Q194,114 196,119 Q200,122 204,119", null, SkinShade, 1.8);

        // cheeks
        Add(c, new Ellipse { Width = 16, Height = 16, Fill = OB.Hex(0xE08A7A, 0.28) }, 166, 114);
        // Translucent cheek circles, mirrored across the face.
        Add(c, new Ellipse { Width = 16, Height = 16, Fill = OB.Hex(0xE08A7A, 0.28) }, 218, 114);

        // an open smile with teeth
        Path($"M187,129 Q200,133 213,129 Q200,145 187,129 Z", OB.Hex(0x7A2E2A, 1));
        // The teeth are added after the mouth shape so the white strip lies over its upper part.
        Path($"M190,130 Q200,134 210,130 L209,132 Q200,135 191,132 Z", OB.Hex(0xFFFFFF, 0.92));

        // Raised hand and its cardigan sleeve, on the right.
        Add(c, new Rectangle { Width = 30, Height = 40, RadiusX = 14, RadiusY = 14, Fill = Vertical(0xC98E66, 0xB37A55), RenderTransform = new RotateTransform(-12) }, 268, 168);
        // The sleeve is drawn after the hand and overlaps its lower part. Both use the same -12
        // degree tilt, turned around each shape's own center.
        Add(c, new Rectangle { Width = 36, Height = 50, RadiusX = 16, RadiusY = 16, Fill = Cardigan, RenderTransform = new RotateTransform(-12) }, 262, 200);

        // UniformToFill scales the canvas until it covers the whole target and crops the overflow,
        // so the aspect ratio is kept.
        return new Viewbox { Stretch = Avalonia.Media.Stretch.UniformToFill, Child = c };

        // Local helper that adds a parsed path to canvas c. Passing null as the fill gives an
        // outline-only stroke, as used for the glasses bridge and nose.
        void Path(string data, IBrush? fill, IBrush? stroke = null, double thickness = 0)
        {
            c.Children.Add(new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse(data),
                Fill = fill,
                Stroke = stroke,
                StrokeThickness = thickness,
                StrokeLineCap = Avalonia.Media.PenLineCap.Round
            });
        }
    }

    /// <summary>
    /// Places one book per color, spaced width + 2 apart and bottom-aligned to the tallest one. For
    /// the lower row, tallest = 46 and top = 52, so each book ends at y 98, right on the lower
    /// board. heights must have at least as many entries as colors, and an empty heights array
    /// makes Max throw.
    /// </summary>
    private static void Books(Canvas c, uint[] colors, int[] heights, double width, double x, double top)
    {
        int tallest = heights.Max();
        for (int i = 0; i < colors.Length; i++)
        {
            // top + tallest - heights[i] shifts shorter books down so all their bottoms share one
            // line.
            Add(c, new Rectangle { Width = width, Height = heights[i], Fill = OB.Hex(colors[i], 1) }, x + i * (width + 2), top + tallest - heights[i]);
        }
    }

    /// <summary>
    /// Sets the canvas position before adding, so the child is placed correctly from its first
    /// layout pass.
    /// </summary>
    private static void Add(Canvas canvas, Control child, double x, double y)
    {
        Canvas.SetLeft(child, x);
        Canvas.SetTop(child, y);
        canvas.Children.Add(child);
    }

    /// <summary>
    /// The shifts and byte casts keep 8 bits per channel, so 0x123456 gives red 0x12, green 0x34
    /// and blue 0x56 at full opacity.
    /// </summary>
    private static Color Rgb(uint rgb)
        => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// Relative points from (0, 0) to (0, 1) run the gradient straight down the filled shape,
    /// whatever its size.
    /// </summary>
    private static IBrush Vertical(uint top, uint bottom) => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops = { new GradientStop(Rgb(top), 0), new GradientStop(Rgb(bottom), 1) }
    };

    /// <summary>
    /// Changes the alignment of the control passed in and returns that same control, so it can be
    /// used inline as a Child.
    /// </summary>
    private static Control Centered(Control child)
    {
        child.HorizontalAlignment = HorizontalAlignment.Center;
        child.VerticalAlignment = VerticalAlignment.Center;
        return child;
    }
}
