/*
 * Builds a fixed-size drawn desktop scene and returns it inside a rounded, bordered, shadowed
 * frame. Make layers children in one clipped Panel over fixed gradient colours: an optional
 * centred window comes first, then the caller's bottom control, so the bottom control draws above
 * the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;

namespace NorneVik.Ui;

/// <summary>
/// A drawn desktop backdrop: a soft gradient, optionally a window holding a text field, and the
/// given bottom control on top, in a rounded, shadowed frame.
/// </summary>
internal static class DrawnDesktop
{
    public static Control Make(double width, double height, Control bottom, string? fieldText, bool showsWindow)
    {
        // Clipping keeps any child larger than width and height inside the scene, and the gradient
        // runs from top-left to bottom-right.
        var layer = new Panel
        {
            Width = width,
            Height = height,
            ClipToBounds = true,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new GradientStop(Color.FromRgb(0xDC, 0xE6, 0xDE), 0),
                    new GradientStop(Color.FromRgb(0xEF, 0xE7, 0xD8), 1),
                },
            },
        };

        if (showsWindow)
        {
            // With no field text, a lone accent-coloured bar stands in as a caret in an empty
            // field.
            var body = fieldText is null
                ? OB.Text("|", 13.5, OB.Accent)
                : OB.Text(fieldText, 13.5, OB.Ink);
            var window = new DrawnWindow("", new Border { MinHeight = 70, Padding = new Thickness(12), Child = body },
                                         OB.Hex(0xF4F3EF), OB.Muted, true, false)
            {
                Width = 380,
                Margin = new Thickness(0, 22, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
            };
            layer.Children.Add(window);
        }

        // Added last, so it draws above the window if they overlap.
        layer.Children.Add(bottom);

        // The frame clips too, so the layer's square corners are cut to the 14 radius.
        return new Border
        {
            CornerRadius = new CornerRadius(14),
            ClipToBounds = true,
            BorderBrush = OB.Hairline,
            BorderThickness = new Thickness(1),
            BoxShadow = OB.Shadow(8, 36, 0.08),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = layer,
        };
    }
}
