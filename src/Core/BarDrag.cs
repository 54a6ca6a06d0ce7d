namespace NorneVik.Core;

/// <summary>
/// What the overlay bar does while its mark is carried, kept free of windows so
/// the part most likely to need tuning – how far, how readily – can be tested
/// without one.
/// </summary>
/// <remarks>
/// All distances are in device independent pixels.
/// </remarks>
public static class BarDrag
{
    /// <summary>How far it has to travel before a press counts as a drag rather than a click.</summary>
    public const double Threshold = 4;

    /// <summary>The mark's diameter.</summary>
    public const double MarkSize = 36;

    /// <summary>The offset the mark sits beside the cursor by.</summary>
    public static readonly Avalonia.Vector MarkOffset = new(-10, -10);

    /// <summary>A small tolerance, because a drag that nearly reaches a place is
    /// readier to take one than a click is to be read as a mistake.</summary>
    public const double TargetGrowth = 10;

    /// <summary>
    /// How much the other places light while one is targeted — not none, so they
    /// still read as a choice.
    /// </summary>
    public const double OtherLightClear = 0.5;

    /// <summary>How long the target stays lit once released.</summary>
    public const double HoldAfterLanding = 1.2;

    /// <summary>How long the fold takes.</summary>
    public const double FoldDuration = 0.2;

    /// <summary>The easing factor for the lights.</summary>
    public const double LightEase = 0.05;

    /// <summary>The smallest range a place has.</summary>
    public const double MinRadius = 60;

    /// <summary>Is drag.</summary>
    /// <param name="start">The start.</param>
    /// <param name="point">The point.</param>
    /// <returns>Whether the pointer has moved at least <see cref="Threshold"/> from where it began.</returns>
    public static bool IsDrag(Avalonia.Point start, Avalonia.Point point)
        => Math.Sqrt(Math.Pow(point.X - start.X, 2) + Math.Pow(point.Y - start.Y, 2)) >= Threshold;

    /// <summary>
    /// The nearest place whose range the mark is within. The current target gets
    /// <see cref="TargetGrowth"/> more range, so a mark between two places does not
    /// switch back and forth from one pixel to the next.
    /// </summary>
    public static BarAnchor? Target(
        Avalonia.Point markCenter,
        IReadOnlyDictionary<BarAnchor, Avalonia.Point> places,
        double radius,
        BarAnchor? current)
    {
        BarAnchor? best = null;
        var bestDistance = double.PositiveInfinity;
        // Places are checked in enum order. Because of the strict comparison below, a tie keeps
        // the earlier anchor. Anchors missing from places are skipped.
        foreach (var anchor in Enum.GetValues<BarAnchor>())
        {
            if (!places.TryGetValue(anchor, out var place)) continue;
            var distance = Math.Sqrt(Math.Pow(markCenter.X - place.X, 2) + Math.Pow(markCenter.Y - place.Y, 2));
            // For example, with radius 60 the current target holds until 70 away, while any other
            // place must come within 60.
            var limit = radius + (anchor == current ? TargetGrowth : 0);
            // A distance exactly equal to the limit still counts as in range.
            if (distance > limit || distance >= bestDistance) continue;
            best = anchor;
            bestDistance = distance;
        }
        // The result is null when no place is within range, including when places is empty.
        return best;
    }

    /// <summary>
    /// The radius and clear amount each place should be at, given where the drag is.
    ///
    /// <paramref name="landed"/> lights its place alone; otherwise a target is lit
    /// and grown while the others dim to <see cref="OtherLightClear"/>, and with no
    /// target every place is fully lit.
    /// </summary>
    /// <param name="target">The target.</param>
    /// <param name="radius">The radius.</param>
    /// <param name="landed">The landed.</param>
    public static Dictionary<BarAnchor, Light> Lights(BarAnchor? target, double radius, BarAnchor? landed = default)
    {
        var lights = new Dictionary<BarAnchor, Light>();
        // Every enum value gets an entry, whether or not it has a place.
        foreach (var anchor in Enum.GetValues<BarAnchor>())
        {
            // Landed overrides target, and places other than the landed one go fully dark. For
            // example, with radius 60 and target A, A gets (70, 1) and each other place gets (60,
            // 0.5).
            if (landed is { } settled)
                lights[anchor] = new Light(radius, anchor == settled ? 1 : 0);
            else if (target is { } chosen)
                lights[anchor] = anchor == chosen
                    ? new Light(radius + TargetGrowth, 1)
                    : new Light(radius, OtherLightClear);
            else
                lights[anchor] = new Light(radius, 1);
        }
        return lights;
    }

    /// <summary>The radius and clear amount one place is handed.</summary>
    public readonly record struct Light(double Radius, double Clear);

    /// <summary>What a released drag comes to rest at.</summary>
    public abstract record Ending
    {
        /// <summary>Land.</summary>
        /// <param name="Anchor">Where it came to rest.</param>
        public sealed record Land(BarAnchor Anchor) : Ending;

        /// <summary>Stay.</summary>
        /// <remarks>Come to rest where it was raised.</remarks>
        public sealed record Stay : Ending;

        /// <summary>Back to its place: nothing was chosen, so nothing moved.</summary>
        public sealed record Back : Ending;
    }

    /// <summary>Ending for.</summary>
    /// <param name="target">The target.</param>
    /// <param name="home">The home.</param>
    /// <param name="cancelled">Whether Cancelled.</param>
    /// <remarks>
    /// Released on a place, it lands there; released where it was raised, it
    /// <see cref="Ending.Stay"/>s. Off every place, or through a cancel, it goes
    /// <see cref="Ending.Back"/>: a drag is a choice or nothing.
    /// </remarks>
    public static Ending EndingFor(BarAnchor? target, BarAnchor home, bool cancelled)
        => !cancelled && target is { } anchor
            ? anchor == home ? new Ending.Stay() : new Ending.Land(anchor)
            : new Ending.Back();
}
