/*
 * Holds the fixed sizes of the surface, its cards and its status bar, plus the timing functions
 * that animate changes between surface states. MoveTo picks one of five motions from the target
 * and previous SurfaceState. GlideProgress, SettleProgress and DropProgress then each turn elapsed
 * seconds into a fraction of travel. Glide and settle share one cubic-Bezier evaluator with
 * different curves and durations. Drop is an oscillator step response, and DropDuration derives
 * its end time from DropDamping and DropResponse.
 */
using Avalonia;
using System;

namespace NorneVik.Core;

/// <summary>
/// Every measurement of the near-pointer surface, and the curves that move it.
/// </summary>
public static class SurfaceMetrics
{
    // ── the surface ──────────────────────────────────────────────────
    public static readonly Size RestSize = new(18, 5);
    public static readonly Size WakeSize = new(30, 8);
    public static readonly Size StatusWake = new(6, 2);

    public const double BottomInset = 10;

    public const double Gap = 8;

    // ── cards ─────────────────────────────────────────────────────────
    public const double OpenHeight = 36;
    public const double RecordingHeight = 34;
    public const double RecordingMinWidth = 160;

    // ── items ────────────────────────────────────────────────────────
    public const double SatelliteSize = 34;
    public const double SatelliteGap = 8;
    public const double EndCapSize = 34;
    public const double EndCapInset = 0;
    public const double EndCapGap = 11;
    public const double CapsuleItemGap = 8;

    // ── message card ─────────────────────────────────────────────────
    public const double MessageLeading = 14;
    public const double MessageGlyph = 15;
    public const double MessageGlyphGap = 8;
    public const double MessageActionGap = 12;
    public const double MessageActionHeight = 24;
    public const double MessageDismiss = 22;
    public const double MessageDismissGap = 8;
    public const double MessageMaxText = 300;
    /// <summary>
    /// Any count of 1 or less, including 0, gives the 34-high single-line card; every larger count
    /// gives 52.
    /// </summary>
    public static double MessageHeight(int lines) => lines <= 1 ? 34 : 52;
    /// <summary>
    /// A single-line dismissible card trails by (34 − 22) / 2 = 6, so the button's right margin
    /// equals its top and bottom margins; otherwise the trailing space is 14.
    /// </summary>
    public static double MessageTrailing(bool dismiss, int lines) =>
        !dismiss || lines > 1 ? 14 : (MessageHeight(1) - MessageDismiss) / 2;

    // ── status bar ───────────────────────────────────────────────────
    public const double StatusHeight = 30;
    public const double StatusInset = 14;
    public const double StatusFontSize = 12;
    public const double StatusShimmerSweep = 3;
    public static double StatusCloseTrailing => 6;

    // ── curves ───────────────────────────────────────────────────────

    public const double GlideDuration = 0.34;

    public const double DropResponse = 0.16;

    public const double SettleDuration = 0.24;

    public const double ContinuousStep = 0.4;

    public static readonly (double X1, double Y1, double X2, double Y2) GlideCurve = (0.37, 0.0, 0.63, 1.0);
    public static readonly (double X1, double Y1, double X2, double Y2) SettleCurve = (0.45, 0.0, 0.25, 1.0);

    // ── centered symbols ──────────────────────────────────────────────
    public const double TickSize = 28;
    public const double CelebrationHeight = 28;
    public const double CelebrationLeading = 10;
    public const double CelebrationCheck = 14;
    public const double CelebrationSpacing = 7;
    public const double CelebrationTrailing = 13;
    public const double CelebrationMaxWidth = 560;

    /// <summary>Which motion carries the surface from <paramref name="from"/> to <paramref name="to"/>.</summary>
    public static Move MoveTo(SurfaceState to, SurfaceState? from)
    {
        // Status targets leave this switch and are decided by their look below. A null from counts
        // as no prior surface, so a first Recording arrives and a first Rest glides.
        switch (to.Kind)
        {
            case SurfaceKind.Recording:
                // Recording glides only when it replaces another recording or a message card; from
                // anything else, or from nothing, it arrives.
                return from is { Kind: SurfaceKind.Recording or SurfaceKind.Message } ? Move.Glide : Move.Arrive;
            case SurfaceKind.Status:
                break;
            case SurfaceKind.Open:
                return Move.Drop;
            case SurfaceKind.Wake:
                return Move.Track;
            case SurfaceKind.Rest:
                return AnsweringPointer(from) ? Move.Settle : Move.Glide;
            default:
                return Move.Glide;
        }

        // a status surface moves by its look
        switch (to.Look.Kind)
        {
            case LookKind.Open:
                return Move.Drop;
            case LookKind.Wake:
                // A wake look glides only when the previous surface was a status with an open
                // look, and tracks otherwise, including from non-status surfaces.
                return from is { Kind: SurfaceKind.Status, Look.Kind: LookKind.Open } ? Move.Glide : Move.Track;
            case LookKind.Rest:
                return AnsweringPointer(from) ? Move.Settle : Move.Glide;
            default:
                return Move.Glide;
        }
    }

    public enum Move { Arrive, Track, Drop, Settle, Glide }

    /// <summary>
    /// True for a Wake or Open surface, or for a status whose look is Wake or Open. Unlike
    /// AnswersBarPointer, Rest and Alone looks don't count, so going from rest to rest glides
    /// instead of settling.
    /// </summary>
    static bool AnsweringPointer(SurfaceState? s) =>
        s is not null && (s.Value.Kind is SurfaceKind.Wake or SurfaceKind.Open
            || (s.Value.Kind is SurfaceKind.Status &&
                s.Value.Look.Kind is LookKind.Wake or LookKind.Open));

    // ── shimmer / nervous width intensity ───────────────────────────────
    public static double ContentFit(double box, double width) =>
        Math.Min(1, Math.Max(0, (width - box) / 12 + 1));

    // ── progress ─────────────────────────────────────────────────────

    /// <summary>Cubic-Bezier progress for a timing function on a clock.</summary>
    public static double GlideProgress(double t) => BezierProgress(GlideCurve, GlideDuration, t);

    /// <summary>Timing curve, not spring.</summary>
    public static double SettleProgress(double t) => BezierProgress(SettleCurve, SettleDuration, t);

    static double BezierProgress((double, double, double, double) c, double duration, double t)
    {
        static double Bez(double g, double h, double u) =>
            3 * (1 - u) * (1 - u) * u * g + 3 * (1 - u) * u * u * h + u * u * u;
        // Clock time is divided by the duration and clamped, so times before the start give 0 and
        // times past the end give 1 without any search.
        var x = Math.Min(Math.Max(t / duration, 0), 1);
        if (x <= 0) return 0;
        if (x >= 1) return 1;
        double lo = 0, hi = 1;
        // Bisects the curve parameter u until the X polynomial, built from X1 and X2, matches the
        // normalized time. Forty halvings narrow u to about 1e-12. This relies on X growing with
        // u, which holds for the X1 and X2 values here, all between 0 and 1.
        for (var i = 0; i < 40; i++)
        {
            var mid = (lo + hi) / 2;
            if (Bez(c.Item1, c.Item3, mid) < x) lo = mid; else hi = mid;
        }

        // The same u goes into the Y polynomial, built from Y1 and Y2, giving the eased progress
        // clamped to 0–1.
        return Math.Min(Math.Max(Bez(c.Item2, c.Item4, (lo + hi) / 2), 0), 1);
    }

    /// <summary>Damped-harmonic-oscillator response/damping, no bounce.</summary>
    public const double DropDamping = 0.68;
    public static double DropProgress(double t)
    {
        if (t <= 0) return 0;
        // ω = 2π / 0.16 ≈ 39.3 rad/s and ωd = ω·√(1 − 0.68²) ≈ 28.8 rad/s. The result is the
        // underdamped step response, which starts at 0 and tends to 1, with no upper limit on t.
        var omega = 2 * Math.PI / DropResponse;
        var wd = omega * Math.Sqrt(1 - DropDamping * DropDamping);
        return 1 - Math.Exp(-DropDamping * omega * t) * (Math.Cos(wd * t) + DropDamping * omega / wd * Math.Sin(wd * t));
    }

    /// <summary>Time at which <see cref="DropProgress"/> settles below 0.1% of travel.</summary>
    public static double DropDuration
    {
        get
        {
            var omega = 2 * Math.PI / DropResponse;
            var decayToZero = 1000.0; // progress drift falls below 0.1% when e^(-c*t) drops to 1/1000
            // The cosine-plus-sine term has amplitude 1/√(1 − ζ²), so the decay envelope reaches
            // 1/1000 at t = ln(1000 / 0.733) / (0.68 · 39.3) ≈ 7.22 / 26.7 ≈ 0.27 s.
            return Math.Log(decayToZero / Math.Sqrt(1 - DropDamping * DropDamping)) / (DropDamping * omega);
        }
    }
}
