using Avalonia;
using Avalonia.Media;
using System;

namespace NorneVik.Ui;

/// <summary>
/// A check mark that can be drawn only in part, for animated reveals.
/// </summary>
/// <remarks>
/// The reveal is the prefix of the full corner polyline up to <paramref name="trim"/> of its own
/// length — the same thing SVG's <c>stroke-dasharray</c> trim does.
/// </remarks>
public static class Tick
{
    /// <summary>
    /// The full corner: its outer start → the notch → its outer end, as fractions of the rect.
    /// </summary>
    public static Geometry In(Rect rect, double trim = 1)
    {
        // The corner points are fixed fractions of the rect, so the mark keeps its shape at any
        // size.
        var start = new Avalonia.Point(rect.X, rect.Y + (rect.Height * 0.52));
        var notch = new Avalonia.Point(rect.X + (rect.Width * 0.36), rect.Y + (rect.Height * 0.86));
        var end = new Avalonia.Point(rect.Right, rect.Y + (rect.Height * 0.14));

        // Lengths are measured so the trim covers both strokes at one even speed, not half the
        // time per stroke.
        double first = Distance(start, notch);
        double total = first + Distance(notch, end);
        // The trim is clamped, so values outside 0 to 1 draw nothing extra or the whole mark.
        double drawn = Math.Clamp(trim, 0, 1) * total;

        var g = new StreamGeometry();
        using var sg = g.Open();
        sg.BeginFigure(start, isFilled: false);
        // Trim 0 gives a zero-length line at the start point rather than an empty figure.
        if (drawn <= first)
        {
            sg.LineTo(Lerp(start, notch, drawn / first));
        }
        else
        {
            sg.LineTo(notch);
            sg.LineTo(Lerp(notch, end, (drawn - first) / (total - first)));
        }
        return g;
    }

    private static double Distance(Avalonia.Point from, Avalonia.Point to) =>
        Math.Sqrt(Math.Pow(to.X - from.X, 2) + Math.Pow(to.Y - from.Y, 2));

    private static Avalonia.Point Lerp(Avalonia.Point from, Avalonia.Point to, double t) =>
        new(from.X + ((to.X - from.X) * t), from.Y + ((to.Y - from.Y) * t));
}
