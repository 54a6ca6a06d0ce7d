using System;
using Avalonia;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// Computes where the floating pill should be placed on the active screen's workarea.
/// Pure function, no disk, fully unit-testable.
///
/// Two coordinate spaces are in play here:
/// - <b>Position</b> uses physical pixels relative to the workarea passed in.
/// - <b>Size</b> is computed in logical device units (physical pixels / screen scaling).
/// </summary>
public static class PillPlacement
{
    /// <summary>
    /// Position is the pill's top-left corner in physical pixels. Size is the outer window bounds
    /// in logical device units.
    /// </summary>
    public readonly record struct Result(PixelPoint Position, Size Size);

    /// <summary>
    /// Bottom-centers the pill by default, or pins it to the left / right edge when
    /// <paramref name="anchor"/> requests it. Width is clamped to the workarea's logical width;
    /// height is clamped to the workarea's logical height minus the bottom gap.
    /// </summary>
    /// <param name="workArea">Active screen workarea (physical pixels). Logical size is derived from this and <paramref name="scale"/>.</param>
    /// <param name="scale">Screen scaling factor (1.0 = 96 DPI; 1.25, 1.5, 2.0 = higher DPI). Values &lt;= 0 are treated as 1.0.</param>
    /// <param name="panel">Desired content size in logical device units.</param>
    /// <param name="gap">Distance from the bottom edge of the workarea, in logical device units. Converted to physical pixels for positioning.</param>
    /// <param name="anchor">Horizontal pin. <see cref="BarAnchor.Center"/> bottom-centers; <see cref="BarAnchor.Left"/> / <see cref="BarAnchor.Right"/> pin to that edge with the same bottom gap.</param>
    public static Result Place(PixelRect workArea, double scale, Size panel, double gap, BarAnchor anchor = BarAnchor.Center)
    {
        // Guards the divisions below against zero or a sign flip.
        if (scale <= 0) scale = 1.0;
        // Width clamps to the workarea so the pill can't overflow horizontally; height clamps to
        // the workarea minus the bottom gap so the top stays on-screen.
        double cssW = Math.Min(panel.Width, workArea.Width / scale);
        // Floors at zero so a gap taller than the workarea yields an empty pill instead of a
        // negative height.
        double cssH = Math.Max(0.0, Math.Min(panel.Height, (workArea.Height / scale) - gap));
        // Position math needs whole physical pixels, so the logical size is scaled back and
        // rounded; e.g. 300 logical at scale 1.5 gives w = 450.
        int w = (int)Math.Round(cssW * scale);
        int h = (int)Math.Round(cssH * scale);
        // The gap is scaled like the size so the bottom distance looks the same at any DPI; e.g.
        // gap 12 at 1.5 gives 18 px.
        int margin = (int)Math.Round(gap * scale);
        int left = workArea.X;
        // Centering uses integer division, so an odd leftover pixel falls to the right of the
        // pill.
        int offsetX = anchor switch
        {
            BarAnchor.Left => 0,
            BarAnchor.Right => workArea.Width - w,
            _ => (workArea.Width - w) / 2,
        };
        // Anchors the pill's bottom edge margin pixels above the workarea bottom; e.g. Bottom
        // 1040, margin 18, h 60 puts the top at 962.
        return new Result(
            new PixelPoint(left + offsetX, workArea.Bottom - margin - h),
            new Size(cssW, cssH)
        );
    }
}
