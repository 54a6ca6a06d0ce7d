using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// A single eased value that knows how to re-aim itself mid-flight.
///
/// <para><see cref="To"/> restarts the curve from wherever the value is <em>right now</em>.
/// There is no discontinuity at the seam between two targets. Calling it with a new target
/// before the last one has arrived still reads as one continuous ease. An equal
/// <see cref="To"/> call is a no-op and hands back the same value.</para>
///
/// <para>It is a record struct, so copies are cheap and equality is by value.</para>
/// </summary>
internal readonly record struct Tween(
    double From,
    double Target,
    double Start,
    double Duration,
    Tween.Curve Shape = Tween.Curve.Glide)
{
    /// <summary>
    /// A duration in the same units as now and Start.
    /// </summary>
    public const double LabelGlide = 0.26;

    /// <summary>
    /// A settled value at <paramref name="value"/> with nothing running.
    /// </summary>
    public static Tween At(double value) => new(value, value, 0, 0);

    /// <summary>The value at <paramref name="now"/>: ease from <see cref="From"/> to <see cref="Target"/>.</summary>
    public double Value(double now)
    {
        // A zero or negative duration snaps straight to Target, so At values never divide by zero.
        // Past the end, Target is returned exactly rather than whatever the curve gives at t = 1.
        if (Duration <= 0 || now - Start >= Duration) return Target;
        // t is at least zero only when now is not before Start; an earlier now yields a negative t
        // that goes to the curve unclamped.
        var t = (now - Start) / Duration;
        var eased = Shape switch
        {
            Curve.EaseOut    => 1 - (1 - t) * (1 - t),
            Curve.EaseInOut  => FloatBar.Ease(t),
            _                => FloatBar.Glide(t),
        };
        // Re-aiming copies the current position into From, so the value never jumps. For example,
        // from 0 toward 100, eased 0.4 gives 40; a call to To then runs 40 toward the new target.
        return From + (Target - From) * eased;
    }

    /// <summary>True until <paramref name="now"/> has carried <see cref="Duration"/> past <see cref="Start"/>.</summary>
    public bool Running(double now) => Duration > 0 && now - Start < Duration;

    /// <summary>
    /// Re-aims at <paramref name="target"/> from wherever the value is right now, over a fresh
    /// <paramref name="duration"/> with a fresh <paramref name="shape"/>.
    ///
    /// <para>The new ease does not start from the old <em>destination</em>, it starts from the
    /// old <em>position</em>.</para>
    /// </summary>
    public Tween To(double target, double now, double duration, Curve shape = Curve.Glide)
        => target == Target ? this : new Tween(Value(now), target, now, duration, shape);

    /// <summary>Which family of ease a <see cref="Tween"/> runs.</summary>
    public enum Curve
    {
        /// <summary>
        /// <see cref="FloatBar.Glide"/>.
        /// </summary>
        Glide,

        /// <summary>
        /// <c>1 - (1-t)²</c>: strong initial push, gentle finish, no overshoot.
        /// </summary>
        EaseOut,

        /// <summary>
        /// <see cref="FloatBar.Ease"/>.
        /// </summary>
        EaseInOut,
    }
}
