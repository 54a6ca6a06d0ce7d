namespace NorneVik.Core;

/// <summary>
/// Self-healing capture: one device's view goes silent mid-take — Win+H holds the
/// device exclusively for its transcription — and the old answer was a dead reel until the
/// hotkey was pressed again. The stall detector restarts capture instead: first on the
/// active device, and when restarts run out, on the first unused connected device of the
/// fallback ladder, then on the live default device.
/// </summary>
public static class CaptureRecovery
{
    /// <summary>Restart-on-same-device attempts before a handover to another device.</summary>
    public const int RestartsPerTake = 3;

    /// <summary>A device has gone silent: the chunk is running but no buffer has arrived this long.</summary>
    public static readonly TimeSpan StallAfter = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// What to try next: restart the chunk on the active device while restarts remain, else
    /// handover to the first untried fallback-ladder entry that is connected, then to the
    /// live default device, else give up. Uids in <paramref name="triedUids"/> are skipped.
    /// </summary>
    public static Step Next(
        int restartsLeft,
        bool sameDeviceUsable,
        IReadOnlyList<string?> ladder,
        IReadOnlySet<int> tried,
        Func<string, bool> isConnected,
        string? liveDefault,
        IReadOnlySet<string?> triedUids)
    {
        // Same-device restarts come first only while the device is still usable; otherwise fall
        // straight to handover.
        if (restartsLeft > 0 && sameDeviceUsable)
            return new Step(StepKind.Restart);
        // Rungs are taken in ladder order, so the earliest untried connected entry wins. Null
        // entries and uids already tried are skipped.
        for (var rung = 0; rung < ladder.Count; rung++)
        {
            if (tried.Contains(rung)) continue;
            if (ladder[rung] is { } uid && !triedUids.Contains(uid) && isConnected(uid))
                return new Step(StepKind.Handover, rung, uid);
        }
        // The default device comes last and is skipped when its uid was already tried, so a take
        // cannot loop on it.
        if (liveDefault is { } live && !triedUids.Contains(live))
            return new Step(StepKind.Handover, Uid: live);
        return new Step(StepKind.GiveUp);
    }

    /// <summary>
    /// The sweep's silence test: running and quiet for at least <see cref="StallAfter"/>.
    /// </summary>
    public static bool IsStalled(bool running, TimeSpan sinceLastBuffer)
        => running && sinceLastBuffer >= StallAfter;

    /// <summary>
    /// Rung stays -1 when the handover goes to the live default device rather than a ladder entry.
    /// </summary>
    public readonly record struct Step(StepKind Kind, int Rung = -1, string? Uid = null);

    public enum StepKind { Restart, Handover, GiveUp }
}
