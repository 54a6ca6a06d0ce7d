using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace NorneVik.Ui;

/// <summary>
/// A small unframed line — no box, no fill. Missing values are skipped; the line joins the known ones.
/// </summary>
public sealed class SeriesChart : Control
{
    /// <summary>The scale a chart is drawn against — held fixed so two rows mean one thing.</summary>
    public readonly record struct Axis(double Min, double Max, int Ticks);

    private readonly IReadOnlyList<double?> _values;
    private readonly IBrush _stroke;
    private readonly Axis? _axis;
    private readonly bool _showLastPoint;
    private readonly Func<double, string> _labelFormat;

    /// <param name="axis">Fix the scale and the tick count. Unset, the scale fits the values and no
    /// ticks are drawn — the caller that wants two rows to mean one thing owns that anchoring.</param>
    public SeriesChart(IReadOnlyList<double?> values, Axis? axis = null,
        IBrush? stroke = null, bool showLastPoint = true, Func<double, string>? labelFormat = null)
    {
        _values = values;
        _axis = axis;
        _stroke = stroke ?? Palette.Primary;
        _showLastPoint = showLastPoint;
        _labelFormat = labelFormat ?? (v => ((int)Math.Round(v)).ToString());
        Height = 64;
        MinWidth = 120;
    }

    /// <summary>The gutter the tick labels occupy at the right — the line runs only up to it.</summary>
    private const double LabelGutter = 34;

    public override void Render(DrawingContext context)
    {
        var known = _values.OfType<double>().ToArray();
        if (known.Length == 0)
        {
            return;
        }
        // The gutter is reserved only when ticks are drawn; at least 1px stays for the line even
        // on narrow bounds.
        var plotWidth = _axis?.Ticks is > 0
            ? Math.Max(1, Bounds.Width - LabelGutter)
            : Bounds.Width;
        double min, max;
        if (_axis is { } axis)
        {
            min = axis.Min;
            max = axis.Max;
        }
        else
        {
            min = known.Min();
            max = known.Max();
            // A flat series gets a span of 2 around its value, so it draws at mid-height instead
            // of dividing by zero.
            if (Math.Abs(max - min) < 0.0001)
            {
                min -= 1;
                max += 1;
            }
        }
        // A fixed axis with Min equal to Max falls back to span 1 rather than dividing by zero.
        var span = Math.Abs(max - min) < 0.0001 ? 1 : max - min;
        // Y is inverted so larger values sit higher; values outside a fixed axis draw outside the
        // bounds, since nothing clamps them.
        double Y(double value) => Bounds.Height - ((value - min) / span) * Bounds.Height;

        // Ticks are structure: a hairline and a plain label at the right, formatted by the caller.
        if (_axis?.Ticks is int ticks and > 0)
        {
            var gridPen = new Pen(Palette.Hairline, 1);
            for (var i = 0; i <= ticks; i++)
            {
                // Ticks divides the range into equal steps, giving Ticks + 1 lines; Min 0, Max
                // 100, Ticks 4 labels 0, 25, 50, 75, 100.
                var value = min + (max - min) * i / ticks;
                // Rounding then adding 0.5 centers a 1px hairline on a pixel row so it stays
                // crisp.
                var y = Math.Round(Y(value)) + 0.5;
                context.DrawLine(gridPen, new Point(0, y), new Point(plotWidth, y));
                var label = BottomSurfaceView.Text(_labelFormat(value), 12, Palette.Secondary);
                context.DrawText(label, new Point(plotWidth + 8, y - label.Height / 2));
            }
        }

        var geometry = new StreamGeometry();
        using (var sg = geometry.Open())
        {
            var started = false;
            for (var i = 0; i < _values.Count; i++)
            {
                if (_values[i] is not { } value)
                {
                    continue;
                }
                // X spreads by index across all values, missing ones included, so gaps keep their
                // place in time; a single value sits centered.
                var x = _values.Count == 1 ? plotWidth / 2 : plotWidth * i / (_values.Count - 1);
                var point = new Point(x, Y(value));
                if (!started)
                {
                    // The figure starts at the first known value, so leading gaps draw nothing and
                    // inner gaps are bridged by a straight segment.
                    sg.BeginFigure(point, false);
                    started = true;
                }
                else
                {
                    sg.LineTo(point);
                }
            }
        }
        context.DrawGeometry(null, new Pen(_stroke, 2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round),
            geometry);

        if (_showLastPoint && _values.LastOrDefault(v => v.HasValue) is { } last)
        {
            // The dot is drawn 3px in from the plot's right edge, not at the last value's own x,
            // so it stays whole inside the plot.
            context.DrawEllipse(_stroke, null, new Point(plotWidth - 3, Y(last)), 3, 3);
        }
    }
}
