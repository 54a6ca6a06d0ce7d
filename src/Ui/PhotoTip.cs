using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;

namespace NorneVik.Ui;

/// <summary>
/// A tip line: a drawn phone beside the advice to take a photo of the saved code.
/// </summary>
public sealed class PhotoTip : Grid
{
    public PhotoTip()
    {
        // The glyph column sizes to its fixed 34 width; the text takes the rest and wraps there.
        ColumnDefinitions = new ColumnDefinitions("Auto,*");
        ColumnSpacing = 12;

        Children.Add(new PhoneCameraGlyph { Width = 34, Height = 40, VerticalAlignment = VerticalAlignment.Center });

        var text = OB.Text(L.T("account.saveCode.photo"), 13.5, OB.Text3);
        text.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(text, 1);
        Children.Add(text);
    }

    /// <summary>A simple drawn phone: a light rounded shell, a screen with three lines of text,
    /// and a small flash mark at its top right corner.</summary>
    private sealed class PhoneCameraGlyph : Control
    {
        public override void Render(DrawingContext context)
        {
            double w = Bounds.Width, h = Bounds.Height;
            var shell = new Pen(OB.Ink, 1.6);

            // The shell leaves 6 on the left and 8 on the right, where the flash sits; at 34 by 40
            // the body is 20 by 34.
            double sw = w - 14, sh = h - 6;
            var body = new Rect(6, 4, sw, sh);
            context.DrawRectangle(OB.Hex(0xF3E6C8), shell, body, 4, 4);

            // Inset 3 at the sides and 5 top and bottom, so the screen reads as a phone face with
            // bezels.
            var screen = body.Deflate(new Thickness(3, 5));
            context.DrawRectangle(OB.White, null, screen, 1.5, 1.5);
            var line = new Pen(OB.Muted, 1.2);
            for (int i = 0; i < 3; i++)
            {
                // Lines at 5, 10 and 15 below the screen top; a shorter glyph than 40 would push
                // them past the screen.
                double y = screen.Top + 5 + i * 5;
                context.DrawLine(line, new Point(screen.Left + 3, y), new Point(screen.Right - 3, y));
            }

            // The camera flash: four short strokes out from one point.
            var centre = new Point(w - 4, 5);
            var flash = new Pen(OB.Study, 1.4);
            foreach ((double dx, double dy) in new[] { (0.0, -4.0), (0.0, 4.0), (-4.0, 0.0), (4.0, 0.0) })
                context.DrawLine(flash, centre, new Point(centre.X + dx, centre.Y + dy));
        }
    }
}
