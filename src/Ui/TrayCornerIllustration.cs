using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;

namespace NorneVik.Ui;

/// <summary>
/// A drawn lower-right screen corner: Windows' tray icons and clock, with our mark in the tray when
/// highlighted, or an empty slot of the same size otherwise.
/// </summary>
/// <remarks>
/// Drawn rather than photographed, because there is no fixed desktop to photograph — each person's
/// corner is their own.
/// </remarks>
public sealed class TrayCornerIllustration : Border
{
    public TrayCornerIllustration(bool highlighted = true)
    {
        // The fixed height matches the 24-wide mark slot plus its ring, so the strip never grows
        // when highlighted.
        Height = 28;
        CornerRadius = new CornerRadius(6);
        Background = ArtPalette.TrayGround;
        BorderBrush = ArtPalette.Outline10;
        BorderThickness = new Thickness(1);
        Padding = new Thickness(10, 0);
        HorizontalAlignment = HorizontalAlignment.Center;

        var strip = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        strip.VerticalAlignment = VerticalAlignment.Center;
        // The overflow chevron leads the cluster, as in Windows' own tray.
        strip.Children.Add(Icons.Glyph("\uE70E", 9, ArtPalette.Ink45, 16));
        // The vacancy has the same size and margin as the mark, so the strip has one width in both
        // states and the two can be swapped without a layout jump.
        strip.Children.Add(highlighted ? OurMark() : Vacancy());
        // Windows' own tray icons, the same in both cases, so the difference between the
        // two reads as ours.
        strip.Children.Add(Icons.Glyph("\uE701", 12, ArtPalette.Ink45, 22));
        strip.Children.Add(Icons.Glyph("\uE767", 12, ArtPalette.Ink45, 22));
        strip.Children.Add(Icons.Glyph("\uE83F", 13, ArtPalette.Ink45, 22));
        strip.Children.Add(Clock());
        Child = strip;

        // The name depends on the state because the drawing differs only in the mark; a screen
        // reader would otherwise hear both as the same.
        AutomationProperties.SetName(this, highlighted
            ? L.T("win.onboarding.art.tray.accessibility.highlighted")
            : L.T("win.onboarding.art.tray.accessibility.crowded"));
    }

    private static Control OurMark()
    {
        // A tinted wash and a hairline ring, so the mark's own colours show through.
        return new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
            Background = ArtPalette.Oak16,
            BorderBrush = Palette.Primary, BorderThickness = new Thickness(1.5),
            Margin = new Thickness(2, 0, 8, 0),
            Child = MarkGlyph(),
        };
    }

    private static Control Vacancy()
    {
        return new Border { Width = 24, Height = 24, Margin = new Thickness(2, 0, 8, 0) };
    }

    private static Control MarkGlyph()
    {
        // The mark image may be unavailable, in which case a font glyph in the primary colour
        // stands in with the same slot size.
        var image = Brand.Mark(15);
        if (image is not null)
        {
            image.VerticalAlignment = VerticalAlignment.Center;
            image.HorizontalAlignment = HorizontalAlignment.Center;
            return image;
        }

        return Icons.Glyph("\uE720", 12, Palette.Primary, 22);
    }

    private static Control Clock()
    {
        var stack = new StackPanel { Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // A fixed time and date, so the art is the same on every run and in every locale.
        stack.Children.Add(new TextBlock { Text = "9:41", FontSize = 9, Foreground = ArtPalette.Ink55, TextAlignment = Avalonia.Media.TextAlignment.Right });
        stack.Children.Add(new TextBlock { Text = "8/31", FontSize = 8, Foreground = ArtPalette.Ink55, TextAlignment = Avalonia.Media.TextAlignment.Right });
        return stack;
    }
}
