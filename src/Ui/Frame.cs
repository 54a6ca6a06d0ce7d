/*
 * Holds the shell's fixed measurements, font sizes and brushes as static members. The solid and
 * translucent brushes are built once when the class initializes and are shared by every reader.
 * Gradient and Bloom instead build a new brush on each read or call, so callers get separate
 * instances.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NorneVik.Ui;

/// <summary>
/// Static, not data-bound UI constants: shell geometry and type sizes,
/// backdrop gradient + bloom, and the shared text, line, accent and fill brushes.
/// </summary>
public static class Frame
{
    // Shell geometry.
    public const double TitlebarHeight = 44;
    public const double Gutter = 14;
    public const double SidebarWidth = 212;
    public const double SidebarCollapsedWidth = 52;
    public const double PanelRadius = 12;
    public const double CaptionButtonsWidth = 138;

    /// <summary>
    /// Font sizes, alongside the geometry values above.
    /// </summary>
    public const double BrandSize = 21;
    public const double ModalTitleSize = 27;
    public const double SheetTitleSize = 28;
    public const double CapsSize = 10.5;
    public const double NavSize = 14;
    public const double NavSmallSize = 12.5;
    public const double RowTitleSize = 14;
    public const double RowDetailSize = 13;

    /// <summary>
    /// Because this is an expression-bodied property, each read allocates a new brush. The axis
    /// runs from 29% across the top to 71% across the bottom, so the blend is slightly diagonal,
    /// with its middle stop at 48%.
    /// </summary>
    public static IBrush Gradient => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0.29, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0.71, 1, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Palette.FromHex(0xD3DFCF), 0.0),
            new GradientStop(Palette.FromHex(0xEDE8D8), 0.48),
            new GradientStop(Palette.FromHex(0xDCCFBC), 1.0),
        },
    };

    /// <summary>
    /// The center and focus both sit at the relative point (x, y). RadiusY is 1.4 times RadiusX, so
    /// radius 0.5 spans 0.5 of the width and 0.7 of the height. Opacity scales the center alpha:
    /// 0.5 gives (byte)127.5, which is 127. The brush fades to fully transparent white at the edge.
    /// </summary>
    public static IBrush Bloom(double x, double y, double opacity, double radius) => new RadialGradientBrush
    {
        Center = new RelativePoint(x, y, RelativeUnit.Relative),
        GradientOrigin = new RelativePoint(x, y, RelativeUnit.Relative),
        RadiusX = new RelativeScalar(radius, RelativeUnit.Relative),
        RadiusY = new RelativeScalar(radius * 1.4, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.FromArgb((byte)(255 * opacity), 255, 255, 255), 0.0),
            new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0),
        },
    };

    public static FontFamily Display => Style.Serif;

    /// <summary>
    /// These are created once through Solid during static initialization, so every reader shares
    /// the same immutable brush.
    /// </summary>
    public static readonly IBrush Ink = Solid(0x1F2F24);
    public static readonly IBrush InkDeep = Solid(0x0C1610);
    public static readonly IBrush Text2 = Solid(0x3B433C);
    public static readonly IBrush Text3 = Solid(0x4A524B);
    public static readonly IBrush Muted = Solid(0x6B716B);
    public static readonly IBrush Faint = Solid(0x8A908A);
    public static readonly IBrush Line = Solid(0xE2E0DA);
    public static readonly IBrush RowLine = Solid(0xE7E5DF);
    public static readonly IBrush GroupFill = Solid(0xF4F2EE);
    public static readonly IBrush Soft = Solid(0xECEAE4);
    public static readonly IBrush Accent = Solid(0x2F7042);
    public static readonly IBrush AccentTint = Solid(0xDCEBDF);
    public static readonly IBrush AccentText = Solid(0x245934);
    public static readonly IBrush FixedDot = Solid(0xCFE3D4);
    public static readonly IBrush Danger = Solid(0xB0491C);
    public static readonly IBrush Poppy = Solid(0xFF9A3D);
    public static readonly IBrush Bark = Solid(0x9A4A0E);
    public static readonly IBrush Avatar = Solid(0xC9B38A);
    public static readonly IBrush SwitchOff = Solid(0xCFCCC4);
    public static readonly IBrush InputLine = Solid(0xE4E2DC);
    public static readonly IBrush CloseFill = Solid(0xF1EFEA);
    public static readonly IBrush White = Brushes.White;
    /// <summary>
    /// The three tints below share one RGB base and differ only in alpha. Alpha 31 is about 12%
    /// opacity, 15 is about 6% and 20 is about 8%.
    /// </summary>
    public static readonly IBrush SelectedFill =
        new ImmutableSolidColorBrush(Color.FromArgb(31, 31, 47, 36));
    public static readonly IBrush HoverFill =
        new ImmutableSolidColorBrush(Color.FromArgb(15, 31, 47, 36));
    public static readonly IBrush Hairline =
        new ImmutableSolidColorBrush(Color.FromArgb(20, 31, 47, 36));
    /// <summary>
    /// Glass alpha 148 is about 58% white, and Glass2 alpha 184 is about 72%.
    /// </summary>
    public static readonly IBrush Glass =
        new ImmutableSolidColorBrush(Color.FromArgb(148, 255, 255, 255));
    public static readonly IBrush Glass2 =
        new ImmutableSolidColorBrush(Color.FromArgb(184, 255, 255, 255));
    public static readonly IBrush Scrim =
        new ImmutableSolidColorBrush(Color.FromArgb(82, 30, 32, 28));

    /// <summary>
    /// Wraps the color that Palette.FromHex returns for the hex value in an immutable solid brush.
    /// </summary>
    private static IBrush Solid(uint hex) => new ImmutableSolidColorBrush(Palette.FromHex(hex));
}
