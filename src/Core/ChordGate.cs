namespace NorneVik.Core;

/// <summary>
/// Fire-on-complete chord semantics for the gestures binder: the first
/// complete press of an armed chord fires and disarms the gate; further complete presses
/// bounce until every button of the chord has been released, which re-arms it. A complete
/// press within <see cref="RelinkMs"/> of that release is a bounce too.
///
/// State is per binding; the caller observes every state change of the trigger's buttons
/// and carries the decision out. Events that repeat a chord state are inert.
/// </summary>
public struct ChordGate
{
    /// <summary>
    /// A chord that completes again within this window after its last full release is a
    /// bounce, not a new press.
    /// </summary>
    public const ulong RelinkMs = 100;

    /// <summary>
    /// Rearmed is reported on the full release, so the caller can mark when the gate opens again.
    /// </summary>
    public enum Kind { None, Fire, Bounce, Rearmed }

    /// <summary>
    /// What a chord state change amounts to. A bounce carries how long after the last
    /// release it came, or nothing when the chord was not released since it fired.
    /// </summary>
    public readonly record struct Decision(Kind Kind, ulong? SinceReleaseMs = null)
    {
        public static readonly Decision None = new(Kind.None);
        public static readonly Decision Fire = new(Kind.Fire);
        public static readonly Decision Rearmed = new(Kind.Rearmed);

        public static Decision Bounce(ulong? sinceReleaseMs) => new(Kind.Bounce, sinceReleaseMs);

        public override string ToString() => Kind == Kind.Bounce
            ? $"bounce({(SinceReleaseMs is { } ms ? $"{ms} ms" : "never released")})"
            : Kind.ToString().ToLowerInvariant();
    }

    private bool _disarmed;               // see Armed

    public bool Armed => !_disarmed;

    /// <summary>Time of the most recent full chord release; the clock of the relink window above.</summary>
    public ulong? ReleasedAtMs { get; private set; }

    public bool FullyHeld { get; private set; }

    /// <param name="flags">Chord button bits (in the order the bindings fed us, not sorted).</param>
    /// <param name="required">The trigger's own bits. 0 = the binding has no such trigger.</param>
    /// <param name="nowMs">Current monotonic time in milliseconds.</param>
    public Decision Observe(ulong flags, ulong required, ulong nowMs)
    {
        // A zero mask would make held always true, so the binding is ignored instead.
        if (required == 0) return Decision.None;
        var held = (flags & required) == required;
        // Only a release of every required bit re-arms; a partial release leaves the gate
        // disarmed.
        var released = (flags & required) == 0;
        var wasFullyHeld = FullyHeld;
        FullyHeld = held;
        if (held)
        {
            // A further event while the chord stays fully held is inert, so repeated reports of
            // one press do not bounce.
            if (wasFullyHeld) return Decision.None;
            if (Armed)
            {
                // Disarms on the relink bounce too, so a quick re-press still needs another full
                // release.
                _disarmed = true;
                // Example: release at 1000 and completion at 1060 gives bounce(60); completion at
                // 1100 fires.
                return ReleasedAtMs is { } prior && nowMs - prior < RelinkMs
                    ? Decision.Bounce(nowMs - prior)
                    : Decision.Fire;
            }
            return Decision.Bounce(null);     // completed again without a full release
        }
        if (released && !Armed)               // chord fully released re-arms the gesture
        {
            _disarmed = false;
            // The release time is stamped only on this transition, so it always marks the most
            // recent re-arm.
            ReleasedAtMs = nowMs;
            return Decision.Rearmed;
        }
        return Decision.None;
    }
}
