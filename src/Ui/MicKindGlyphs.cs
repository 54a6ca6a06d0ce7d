using Avalonia.Controls;
using System.Globalization;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// The device glyphs the mic dropdown wears: a Segoe Fluent Icons codepoint
/// where one fits the kind, stroked line art drawn here otherwise.
/// </summary>
public static class MicKindGlyphs
{
    /// <summary>
    /// Covers every kind; a kind with neither a codepoint nor drawn art renders empty.
    /// </summary>
    public static readonly MicKind[] All = Enum.GetValues<MicKind>();

    /// <summary>
    /// The icon-font codepoint for a kind, or null where the kind is drawn.
    /// </summary>
    public static string? Glyph(MicKind kind) => kind switch
    {
        MicKind.Headphones or MicKind.AirPodsMax => "\uE7F6",
        MicKind.Headset => "\uE95B",
        MicKind.Laptop => "\uE7F8",
        MicKind.Desktop => "\uE977",
        MicKind.IPhone => "\uE8EA",
        MicKind.Display => "\uE7F4",
        MicKind.Webcam => "\uE960",
        MicKind.Generic => "\uE720",
        _ => null,
    };

    /// <summary>
    /// True for the kinds <see cref="Drawn"/> supplies art for: AirPods,
    /// AirPods Pro, External and Virtual.
    /// </summary>
    public static bool IsDrawn(MicKind kind)
        => kind is MicKind.AirPods or MicKind.AirPodsPro or MicKind.External or MicKind.Virtual;

    /// <summary>
    /// The drawn art in a 16-unit design square, stroked rather than filled.
    /// Null for every other kind.
    /// </summary>
    public static Geometry? Drawn(MicKind kind) => kind switch
    {
        // Two earbuds: round heads with stems down to 14.
        MicKind.AirPods => Buds(14),
        // Shorter stems and larger heads.
        MicKind.AirPodsPro => Buds(11.6, 3.2),
        // A handheld mic, and a waveform of seven bars for a virtual device.
        MicKind.External => HandheldMic(),
        MicKind.Virtual => Waveform(),
        _ => null,
    };

    /// <summary>
    /// A device glyph centred in <paramref name="box"/>: the font glyph at
    /// <paramref name="glyphSize"/>, or the drawn art scaled to at most
    /// <paramref name="glyphSize"/> dp square. Kinds with neither draw nothing.
    /// </summary>
    public static void Draw(DrawingContext context, MicKind kind, Rect box, IBrush brush, double glyphSize)
    {
        // A font glyph wins, so a kind given both a codepoint and art only ever shows the
        // codepoint.
        if (Glyph(kind) is { } codepoint)
        {
            var text = new FormattedText(codepoint, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(Icons.Font), glyphSize, brush);
            context.DrawText(text, new Point(box.Center.X - text.Width / 2, box.Center.Y - text.Height / 2));
            return;
        }
        if (Drawn(kind) is not { } art) return;
        // The art never exceeds the box's short side or glyphSize; for example a 20×14 box with
        // glyphSize 16 gives 14/16 = 0.875.
        var scale = Math.Min(Math.Min(box.Width, box.Height), glyphSize) / Design;
        var origin = new Point(box.Center.X - Design * scale / 2, box.Center.Y - Design * scale / 2);
        using var _ = context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(origin.X, origin.Y));
        // The stroke width is in design units, so it thins as the art scales down.
        context.DrawGeometry(null, new Pen(brush, Stroke, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), art);
    }

    /// <summary>
    /// The <see cref="Draw"/> glyph as a sized control.
    /// </summary>
    public static Control View(MicKind kind, IBrush brush, double width, double height, double glyphSize) =>
        new KindView(kind, brush, glyphSize) { Width = width, Height = height };

    private const double Design = 16;
    private const double Stroke = 1.15;

    /// <summary>
    /// The glyph is recomputed on each render; the brush is fixed when the view is made.
    /// </summary>
    private sealed class KindView(MicKind kind, IBrush brush, double glyphSize) : Control
    {
        public override void Render(DrawingContext context)
            => MicKindGlyphs.Draw(context, kind, new Rect(Bounds.Size), brush, glyphSize);
    }

    /// <summary>
    /// Two buds, each a round head (centre y 5.2) joined to a 2.1-wide
    /// rounded stem from 5.4 down to <paramref name="stemBottom"/>. Heads
    /// sit at x 4.4 and 11.6, stems at x 6 and 10.
    /// </summary>
    private static Geometry Buds(double stemBottom, double headRadius = 2.9)
    {
        Geometry Bud(double headX, double stemX)
        {
            var head = new EllipseGeometry(new Rect(headX - headRadius, 5.2 - headRadius, headRadius * 2, headRadius * 2));
            // The corner radius is half the stem width, which makes the ends fully round; a
            // stemBottom below 5.4 gives a negative height.
            var stem = new RectangleGeometry(new Rect(stemX - 1.05, 5.4, 2.1, stemBottom - 5.4), 1.05, 1.05);
            // The union leaves the head and stem with no seam where they overlap.
            return new CombinedGeometry(GeometryCombineMode.Union, head, stem);
        }
        var group = new GeometryGroup();
        group.Children.Add(Bud(4.4, 6));
        group.Children.Add(Bud(11.6, 10));
        return group;
    }

    /// <summary>
    /// A handheld mic: a round head joined to a diagonal handle, with a
    /// stroke across the head.
    /// </summary>
    private static Geometry HandheldMic()
    {
        var head = new EllipseGeometry(new Rect(7.4, 1.4, 7.2, 7.2));
        var stand = new StreamGeometry();
        using (var c = stand.Open())
        {
            // The true flag fills the handle, though it is drawn stroked here.
            c.BeginFigure(new Point(9.4, 8.2), true);
            c.LineTo(new Point(2.9, 14.4));
            c.LineTo(new Point(1.6, 13.1));
            c.LineTo(new Point(7.8, 6.6));
            c.EndFigure(true);
        }
        var slash = new LineGeometry(new Point(8.6, 2.6), new Point(13.4, 7.4));
        var group = new GeometryGroup();
        // The slash stays outside the union so it strokes across the head.
        group.Children.Add(new CombinedGeometry(GeometryCombineMode.Union, head, stand));
        group.Children.Add(slash);
        return group;
    }

    /// <summary>
    /// Seven vertical bars centred on y 8, rising to a peak and falling away.
    /// </summary>
    private static Geometry Waveform()
    {
        double[] heights = [3, 7, 11, 13, 9, 6, 3];
        var group = new GeometryGroup();
        for (var i = 0; i < heights.Length; i++)
        {
            // Bars are 2 units apart from x 2 to x 14, centred in the 16-unit square.
            var x = 2 + i * 2;
            group.Children.Add(new LineGeometry(new Point(x, 8 - heights[i] / 2), new Point(x, 8 + heights[i] / 2)));
        }
        return group;
    }
}
