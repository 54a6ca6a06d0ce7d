namespace NorneVik.Ui;

/// <summary>
/// The pill's geometry constants, in dp.
/// </summary>
public static class PillMetrics
{
    /// <summary>
    /// Each level bar and the gap after it, in dp.
    /// </summary>
    public const double BarWidth = 2.5;

    /// <summary>
    /// Bar and gap add up to the 5 dp BarSlot; change them together.
    /// </summary>
    public const double BarSpacing = 2.5;

    /// <summary>
    /// A level bar's resting height, in dp.
    /// </summary>
    public const double BarMinHeight = 4;

    /// <summary>
    /// A level bar's full-voice height, in dp.
    /// </summary>
    public const double BarMaxHeight = 22;

    public const double ItemSpacing = 8;
    public const double ActionSize = 21;
    public const double HorizontalPadding = 16;
    /// <summary>
    /// Equal to MicButtonSize, so the mic button fills the pill's height.
    /// </summary>
    public const double Height = 34;
    public const double TipWidth = 472;
    public const double BriefMaxWidth = 560;

    /// <summary>
    /// A status ring's diameter on the tip.
    /// </summary>
    public const double TipRingSize = 12;

    /// <summary>
    /// A status ring's diameter on the card.
    /// </summary>
    public const double CardRingSize = 16;

    /// <summary>
    /// The card's corner radius.
    /// </summary>
    public const double CardCorner = 20;

    /// <summary>
    /// The card's content padding.
    /// </summary>
    public const double CardPadding = 18;

    /// <summary>
    /// The chat card's width.
    /// </summary>
    public const double ChatWidth = 300;

    /// <summary>
    /// The gap between the chat card and the pill.
    /// </summary>
    public const double ChatGap = 15;

    /// <summary>
    /// A dot indicator's diameter.
    /// </summary>
    public const double DotSize = 5;

    /// <summary>
    /// The gap between the stage's closest control and the pill mic.
    /// </summary>
    public const double MicButtonGap = 8;

    /// <summary>
    /// The bar lane's slot per bar: <c>BarWidth + BarSpacing</c>.
    /// </summary>
    public const double BarSlot = 5;

    /// <summary>
    /// A dot's slot in the dot lane.
    /// </summary>
    public const double DotSlot = 11;

    /// <summary>
    /// The pill's width while it shows level bars.
    /// </summary>
    public const double BarsWidth = 70;

    /// <summary>
    /// The pill's resting width.
    /// </summary>
    public const double Width = 160;

    /// <summary>
    /// The card's content column inside the padding, and the chat card's width.
    /// </summary>
    public const double TipColumnWidth = TipWidth - 2 * CardPadding;
    /// <summary>
    /// This is independent of ChatWidth; the two differ.
    /// </summary>
    public const double ChatCardWidth = 787;

    /// <summary>
    /// The pill mic button's size.
    /// </summary>
    public const double MicButtonSize = 34;

    /// <summary>
    /// The pill's margin above the screen bottom.
    /// </summary>
    public const double BottomMargin = 8;

    /// <summary>
    /// The breathing room beneath the pill inside the window, for its shadow.
    /// </summary>
    public const double ShadowRoom = 12;

    /// <summary>
    /// The stage's distance above the screen bottom.
    /// </summary>
    public const double StageBottom = 20;

    /// <summary>
    /// The dictionary panel's width and height.
    /// </summary>
    public const double PanelWidth = 800;
    public const double PanelHeight = 620;

    /// <summary>
    /// A level bar's ease time, in seconds.
    /// </summary>
    public const double LevelEaseSeconds = 0.14;

    /// <summary>
    /// A level eased from <paramref name="from"/> to <paramref name="to"/>
    /// with a quadratic ease-out over <see cref="LevelEaseSeconds"/>.
    /// </summary>
    public static float EasedLevel(float from, float to, double elapsed)
    {
        // Clamping keeps the ease at its end once the time is up, and holds `from` for a negative
        // elapsed.
        var t = Math.Clamp(elapsed / LevelEaseSeconds, 0, 1);
        // Quadratic ease-out: halfway through time (t = 0.5) gives 0.75 of the distance.
        var eased = 1 - (1 - t) * (1 - t);
        return (float)(from + (to - from) * eased);
    }
}
