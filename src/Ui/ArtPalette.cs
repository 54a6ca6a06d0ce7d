using Avalonia.Media;

namespace NorneVik.Ui;

/// <summary>
/// Tints for the onboarding art. Each theme-following brush pairs a light-theme value with a
/// dark-theme one.
/// </summary>
internal static class ArtPalette
{
    // Theme-following neutrals: dark ink in light mode, near-white in dark mode.
    public static readonly IBrush Outline10 = Palette.DynamicAlpha(0x000000, 0.10, 0xFFFFFF, 0.10);
    /// <summary>
    /// Both halves share one alpha, so only the base colour changes with the theme and the outline
    /// weight stays the same.
    /// </summary>
    public static readonly IBrush Outline18 = Palette.DynamicAlpha(0x000000, 0.18, 0xFFFFFF, 0.18);
    /// <summary>
    /// The Ink tints keep one green-grey base in light mode; the number in the name is the alpha as
    /// a percentage.
    /// </summary>
    public static readonly IBrush Ink18 = Palette.DynamicAlpha(0x1F2F24, 0.18, 0xEDEDED, 0.18);
    public static readonly IBrush Ink35 = Palette.DynamicAlpha(0x1F2F24, 0.35, 0xEDEDED, 0.35);
    public static readonly IBrush Ink45 = Palette.DynamicAlpha(0x1F2F24, 0.45, 0xEDEDED, 0.45);
    public static readonly IBrush Ink55 = Palette.DynamicAlpha(0x1F2F24, 0.55, 0xEDEDED, 0.55);
    public static readonly IBrush Ink60 = Palette.DynamicAlpha(0x1F2F24, 0.60, 0xEDEDED, 0.60);

    /// <summary>
    /// Oak is the brand green, lightened for dark mode so that low-alpha washes still show on a
    /// dark ground.
    /// </summary>
    public static readonly IBrush Oak12 = Palette.DynamicAlpha(0x2F7042, 0.12, 0x7FB98F, 0.12);
    public static readonly IBrush Oak16 = Palette.DynamicAlpha(0x2F7042, 0.16, 0x7FB98F, 0.16);
    public static readonly IBrush Oak18 = Palette.DynamicAlpha(0x2F7042, 0.18, 0x7FB98F, 0.18);
    public static readonly IBrush Oak55 = Palette.DynamicAlpha(0x2F7042, 0.55, 0x7FB98F, 0.55);

    // Faces of drawn physical objects: white in light mode, a dark neutral in dark mode.
    public static readonly IBrush KeyFace = Palette.Dynamic(0xFFFFFF, 0x2C3134);
    /// <summary>
    /// The cap face is a shade lighter than the key face in dark mode so a cap stands apart from
    /// the key beneath it.
    /// </summary>
    public static readonly IBrush CapFace = Palette.Dynamic(0xFFFFFF, 0x33383B);
    public static readonly IBrush Board = Palette.Dynamic(0xE4E1D7, 0x222628);
    /// <summary>The ground of the drawn tray corner.</summary>
    public static readonly IBrush TrayGround = Palette.Dynamic(0xEDEAE0, 0x25292B);

    /// <summary>A fixed redwood that does not follow the theme.</summary>
    public static readonly IBrush Redwood = new SolidColorBrush(Palette.Redwood);

    /// <summary>The drawn corner's highlight. The desktop corner belongs to Windows, so it keeps the
    /// operating system's own blue.</summary>
    public static readonly IBrush WindowsAccent = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4));
}
