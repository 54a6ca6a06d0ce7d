using Avalonia.Media;
namespace NorneVik.Ui;

/// <summary>The ink the open card prints — <c>#1F2F24</c> in light mode and <c>#EDEDED</c> in dark mode,
/// each at the alpha of its role.</summary>
public static class CardInk
{
    /// <summary>
    /// Both modes use the same alpha per role, so only the base color changes with the theme.
    /// </summary>
    public static readonly IBrush Muted = Palette.DynamicAlpha(0x1F2F24, 0.72, 0xEDEDED, 0.72);
    public static readonly IBrush Said = Palette.DynamicAlpha(0x1F2F24, 0.58, 0xEDEDED, 0.58);
    public static readonly IBrush Strong = Palette.DynamicAlpha(0x1F2F24, 0.9, 0xEDEDED, 0.9);
    public static readonly IBrush Stem = Palette.DynamicAlpha(0x1F2F24, 0.45, 0xEDEDED, 0.45);
    /// <summary>
    /// The two placeholder alphas sit well below the text roles, so empty shapes stay fainter than
    /// any ink.
    /// </summary>
    public static readonly IBrush Placeholder = Palette.DynamicAlpha(0x1F2F24, 0.1, 0xEDEDED, 0.1);
    public static readonly IBrush PlaceholderBar = Palette.DynamicAlpha(0x1F2F24, 0.07, 0xEDEDED, 0.07);
}
