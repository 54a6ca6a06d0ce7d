using NorneVik.Platform;

namespace NorneVik.Core;

/// <summary>
/// The timing state behind one hold-the-key dictation: taps, the
/// brief wait that decides whether a release was a phantom, and the
/// per-take grace value. Decisions only — the recorder, the card and
/// the audio live in <see cref="Session"/>.
/// </summary>
public sealed class HoldKey
{
    /// <summary>Where the dictation lifecycle sits.</summary>
    public enum Phase
    {
        Idle,
        Starting,
        RecordingHold,
        RecordingHandsFree,
        Transcribing
    }

    private readonly ReleaseGrace _grace;
    private DateTimeOffset? _releaseSeenAt;
    private int _graceGeneration;

    public HoldKey(ReleaseGrace? grace = null)
    {
        _grace = grace ?? new ReleaseGrace(ReleaseGrace.DefaultsStore.Shared,
                                           () => ServerFlags.ReleaseGraceMs);
    }

    /// <summary>The last dictation shortcut's release-grace state.</summary>
    public ReleaseGrace Grace => _grace;

    /// <summary>
    /// Incremented on every new grace wait and on manual
    /// <see cref="CancelGrace"/>. Cleanup only proceeds when the delayed
    /// task carries the latest generation.
    /// </summary>
    public int GraceGeneration => _graceGeneration;

    /// <summary>The wait actually spent on the take in flight.</summary>
    public int GraceWaitMs { get; private set; }

    /// <summary>What the last press of the dictation shortcut was judged to be.</summary>
    public ReleaseGrace.Press LastPress { get; private set; } = ReleaseGrace.Press.Fresh;

    /// <summary>The gap recorded with <see cref="LastPress"/>.</summary>
    public int LastPhantomGapMs => LastPress.GapMs;

    /// <summary>
    /// What <see cref="LastPress"/> is about: the grace key of the last
    /// press whose shortcut had one.
    /// </summary>
    public string? LastPressedKey { get; private set; }

    /// <summary>
    /// The shortcut of the hold dictation in progress, or null when
    /// the take was not hold-the-key or turned hands-free.
    /// </summary>
    public string? TakeKey { get; private set; }

    /// <summary>
    /// The grace spent on the take in progress — reports must describe
    /// the decisions that shape this take, and the value must not
    /// outlive it.
    /// </summary>
    public int TakeGraceMs { get; private set; }

    /// <summary>
    /// What Session should do about the dictation shortcut.
    /// </summary>
    public enum Action
    {
        /// <summary>Nothing for Session to do.</summary>
        None,
        /// <summary>
        /// Press while idle or transcribing: take the press and start
        /// recording.
        /// </summary>
        StartHold,
        /// <summary>
        /// Press while a hands-free take records: finish it.
        /// </summary>
        FinishHandsFree,
        /// <summary>
        /// Release of the key recording: start the bounded wait that
        /// decides, so a press arriving in it is seen first.
        /// </summary>
        BeginGrace,
        /// <summary>
        /// The shortcut's grace says no wait: TakeGraceMs is 0 and
        /// Session finishes.
        /// </summary>
        FinishNow,
        /// <summary>
        /// Press during the grace wait: the release was a phantom, the
        /// wait ends and recording goes on.
        /// </summary>
        PhantomRelease,
        /// <summary>
        /// Release still landing while the microphone starts: the
        /// pending start is abandoned.
        /// </summary>
        AbandonStart,
        /// <summary>
        /// Resync while idle or transcribing: start a new dictation.
        /// </summary>
        ResyncStart,
        /// <summary>
        /// Resync while a dictation is starting or recording: ignored.
        /// </summary>
        ResyncIgnored
    }

    /// <summary>
    /// The Session event pump rule: what the shortcut means given
    /// where the dictation lifecycle sits.
    /// </summary>
    public Action OnDictate(HotkeyEvent e, Phase phase, DateTimeOffset now,
                            Shortcut? shortcut = null)
    {
        switch (e)
        {
            case HotkeyEvent.DictateDown:
                switch (phase)
                {
                    case Phase.Idle:
                    case Phase.Transcribing:
                        NotePress(shortcut, now, inWait: false);
                        return Action.StartHold;
                    case Phase.RecordingHold:
                        // Only a press that arrives while a release is waiting on its grace counts
                        // as a phantom; with no wait open the press is ignored, so a second press
                        // during a hold never restarts the take.
                        if (_releaseSeenAt is not { } released)
                        {
                            return Action.None;
                        }
                        NotePress(shortcut, now, inWait: true);
                        // A press in the wait caught the release; keep
                        // the gap since that release.
                        if (LastPress.Kind == ReleaseGrace.PressKind.Fresh)
                        {
                            LastPress = new ReleaseGrace.Press(
                                ReleaseGrace.PressKind.Caught,
                                Math.Max(0, (int)(now - released).TotalMilliseconds));
                        }
                        // Cancelling bumps the generation, so the delayed task of this wait finds
                        // a stale number in GraceExpired and leaves the take recording.
                        CancelGrace();
                        return Action.PhantomRelease;
                    case Phase.RecordingHandsFree:
                        return Action.FinishHandsFree;
                }
                break;
            case HotkeyEvent.DictateUp:
                switch (phase)
                {
                    case Phase.RecordingHold:
                        // The grace key decides how long we wait; a
                        // shortcut without one finishes at once.
                        {
                            // The release's own shortcut wins; otherwise the key remembered at
                            // BeginTake decides, and with neither the take finishes at once.
                            var graceKey = shortcut?.GraceKey ?? TakeKey;
                            var wait = graceKey == null
                                ? 0
                                : _grace.Released(graceKey, now);
                            // A wait of zero or less means no grace applies, and TakeGraceMs is
                            // reset so the report does not claim a wait that never happened.
                            if (wait <= 0)
                            {
                                TakeGraceMs = 0;
                                return Action.FinishNow;
                            }
                            // The release time opens the wait: a later DictateDown measures its
                            // gap from it, and GraceExpired closes only while it is set.
                            _releaseSeenAt = now;
                            // Each new wait gets its own generation, and Session must hand this
                            // value to the delayed task so only that task can close this wait.
                            _graceGeneration++;
                            GraceWaitMs = wait;
                            return Action.BeginGrace;
                        }
                    case Phase.Starting:
                        return Action.AbandonStart;
                }
                break;
            case HotkeyEvent.DictateResync:
                switch (phase)
                {
                    case Phase.Idle:
                    case Phase.Transcribing:
                        return Action.ResyncStart;
                    case Phase.Starting:
                    case Phase.RecordingHold:
                    case Phase.RecordingHandsFree:
                        return Action.ResyncIgnored;
                }
                break;
        }
        return Action.None;
    }

    private void NotePress(Shortcut? shortcut, DateTimeOffset now, bool inWait)
    {
        var key = shortcut?.GraceKey;
        // A shortcut with no grace key resets LastPress but keeps LastPressedKey, which continues
        // to name the last press that had a key.
        if (key == null)
        {
            LastPress = ReleaseGrace.Press.Fresh;
            return;
        }
        LastPressedKey = key;
        LastPress = _grace.Pressed(key, now, inWait);
    }

    /// <summary>
    /// Close the wait when its task fires. Only the grace that
    /// opened this wait counts, so a cancelled wait that wakes late
    /// cannot close one that came after it.
    /// </summary>
    public bool GraceExpired(int generation)
    {
        // A null release time means the wait was already closed or cancelled; a different
        // generation means a newer wait or a cancel came after the task was scheduled.
        if (_releaseSeenAt is null || generation != _graceGeneration)
        {
            return false;
        }
        _releaseSeenAt = null;
        // The grace becomes part of the take only once the wait has run to its end; a phantom
        // release leaves TakeGraceMs unchanged.
        TakeGraceMs = GraceWaitMs;
        return true;
    }

    /// <summary>
    /// End the current grace wait; a wait task still pending finds a
    /// newer generation and does nothing.
    /// </summary>
    public void CancelGrace()
    {
        _releaseSeenAt = null;
        _graceGeneration++;
    }

    /// <summary>Remember which shortcut the take in flight belongs to.</summary>
    public void BeginTake(bool hold)
    {
        // The take inherits the key of the last keyed press, which may belong to an earlier press
        // if this one had no grace key.
        TakeKey = hold ? LastPressedKey : null;
        TakeGraceMs = 0;
    }

    /// <summary>
    /// The take turned hands-free after recording began: reports must
    /// judge it as the plain hotkey take it became, not as a failed hold.
    /// </summary>
    public void PromotedToHandsFree()
    {
        // Cancelling first stops any pending wait from finishing the take that is now hands-free.
        CancelGrace();
        TakeKey = null;
    }

    /// <summary>
    /// The remembered take key and its grace for the report, or null
    /// when the finishing dictation was no hold or has no take key.
    /// </summary>
    public (string ShortcutId, int WaitedMs)? FinishingTake(bool hold)
    {
        return hold && TakeKey is { } id ? (id, TakeGraceMs) : null;
    }

    /// <summary>What a take's grace story reports, named by shortcut.</summary>
    public ReleaseGrace.Report ReportFor((string ShortcutId, int WaitedMs) take)
    {
        return _grace.ReportFor(take.ShortcutId, take.WaitedMs);
    }
}
