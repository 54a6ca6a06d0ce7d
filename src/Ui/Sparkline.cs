/*
 * Draws a series of values as one stroked path. Each pair of neighbouring points is joined by a
 * cubic Bézier whose two control points sit at the horizontal midpoint, so the curve flattens out
 * at every point instead of forming corners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace NorneVik.Ui;

/// <summary>A small smoothed line through a series of values, scaled to the control's bounds.</summary>
public sealed class Sparkline : Control
{
    private readonly IReadOnlyList<double> _values;
    private readonly IBrush _stroke;

    public Sparkline(IReadOnlyList<double> values, IBrush? stroke = null)
    {
        _values = values;
        _stroke = stroke ?? Frame.Accent;
    }

    public override void Render(DrawingContext context)
    {
        if (_values.Count < 2) return;

        var width = Bounds.Width;
        var height = Bounds.Height;
        // Leaves 15% headroom above the largest value. The 0.1 floor keeps the divisor positive
        // when every value is zero or negative. For example, a maximum of 4 gives a top of 4.6.
        var top = Math.Max(_values.Max(), 0.1) * 1.15;

        // Maps an index to a point inside a 2-pixel inset. With 5 values and a width of 104, index
        // 2 lands at x = 2 + 100·2/4 = 52, and a value of 0 sits at y = height − 2.
        Point At(int i) => new Point(2 + (width - 4) * i / (_values.Count - 1),
            height - 2 - (height - 4) * _values[i] / top);

        var geometry = new StreamGeometry();
        using (var figure = geometry.Open())
        {
            figure.BeginFigure(At(0), false);
            for (var i = 1; i < _values.Count; i++)
            {
                var from = At(i - 1);
                var to = At(i);
                var middle = (from.X + to.X) / 2;
                figure.CubicBezierTo(new Point(middle, from.Y), new Point(middle, to.Y), to);
            }
            figure.EndFigure(false);
        }

        context.DrawGeometry(null,
            new Pen(_stroke, 1.6, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round, miterLimit: 10),
            geometry);
    }
}
