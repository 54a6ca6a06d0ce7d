using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using NorneVik.Core;
using NorneVik.Platform;

namespace NorneVik.Ui;

/// The colour rule for this app, in one place. Every role in the UI is one of these
/// tokens by name.

public static class Palette {
    /// <summary>
    /// Named palette colours are plain constants that never change with the theme; theme-aware
    /// roles go through Dynamic or DynamicAlpha below.
    /// </summary>
    public static readonly Color Evergreen = FromHex(0x1F2F24);

    public static readonly Color EvergreenDeep = FromHex(0x0C1610);

    public static readonly Color Oak = FromHex(0x2F7042);

    public static readonly Color OakDeep = FromHex(0x245934);

    public static readonly Color OakLight = FromHex(0x7FB98F);

    public static readonly Color Redwood = FromHex(0xB0491C);

    public static readonly Color Poppy = FromHex(0xFF9A3D);

    public static readonly Color Sky = FromHex(0x6CC0EA);

    public static readonly Color Grass = FromHex(0xF2C94C);

    public static readonly Color Ochre = FromHex(0xB45309);

    public static readonly Color Fog = FromHex(0xFAF9F2);

    public static readonly Color Fog2 = FromHex(0xF0ECDC);

    /// <summary>
    /// Takes 0xRRGGBB and drops any higher byte, so alpha is always opaque. For example, 0x2F7042
    /// gives R=0x2F, G=0x70, B=0x42.
    /// </summary>
    public static Color FromHex(uint hex) => Color.FromRgb((byte)((hex >> 16) & 0xFF), (byte)((hex >> 8) & 0xFF), (byte)(hex & 0xFF));

    // Avalonia has no dynamic colour, so a brush created once can't follow the
    // system. Every role registers itself and ActualThemeVariantChanged walks
    // the registry.
    private static List<
       ( SolidColorBrush Brush,
         Color Light,
         Color Dark,
         double LightAlpha,
         double DarkAlpha )
    > _roles;

    // Registry of every brush whose colour changes with the appearance. Lazy
    // because the brush fields register while the static fields are still
    // being initialised.
    private static
    List<
    (
    SolidColorBrush Brush,
    Color Light,
    Color Dark,
    double LightAlpha,
    double DarkAlpha
    )
    >
    Roles => _roles ??= [];

    private static bool _watching;

    /// <summary>
    /// Registers a fully opaque brush whose colour follows the current theme. Each call adds a
    /// registry entry that is never removed, so call it only for long-lived roles.
    /// </summary>
    public static SolidColorBrush Dynamic(uint light, uint dark) =>
        Register(FromHex(light), FromHex(dark), 1, 1);

    /// <summary>
    /// Alpha becomes the brush Opacity rather than the colour's own alpha channel. For example,
    /// Hairline draws 0x1F2F24 at 8% in light and white at 10% in dark.
    /// </summary>
    public static IBrush DynamicAlpha(
       uint light,
        double lightAlpha,
        uint dark,
        double darkAlpha
    ) => Register(FromHex(light), FromHex(dark), lightAlpha, darkAlpha);

    private static SolidColorBrush Register(
       Color light,
        Color dark,
        double lightAlpha,
        double darkAlpha
    )
    {
        // The brush starts with the light values, and Apply then corrects them at once if the
        // current theme is already dark.
        var brush = new SolidColorBrush(light, lightAlpha);
        Roles.Add((brush, light, dark, lightAlpha, darkAlpha));
        // This runs on every registration, so each static brush field gets a pass over the whole
        // registry while the class is being initialised.
        Apply();
        return brush;
    }

    /// Swaps every registered brush when the theme flips.
    public static void FollowTheme(Avalonia.Application app)
    {
        // Guards against subscribing twice, which would run Apply twice on each theme change.
        if (_watching)
            return;
        _watching = true;
        app.ActualThemeVariantChanged += (_, _) =>
        {
            Apply();
        };

        // Catches brushes made before the app's theme was known, because Application.Current may
        // have been null when they registered.
        Apply();
    }

    private static void Apply()
    {
        // When there is no current Application, this counts as light, so brushes keep their light
        // values until FollowTheme runs.
        var dark =
            Avalonia.Application.Current?.ActualThemeVariant
            == Avalonia.Styling.ThemeVariant.Dark;

        foreach (var (brush, light, darkColor, lightAlpha, darkAlpha) in Roles)
        {
            brush.Color = dark ? darkColor : light;
            brush.Opacity = dark ? darkAlpha : lightAlpha;
        }
    }

    /// <summary>
    /// These fields must stay after the registry members they use. Because _roles is filled lazily,
    /// the order of static initialisation only affects the order of the registry.
    /// </summary>
    public static readonly SolidColorBrush Primary = Dynamic(0x2F7042, 0x7FB98F);
    public static readonly IBrush Page = Dynamic(0xFAF9F2, 0x1A1A1A);
    public static readonly IBrush Surface = Dynamic(0xFFFFFF, 0x262626);

    public static readonly SolidColorBrush Ink = Dynamic(0x1F2F24, 0xEDEDED);
    public static readonly IBrush Secondary = Dynamic(0x6B7A70, 0x9BA39D);
    public static readonly IBrush Hairline = DynamicAlpha(0x1F2F24, 0.08, 0xFFFFFF, 0.10);
    public static readonly IBrush Tertiary = DynamicAlpha(0x1F2F24, 0.40, 0xFFFFFF, 0.40);
    public static readonly SolidColorBrush Danger = Dynamic(0xC0392B, 0xE57368);

    public static readonly IBrush Vocabulary = Dynamic(0xB45309, 0xFF9A3D);
    public static readonly IBrush Phrasing = Dynamic(0x2A7FAE, 0x6CC0EA);
    public static readonly IBrush Meaning = Dynamic(0xB0491C, 0xE0865A);
    public static readonly IBrush Grammar = Dynamic(0x2F7042, 0x7FB98F);
    public static readonly IBrush InEnglish = Dynamic(0x3D6584, 0x8FB4D3);
    public static readonly IBrush InEnglishFill = Dynamic(0x3D6584, 0x4F7AA0);

    /// Near-black floating surface. Translucent, not an opaque constant.
    public static readonly IBrush PillGround = new SolidColorBrush(
        Color.FromArgb(0xF2, 0x1C, 0x1C, 0x1E),
        1
    );
}

public static class Style {

    /// max-width 760 + padding: 32 * 2: the page never goes past reading width.

    public const double ContentMaxWidth = 760;

    /// <summary>
    /// PagePadding on both sides plus the 760 max width gives an outer width of 824.
    /// </summary>
    public const double PagePadding = 32;

    public const double Gutter = 24;

    public const double Corner = 8;

    public const double Tight = 6;

    public const double Snug = 12;

    public const double Loose = 20;

    public const double PageTitleSize = 26;

    public const double StatNumberSize = 30;

    public const double BrandSize = 15;

    public const double TitleSize = 15;

    /// Modal and sheet titles.
    public const double HeadingSize = 13;

    public const double BodySize = 13;

    public const double CaptionSize = 12;

    /// <summary>
    /// Both families are built fresh on every read, so a change to L.Language is picked up the next
    /// time a font is applied.
    /// </summary>
    public static FontFamily Serif => new($"Georgia, Cambria, {CjkFallbacks}, serif");
    public static FontFamily Sans => new($"fonts:Inter#Inter, {CjkFallbacks}");

    /// Slanting "我" or "한" is not italic typography, so a CJK UI renders upright.
    public static FontStyle Italic =>
        L.Language is "zh-Hans" or "zh-Hant" or "ja" or "ko" ? FontStyle.Normal : FontStyle.Italic;

    /// The fallback chain both registers append, ordered by the UI language so
    /// zh-Hant resolves to TC glyphs rather than whichever list entry happened to
    /// be first.
    public static string CjkFallbacks => string.Join(", ", CjkFaces(L.Language));

    /// <summary>
    /// Returns every CJK face in one flat list, with the UI language's group first. For example,
    /// "ko" gives Malgun Gothic, then the YaHei, JhengHei and Yu Gothic/Meiryo groups.
    /// </summary>
    public static IReadOnlyList<string> CjkFaces(string language)
    {
        string[] sc =
        [
            "Microsoft YaHei UI",
            "Microsoft YaHei",
        ];
        string[] tc =
        [
            "Microsoft JhengHei UI",
            "Microsoft JhengHei",
        ];
        string[] jp =
        [
            "Yu Gothic UI",
            "Meiryo UI",
            "Meiryo",
        ];
        string[] kr = ["Malgun Gothic"];
        // Only exact tags are matched, so any other language, including plain "zh", falls through
        // to the Simplified-first order.
        var lists = language switch
        {
            "ja" => new[] { jp, sc, tc, kr },
            "ko" => new[] { kr, sc, tc, jp },
            "zh-Hant" => new[] { tc, sc, jp, kr },
            _ => new[] { sc, tc, jp, kr },
        };
        return lists.SelectMany(faces => faces).ToArray();
    }
}
