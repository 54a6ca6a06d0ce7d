using Avalonia;
using System.Collections.Generic;

namespace NorneVik.Core;

/// <summary>
/// One transparent island's worth of layout: its outer bounds, corner radius, tint, the
/// content it hosts, and the rectangles (in island-local space) that are genuinely
/// interactive. Only those pixels capture the cursor, and only those pixels raise the
/// island's slab.
/// </summary>
public sealed record SurfaceSpec(
    Size Size,
    double Corner,
    SurfaceTint Tint,
    SurfaceContent Content,
    Rect Frame,
    IReadOnlyList<Rect> HitRects,
    double Clearance,
    double? LeadingInset,
    double OffsetX,
    IReadOnlyDictionary<SurfaceItem, Rect> Frames,
    IReadOnlyDictionary<SurfaceItem, Rect> Seats)
{
    /// <summary>The window's true on-screen bounds: its own extent plus the float it floats on.</summary>
    public Rect Bounds => SurfaceLayout.Union(Frames.Values);

    /// <summary>The window-local x at which the whole unit stands: the pane's centre.</summary>
    public double AnchorX => Frame.Center.X - OffsetX;
}
