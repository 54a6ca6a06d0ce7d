using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

// The soft round spotlight for a pinched button.
// The pinched button stands out with a smooth, feathered glow — a radial mask on a
// full-window dim layer, not a hard contour.
internal sealed class SpotlightShade : Control
{
    // The light wells: each centre (in this control's coordinates) with its light.
    public (Point Center, BarDrag.Light Light)[] Lights { get; set; } = Array.Empty<(Point, BarDrag.Light)>();

    public override void Render(DrawingContext context)
    {
        var dim = new Rect(Bounds.Size);
        // Push an opacity mask per light well: clear inside the radius, feathered to
        // full dim at the edge.
        var pushed = new List<DrawingContext.PushedState>();
        foreach (var (center, light) in Lights)
        {
            // A near-zero Clear would push a mask that changes nothing.
            if (light.Clear <= 0.001) continue;               // fully unlit
            // The glow feathers over 26 units past the light's radius; for Radius 40, r is 66 and
            // the inner stop falls at 40/66, about 0.61.
            double r = light.Radius + 26;
            // Mask alpha is the inverse of Clear: Clear 1 gives alpha 0, so no dim shows there;
            // Clear 0.25 gives alpha 191.
            var col = Color.FromArgb((byte)Math.Round(255 * (1 - light.Clear)), 0, 0, 0);
            var mask = new RadialGradientBrush
            {
                Center = AbsPoint(center), GradientOrigin = AbsPoint(center),
                RadiusX = new RelativeScalar(r, RelativeUnit.Absolute),
                RadiusY = new RelativeScalar(r, RelativeUnit.Absolute),
                GradientStops =
                {
                    new GradientStop(col, 0),
                    new GradientStop(col, light.Radius / r),  // unlit within R
                    new GradientStop(Colors.Black, 1),        // dim beyond
                }
            };
            pushed.Add(context.PushOpacityMask(mask, dim));
        }
        // The fill is drawn with every mask pushed, so the masks combine over the dim.
        context.FillRectangle(new SolidColorBrush(BarSpotlight.Dim), dim);
        // Pushed states nest, so they are disposed in reverse of the order they were pushed.
        for (int i = pushed.Count - 1; i >= 0; i--) pushed[i].Dispose();
    }

    private static RelativePoint AbsPoint(Point p) => new(p, RelativeUnit.Absolute);
}
