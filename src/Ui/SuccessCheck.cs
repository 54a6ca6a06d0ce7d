using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using System;

namespace NorneVik.Ui;

/// <summary>
/// A success mark: a halo fades in, a ring sweeps round, a check is drawn, and the whole mark
/// settles with a short spring.
/// </summary>
/// <remarks>
/// With <c>animated:false</c> the settled frame is shown immediately.
/// </remarks>
public sealed class SuccessCheck : Control
{
    private const double Diameter = 96;
    private const double Duration = 1.30;

    private readonly bool _animated;
    private double _elapsed;
    private DispatcherTimer? _timer;

    public SuccessCheck(bool animated = true)
    {
        _animated = animated;
        Width = Height = Diameter;
        // Starting already at the end makes every reveal below compute as complete, so the settled
        // frame draws with no timer.
        if (!animated) _elapsed = Duration;
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Also skips a restart when the control is re-attached after finishing.
        if (!_animated || _elapsed >= Duration) return;
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) =>
        {
            // Time advances by a fixed step per tick rather than by the clock, so a slow or
            // stalled dispatcher stretches the animation instead of skipping frames.
            _elapsed += 0.016;
            if (_elapsed >= Duration) StopTimer();
            InvalidateVisual();
        });
        _timer.Start();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Without this the timer would keep the control alive and keep invalidating it after it
        // leaves the tree.
        StopTimer();
    }

    private void StopTimer()
    {
        _timer?.Stop();
        _timer = null;
    }

    public override void Render(DrawingContext context)
    {
        double l = _elapsed;
        double ring = EaseOut(Math.Clamp(l / 0.42, 0, 1)); // ring full by 0.42s
        double halo = EaseOut(Math.Clamp(l / 0.50, 0, 1)); // halo faded in by 0.50s
        // The tick starts at 0.26s, before the ring finishes at 0.42s, and is full at 0.56s.
        double tick = EaseOut(Math.Clamp((l - 0.26) / 0.30, 0, 1));

        // Settle: scale .88, then a damped spring to 1 over 0.28–0.70s, about centre.
        double q = Math.Clamp((l - 0.28) / 0.42, 0, 1);
        // At q = 0 this gives 0.88, joining the constant before 0.28s; at q = 1 it is 1 -
        // 0.12·e^-5·cos 9, about 1.0007, so the end is close to but not exactly 1.
        double scale = l < 0.28 ? 0.88 : 1 - 0.12 * Math.Exp(-5 * q) * Math.Cos(9 * q);
        var center = new Point(Diameter / 2, Diameter / 2);

        // Scaling is done about the centre: move the centre to the origin, scale, then move it
        // back.
        using (context.PushTransform(Matrix.CreateTranslation(-center.X, -center.Y)
                                     * Matrix.CreateScale(scale, scale)
                                     * Matrix.CreateTranslation(center.X, center.Y)))
        {
            // Halo: a filled disc, no stroke.
            if (halo > 0)
                using (context.PushOpacity(halo))
                    context.DrawEllipse(ArtPalette.Oak12, null, center, Diameter / 2, Diameter / 2);

            // Ring: width 5, round caps, revealed clockwise from 12 o'clock.
            if (ring > 0)
                context.DrawGeometry(null,
                    new Pen(Palette.Primary, 5, null, PenLineCap.Round, PenLineJoin.Miter),
                    Arc(center, Diameter / 2 - 2.5, ring));

            // Tick: inset by 30% on every side.
            if (tick > 0)
            {
                double inset = Diameter * 0.30;
                var rect = new Rect(inset, inset, Diameter - inset * 2, Diameter - inset * 2);
                context.DrawGeometry(null,
                    new Pen(Palette.Primary, 7, null, PenLineCap.Round, PenLineJoin.Round),
                    Tick.In(rect, tick));
            }
        }
    }

    private static double EaseOut(double u) => 1 - Math.Pow(1 - u, 3);

    /// <summary>The leading fraction of the circle, begun at 12 o'clock, clockwise.</summary>
    private static Geometry Arc(Point center, double radius, double fraction)
    {
        var g = new StreamGeometry();
        using var sg = g.Open();
        const int pointsPerTurn = 96;
        // At least two segments, so even a tiny fraction draws a visible stub; a full turn uses
        // 96.
        int n = Math.Max(2, (int)(pointsPerTurn * fraction));
        for (int i = 0; i <= n; i++)
        {
            // Starting at -π/2 puts the first point at 12 o'clock; positive angles run clockwise
            // because screen y points down.
            double angle = -Math.PI / 2 + fraction * 2 * Math.PI * i / n;
            var p = new Point(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
            if (i == 0) sg.BeginFigure(p, isFilled: false);
            else sg.LineTo(p);
        }
        return g;
    }
}
