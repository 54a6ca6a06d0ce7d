using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;

namespace NorneVik.Ui;

/// <summary>
/// A brand mark or a stroked icon drawn into one square slot. Icons are
/// 24-unit paths scaled to a uniform 14 dp bounding box.
/// </summary>
internal static class BarGlyphs
{
    /// <summary>
    /// All bar glyphs share one bounding box so their visual weight matches.
    /// </summary>
    public const double IconSize = 14;

    /// <summary>
    /// The brand mark's bounding box.
    /// </summary>
    public const double MarkSize = 16;

    // The mark draws 1 dp lower to level its bubble in the slot.
    public const double MarkDrop = 1;

    public static readonly Geometry Mic = Geometry.Parse("M9 6 A3 3 0 0 1 15 6 L15 11 A3 3 0 0 1 9 11 Z M5 11 A7 7 0 0 0 19 11 M12 18 L12 21");
    public static readonly Geometry Paste = Geometry.Parse("M9 4 L16 4 A2 2 0 0 1 18 6 L18 16 A2 2 0 0 1 16 18 L9 18 A2 2 0 0 1 7 16 L7 6 A2 2 0 0 1 9 4 Z M4 8 L4 19 A1 1 0 0 0 5 20 L14 20");
    public static readonly Geometry Wand = Geometry.Parse("M4 20 L14 10 M14 10 L16.5 7.5 M16 3 L16 6 M14.5 4.5 L17.5 4.5 M19.5 9 L19.5 12 M18 10.5 L21 10.5");
    public static readonly Geometry Sliders = Geometry.Parse("M4 7 L13 7 M17 7 L20 7 M4 17 L7 17 M11 17 L20 17 M17 7 A2 2 0 1 1 13 7 A2 2 0 1 1 17 7 Z M11 17 A2 2 0 1 1 7 17 A2 2 0 1 1 11 17 Z");
    // The surface's own marks, drawn rather than set in the icon font so they keep their weight beside the paths above.
    public static readonly Geometry Translate = Geometry.Parse("M12 3 A9 9 0 1 0 12.01 3 Z M3.5 12 L20.5 12 M12 3 C8.5 6.5 8.5 17.5 12 21 M12 3 C15.5 6.5 15.5 17.5 12 21");
    public static readonly Geometry Hide = Geometry.Parse("M3 11 C7 16 17 16 21 11 M6.5 14.5 L4.5 17 M12 16 L12 19 M17.5 14.5 L19.5 17");
    public static readonly Geometry Check = Geometry.Parse("M5 12.5 L10 17.5 L19 7");
    public static readonly Geometry Cross = Geometry.Parse("M6.5 6.5 L17.5 17.5 M17.5 6.5 L6.5 17.5");
    public static readonly Geometry Alert = Geometry.Parse("M12 3.5 L21.5 20 L2.5 20 Z M12 10 L12 14.5 M12 17.3 L12 17.4");
    public static readonly Geometry Info = Geometry.Parse("M12 3 A9 9 0 1 0 12.01 3 Z M12 11 L12 16.5 M12 7.6 L12 7.7");

    /// <summary>A 24-unit icon path, stroked ink, centred in the slot.</summary>
    public static void DrawIcon(DrawingContext context, Geometry icon, Rect slot, IBrush ink, double stroke)
    {
        // Icon paths are authored in a 24-unit box, so 14/24 ≈ 0.583 maps them onto the 14 dp
        // bounding box.
        const double scale = IconSize / 24;
        var origin = new Point(slot.Center.X - IconSize / 2, slot.Center.Y - IconSize / 2);
        // Scale is applied before the translation, so the offset is in dp rather than path units.
        using (context.PushTransform(Matrix.CreateScale(scale, scale)
                                     * Matrix.CreateTranslation(origin.X, origin.Y)))
        {
            // The stroke width is in path units, so a stroke of 1.5 draws about 0.875 dp wide.
            context.DrawGeometry(null, new Pen(ink, stroke, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), icon);
        }
    }

    private static readonly Geometry Mark = BuildMark();
    private static readonly IBrush MarkFill = Palette.DynamicAlpha(0x1F2024, 0.17, 0x000000, 0.30); // ink at 17% / 30%
    private static readonly IBrush MarkLit = Palette.DynamicAlpha(0xFFFFFF, 0.57, 0xFFFFFF, 0.084);  // the top light
    private static readonly IBrush MarkEdge = Palette.DynamicAlpha(0x1F2024, 0.096, 0x000000, 0.18);

    /// <summary>
    /// The brand mark: a speech bubble, the letter inside it and a dot, as
    /// one nonzero-filled group in a 96-unit design box.
    /// </summary>
    private static Geometry BuildMark()
    {
        // The fill rule here is EvenOdd, so the letter and dot overlapping the bubble come out as
        // holes.
        var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
        group.Children.Add(Geometry.Parse("M26 14L74 14C81.73 14 88 20.27 88 28L88 62C88 69.73 81.73 76 74 76L46 76L30 90L30 76L26 76C18.27 76 12 69.73 12 62L12 28C12 20.27 18.27 14 26 14Z"));
        group.Children.Add(Geometry.Parse("M47.62 58.56L47.62 41.39Q46.25 41 45.16 40.8Q44.08 40.59 43.22 40.59Q39.39 40.59 37.03 43.42Q34.68 46.25 34.68 50.89Q34.68 55.21 36.72 57.75Q38.76 60.29 42.17 60.29Q43.49 60.29 44.85 59.86Q46.2 59.44 47.62 58.56ZM47.62 29.55L43.79 29.55L43.79 27.99L49.89 26.21L51.77 26.21L51.77 60.14L52.62 60.95L55.02 61.19L55.02 63L47.62 63L47.62 60.41Q45.67 61.97 43.81 62.71Q41.95 63.44 39.93 63.44Q35.73 63.44 33.01 60.16Q30.28 56.87 30.28 51.75Q30.28 45.79 33.86 42.09Q37.44 38.39 43.17 38.39Q44.18 38.39 45.3 38.54Q46.42 38.68 47.62 38.95Z"));
        group.Children.Add(new EllipseGeometry(new Rect(60.52, 54.40, 9.20, 9.20)));
        return group;
    }

    /// <summary>
    /// The brand mark scaled into a 16 dp box centred in the slot, drawn
    /// three times: a lit copy 1 dp lower, an edge copy 0.6 dp higher, and
    /// the fill on top.
    /// </summary>
    public static void DrawMark(DrawingContext context, Rect slot)
    {
        // The mark's drawn extent is taken as 82 units, so k = 16/82 ≈ 0.195.
        const double k = MarkSize / 82;
        var center = slot.Center;
        var originX = center.X - MarkSize / 2;
        var originY = center.Y - MarkSize / 2 + MarkDrop;
        static Matrix At(double dy, double originX, double originY) =>
            Matrix.CreateTranslation(-9, -11)
            * Matrix.CreateScale(k, k)
            * Matrix.CreateTranslation(originX, originY + dy);
        // Later draws cover earlier ones, so the fill goes last, leaving the lit copy peeking out
        // below and the edge copy above.
        using (context.PushTransform(At(+1.0, originX, originY))) context.DrawGeometry(MarkLit, null, Mark);
        using (context.PushTransform(At(-0.6, originX, originY))) context.DrawGeometry(MarkEdge, null, Mark);
        using (context.PushTransform(At(0.0, originX, originY))) context.DrawGeometry(MarkFill, null, Mark);
    }
}
