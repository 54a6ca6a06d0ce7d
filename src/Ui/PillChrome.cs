using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// The pill's brushes: surfaces, style-category dots and washes, ink levels
/// and accent colours, each with a light and a dark entry.
/// </summary>
internal static class PillBrushes
{
    /// <summary>
    /// The pill surface: glass when translucent, the theme surface otherwise.
    /// </summary>
    public static IBrush Ground => PillMaterial.GlassFill;

    /// <summary>
    /// The card surface: the card glass when translucent, the theme surface
    /// otherwise.
    /// </summary>
    public static IBrush CardGround => PillMaterial.CardFill;

    /// <summary>
    /// A style category's dot: green for Personal, purple for Work, blue for
    /// Email and gray for the rest.
    /// </summary>
    public static IBrush StyleDot(StyleCategory category) => category switch
    {
        StyleCategory.Personal => DotPersonal,
        StyleCategory.Work => DotWork,
        StyleCategory.Email => DotEmail,
        _ => DotOther,
    };

    /// <summary>
    /// A style category's wash over the pill ground: the dot's hue at 16%.
    /// </summary>
    public static IBrush StyleWash(StyleCategory category) => category switch
    {
        StyleCategory.Personal => WashPersonal,
        StyleCategory.Work => WashWork,
        StyleCategory.Email => WashEmail,
        _ => WashOther,
    };

    /// <summary>
    /// The menu and popover hairline: ink 12% in light, white 12% in dark.
    /// </summary>
    public static readonly IBrush Hairline = Palette.DynamicAlpha(0x1F2024, 0.12, 0xFFFFFF, 0.12);

    /// <summary>
    /// A level bar at ink 75%, a dot at 55% and a ring base at 15%.
    /// </summary>
    public static readonly IBrush Bar = Palette.DynamicAlpha(0x1F2024, 0.75, 0xFFFFFF, 0.75);
    /// <summary>
    /// The level dot and ring base keep the same alpha in both themes, as the bar does.
    /// </summary>
    public static readonly IBrush Dot = Palette.DynamicAlpha(0x1F2024, 0.55, 0xFFFFFF, 0.55);
    public static readonly IBrush RingBase = Palette.DynamicAlpha(0x1F2024, 0.15, 0xFFFFFF, 0.15);

    /// <summary>
    /// The resting level bar at ink 30% and an action control's fill at 13%.
    /// </summary>
    public static readonly IBrush RestingBar = Palette.DynamicAlpha(0x1F2024, 0.30, 0xFFFFFF, 0.30);
    public static readonly IBrush ActionFill = Palette.DynamicAlpha(0x1F2024, 0.13, 0xFFFFFF, 0.13);

    /// <summary>
    /// An action control's glyph: ink at 80%.
    /// </summary>
    public static readonly IBrush ActionGlyph = Palette.DynamicAlpha(0x1F2024, 0.80, 0xFFFFFF, 0.80);

    /// <summary>
    /// The popover field fill: ink 6% light, white 8% dark.
    /// </summary>
    public static readonly IBrush FieldFill = Palette.DynamicAlpha(0x1F2024, 0.06, 0xFFFFFF, 0.08);

    /// <summary>
    /// An opened submenu's row at ink 4% / 5%, weaker than the hover fill.
    /// </summary>
    public static readonly IBrush OpenedFill = Palette.DynamicAlpha(0x1F2024, 0.04, 0xFFFFFF, 0.05);
    /// <summary>
    /// The same alphas as FieldFill, so hovered rows match popover fields.
    /// </summary>
    public static readonly IBrush HoverFill = Palette.DynamicAlpha(0x1F2024, 0.06, 0xFFFFFF, 0.08);

    /// <summary>
    /// The settings coin's green.
    /// </summary>
    public static readonly IBrush Coin = new SolidColorBrush(Color.FromRgb(0x34, 0xC7, 0x59), 1);

    /// <summary>
    /// The alert amber.
    /// </summary>
    public static readonly IBrush Alert = new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00), 1);

    /// <summary>
    /// The neutral gray for every other category.
    /// </summary>
    private static readonly IBrush DotOther =
        Palette.Dynamic(0x8E8E93, 0x98989D);
    /// <summary>
    /// Each dot is a dynamic pair, with the lighter variant for dark mode.
    /// </summary>
    private static readonly IBrush DotPersonal =
        Palette.Dynamic(0x34C759, 0x30D158);
    private static readonly IBrush DotWork =
        Palette.Dynamic(0xAF52DE, 0xBF5AF2);
    private static readonly IBrush DotEmail =
        Palette.Dynamic(0x007AFF, 0x0A84FF);
    private static readonly IBrush WashPersonal =
        Palette.DynamicAlpha(0x34C759, 0.16, 0x30D158, 0.16);
    private static readonly IBrush WashWork =
        Palette.DynamicAlpha(0xAF52DE, 0.16, 0xBF5AF2, 0.16);
    private static readonly IBrush WashEmail =
        Palette.DynamicAlpha(0x007AFF, 0.16, 0x0A84FF, 0.16);
    private static readonly IBrush WashOther =
        Palette.DynamicAlpha(0x8E8E93, 0.16, 0x98989D, 0.16);
}

/// <summary>
/// The pill material: translucent glass fills when translucency is on, the
/// opaque theme surface otherwise, plus the hairline pens and the drop
/// shadows with the margins they need.
/// </summary>
public static class PillMaterial
{
    /// <summary>
    /// The glass fill's alpha over the backdrop.
    /// </summary>
    public const double Wash = 0.92;

    /// <summary>
    /// The hairline's alpha.
    /// </summary>
    public const double HairlineAlpha = 0.12;

    /// <summary>
    /// The hairline's width: 0.5 dp.
    /// </summary>
    public const double HairlineWidth = 0.5;

    /// <summary>
    /// Pill lift: black 15% over 12 blur, 2 dp down, outside only.
    /// </summary>
    public const double ShadowAlpha = 0.15;
    public const double ShadowBlur = 12;
    public const double ShadowY = 2;

    /// <summary>
    /// Extra air added on every side of a shadow's reach.
    /// </summary>
    public const double Air = 2;

    /// <summary>
    /// Whether surfaces draw with the translucent glass fills.
    /// </summary>
    public static bool IsTranslucent { get; set; }

    /// <summary>
    /// The Windows transparency-effects setting; true when the value is
    /// missing, false when it cannot be read.
    /// </summary>
    public static bool UserAllowsTransparency()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Only a stored integer 0 disables transparency; a missing key, missing value or
            // non-integer value counts as allowed.
            return key?.GetValue("EnableTransparency") is not int flag || flag != 0;
        }
        catch
        {
            // A registry read failure falls back to opaque surfaces.
            return false;
        }
    }

    /// <summary>
    /// No surface is forced opaque.
    /// </summary>
    public static bool ForcedOpaque => false;

    /// <summary>
    /// Only plain transparency is requested, never blur or mica.
    /// </summary>
    public static IReadOnlyList<WindowTransparencyLevel> Hint() =>
        [WindowTransparencyLevel.Transparent];

    /// <summary>
    /// True when the resolved level is transparent, blurred, acrylic or mica.
    /// </summary>
    public static bool IsTransparentSurface(WindowTransparencyLevel level) =>
        level == WindowTransparencyLevel.Transparent || level == WindowTransparencyLevel.Blur
            || level == WindowTransparencyLevel.AcrylicBlur || level == WindowTransparencyLevel.Mica;

    /// <summary>
    /// The resolved theme; light when no Application is running.
    /// </summary>
    private static bool Dark => Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;

    /// <summary>
    /// Read on every use, so toggling IsTranslucent takes effect on the next render.
    /// </summary>
    public static IBrush GlassFill => IsTranslucent ? SurfaceGlass : Palette.Surface;
    public static IBrush CardFill => IsTranslucent ? CardGlass : Palette.Surface;

    /// <summary>
    /// The pill glass: white light, dark gray dark, both at <see cref="Wash"/>.
    /// </summary>
    private static readonly IBrush SurfaceGlass =
        Palette.DynamicAlpha(0xFFFFFF, Wash, 0x262626, Wash);

    /// <summary>
    /// The card glass, fully opaque.
    /// </summary>
    private static readonly IBrush CardGlass =
        Palette.DynamicAlpha(0xFAF9F6, 1.0, 0x262626, 1.0);

    private static readonly IBrush HairlineLight =
        new SolidColorBrush(Color.FromArgb(30, 0x1F, 0x2F, 0x24), 1);
    private static readonly IBrush HairlineDark =
        new SolidColorBrush(Color.FromArgb(30, 255, 255, 255), 1);
    private static readonly IBrush BarEdgeLight =
        new SolidColorBrush(Color.FromArgb(82, 0, 0, 0), 1);
    private static readonly IBrush BarEdgeDark =
        new SolidColorBrush(Color.FromArgb(77, 255, 255, 255), 1);

    /// <summary>
    /// The hairline brush for the current theme.
    /// </summary>
    public static IBrush HairlineBrush => Dark ? HairlineDark : HairlineLight;

    /// <summary>
    /// A new pen is built on each access so it follows the current theme.
    /// </summary>
    public static IPen Hairline =>
        new Pen(HairlineBrush, HairlineWidth);

    /// <summary>
    /// The 1 dp card edge: black light, white dark.
    /// </summary>
    public static IPen BarEdge => new Pen(Dark ? BarEdgeDark : BarEdgeLight, 1);

    /// <summary>
    /// The pill lift: 15% black at 0/2/12, outside the rect.
    /// </summary>
    public static BoxShadows Glass => new(Drop(0, ShadowY, ShadowBlur, 0x26000000));

    /// <summary>
    /// The menu lift: a drop at 0/6/18 plus a 0.5 dp ring, per theme.
    /// </summary>
    public static BoxShadows Card => Dark
        ? new(Drop(0, 6, 18, 0x66000000), new[] { Ring(0x24FFFFFF) })
        : new(Drop(0, 6, 18, 0x29141E14), new[] { Ring(0x241F2024) });

    private static BoxShadow Drop(double x, double y, double blur, uint argb) =>
        new() { OffsetX = x, OffsetY = y, Blur = blur, Color = Color.FromUInt32(argb) };

    private static BoxShadow Inset(double x, double y, uint argb) =>
        new() { OffsetX = x, OffsetY = y, Color = Color.FromUInt32(argb), IsInset = true };

    private static BoxShadow Ring(uint argb) =>
        new() { Spread = 0.5, Color = Color.FromUInt32(argb) };

    /// <summary>
    /// The margin a surface must give beyond its rect so no shadow clips.
    /// Outer shadows swell by blur plus spread; inset shadows are ignored.
    /// </summary>
    public static Thickness Reach(BoxShadows shadows)
    {
        double left = 0, top = 0, right = 0, bottom = 0;
        foreach (var shadow in shadows)
        {
            if (shadow.IsInset) continue;
            var swell = shadow.Blur + shadow.Spread;
            // The offset is subtracted on the near side; for Glass (y 2, blur 12) top = 10 and
            // bottom = 14, then 2 dp of air gives 12 and 16.
            left = Math.Max(left, swell - shadow.OffsetX);
            right = Math.Max(right, swell + shadow.OffsetX);
            top = Math.Max(top, swell - shadow.OffsetY);
            bottom = Math.Max(bottom, swell + shadow.OffsetY);
        }
        // Air is added on every side even with no shadows, giving a 2 dp margin.
        return new Thickness(left + Air, top + Air, right + Air, bottom + Air);
    }

    public static Thickness GlassReach => Reach(Glass);
    public static Thickness CardReach => Reach(Card);
}
