/*
 * Computes a message card's width, height and the positions of its glyph, text, action and dismiss
 * button from the spec and the box it was laid out in. Every position shares Width's clamp of
 * TextWidth to MessageMaxText, so the rects fall inside the space Width reserves.
 */
using Avalonia;
using System;

namespace NorneVik.Core;

/// <summary>
/// A message card's content and the geometry that follows from it: glyph,
/// text, optional action, optional dismiss button and end caps.
/// </summary>
public readonly record struct MessageSpec(
    double TextWidth,
    int Lines = 1,
    double ActionWidth = 0,
    bool Dismissible = false,
    MessageControls Controls = MessageControls.None,
    MessageSeverity Severity = MessageSeverity.Error)
{
    public bool KeepsSatellites => (Controls & (MessageControls.Mic | MessageControls.Translate)) != 0;

    public bool EndCaps => (Controls & (MessageControls.Cancel | MessageControls.Confirm)) != 0;

    public double Width
    {
        get
        {
            // Each end cap takes 0 + 34 + 11 = 45, and Width reserves it on both sides whenever
            // Cancel or Confirm is set. That replaces the leading, dismiss and trailing space.
            var endCap = SurfaceMetrics.EndCapInset + SurfaceMetrics.EndCapSize + SurfaceMetrics.EndCapGap;
            var leading = EndCaps ? endCap : SurfaceMetrics.MessageLeading;
            var trailing = EndCaps
                ? endCap
                : (Dismissible ? SurfaceMetrics.MessageDismiss + SurfaceMetrics.MessageDismissGap : 0)
                  + SurfaceMetrics.MessageTrailing(Dismissible, Lines);
            var action = ActionWidth > 0 ? SurfaceMetrics.MessageActionGap + ActionWidth : 0;
            // For TextWidth 200, one line, no action, dismissible and no controls, the width is 14
            // + 15 + 8 + 200 + 0 + (22 + 8 + 6) = 273. Text wider than 300 counts as 300.
            return leading + SurfaceMetrics.MessageGlyph + SurfaceMetrics.MessageGlyphGap
                + Math.Min(TextWidth, SurfaceMetrics.MessageMaxText) + action + trailing;
        }
    }

    public Size Size => new(Width, SurfaceMetrics.MessageHeight(Lines));

    /// <summary>
    /// Cancel shifts the glyph past the 45-wide end cap. Confirm alone puts it at the box's left
    /// edge, and with no caps it starts 14 in.
    /// </summary>
    public double GlyphX(Rect box) =>
        box.X + ((Controls & MessageControls.Cancel) != 0
            ? SurfaceMetrics.EndCapInset + SurfaceMetrics.EndCapSize + SurfaceMetrics.EndCapGap
            : EndCaps ? 0 : SurfaceMetrics.MessageLeading);

    public double TextX(Rect box) => GlyphX(box) + SurfaceMetrics.MessageGlyph + SurfaceMetrics.MessageGlyphGap;

    public Rect? ActionRect(Rect box)
    {
        if (ActionWidth <= 0) return null;
        return new Rect(
            TextX(box) + Math.Min(TextWidth, SurfaceMetrics.MessageMaxText) + SurfaceMetrics.MessageActionGap,
            box.Center.Y - SurfaceMetrics.MessageActionHeight / 2,
            ActionWidth,
            SurfaceMetrics.MessageActionHeight);
    }

    public Rect? DismissRect(Rect box)
    {
        if (!Dismissible || EndCaps) return null;
        // Passing true gives a trailing space of 6 for one line and 14 for more, which matches
        // what Width added. The 22-square button therefore sits against that space, centered
        // vertically.
        return new Rect(
            box.Right - SurfaceMetrics.MessageTrailing(true, Lines) - SurfaceMetrics.MessageDismiss,
            box.Center.Y - SurfaceMetrics.MessageDismiss / 2,
            SurfaceMetrics.MessageDismiss,
            SurfaceMetrics.MessageDismiss);
    }
}
