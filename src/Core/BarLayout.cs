namespace NorneVik.Core;

using System;
using System.Linq;
using Avalonia;

// The bar's layout: places the bar on its chosen anchor and keeps it inside the panel's side insets.
public readonly record struct BarLayout(BarAnchor Anchor, Avalonia.Size Panel, double BottomInset)
{
    // The bar must never encroach the rounded-corner radii of the window.
    public const double CornerInset = 20;

    // How far into the bar a point sits: the left reference edge, the anchor, or the right.
    public double Pull => Anchor switch { BarAnchor.Left => 0, BarAnchor.Right => 1, _ => 0.5 };

    /// <summary>
    /// Center.Y is the bar's bottom edge: BottomInset above the panel bottom; every frame hangs
    /// upward from it.
    /// </summary>
    public Point Center => new (Panel.Width / 2, Panel.Height - BottomInset);

    // The point the bar's reference edge sits on: the inset panel edge for the corner anchors,
    // the center for Center.
    public Point Point => new (Math.Min(CornerInset,Panel.Width / 3)
                               + Pull * (Panel.Width - 2 * Math.Min(CornerInset,Panel.Width / 3)), Center.Y);

    // THE bar geometry. For every anchor the frame's pull edge sits exactly on `Point`.
    public Rect Frame(Size size)
        => new (Point.X - Pull * size.Width, Point.Y - size.Height, size.Width, size.Height);

    // The bar's horizontal center at a stage, measured.
    public Point BarCenter(BarStage stage, BarStatus? status = null)
        => new (Frame(FloatBar.ShapeSize(stage, status)).Center.X, Point.Y);

    // Left edge for standing content of the given width, pulled from Point and kept inside the panel.
    public double StandingMinX(double width) => Math.Clamp(Point.X - Pull * width, 0, Math.Max(0, Panel.Width - width));

    // Pins a left edge against the panel's side insets.
    public double ClampX(double left, double width)
        => Math.Clamp(left, Math.Min(CornerInset,Panel.Width / 3), Math.Max(Math.Min(CornerInset,Panel.Width / 3), Panel.Width - width - CornerInset));

    // Standing padding is pull-shifted.
    public SurfaceSpec Spec(SurfaceState state)
    {
        // SurfaceLayout always lays out around Center, so the other anchors are derived by
        // shifting its result.
        var spec = SurfaceLayout.Spec(state,Center);

        // For Center the bounds already straddle Point, so the shift would be zero.
        if (Anchor == BarAnchor.Center) return spec;

        // SurfaceLayout emits the Center anchor; this moves the bounds so their pull edge sits
        // on Point, and every frame, seat and hit rect moves with them.
        var bounds = spec.Bounds;
        // Shift that puts the bounds' pull edge on Point: with Point.X 20, Pull 0, bounds.X 300,
        // shift is -280.
        var shift = Point.X - Pull * bounds.Width - bounds.X;
        // Only horizontal; vertical placement is shared by all anchors.
        var v = new Vector(shift,0);

        // Every rect moves by the same vector so seats and hit rects stay aligned with the frame.
        return spec with
        {
            Frame = spec.Frame.Translate(v),
            OffsetX = spec.OffsetX + shift,
            Frames = spec.Frames.ToDictionary(p => p.Key,p => p.Value.Translate(v)),
            Seats = spec.Seats.ToDictionary(p => p.Key,p => p.Value.Translate(v)),
            HitRects = spec.HitRects.Select(r => r.Translate(v)).ToArray(),
        };
    }
}
