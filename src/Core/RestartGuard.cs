namespace NorneVik.Core;

/// <summary>
/// The chord gate's synchronous edge: a capture that just ended is stamped with
/// <see cref="Ended"/>, and a trigger edge that would start a new capture shortly after is
/// refused once, so the release that finished one capture cannot also start the next.
/// </summary>
public struct RestartGuard
{
    /// <summary>
    /// Beyond this an ended capture and a start are unrelated; a refused start costs exactly
    /// one ignored press.
    /// </summary>
    public const ulong WindowMs = 250;

    public ulong? EndedAtMs { get; private set; }

    /// <summary>A capture has ended: the binder consults <see cref="RefuseStart"/> on the next start.</summary>
    public void Ended(ulong nowMs) => EndedAtMs = nowMs;

    /// <summary>
    /// A start is being armed by a trigger edge: refuse if a capture ended within
    /// <see cref="WindowMs"/> before it, returning how long before (the diag argument).
    /// Consumes the marker on every call — a LATER unrelated trigger edge must not read a
    /// stale stamp.
    /// </summary>
    public ulong? RefuseStart(ulong nowMs)
    {
        // Cleared before the window check, so even a start outside the window consumes the stamp.
        var ended = EndedAtMs;
        EndedAtMs = null;
        if (ended is not { } at) return null;
        // Time must be monotonic; a now earlier than the stamp would wrap the unsigned difference
        // and not refuse.
        var sinceEnd = nowMs - at;
        return sinceEnd < WindowMs ? sinceEnd : null;
    }
}
