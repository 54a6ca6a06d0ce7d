namespace NorneVik.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The pure reducer for NorneVik's automatic update flow.
///
/// It knows nothing about the update framework, files or the UI: the shell turns
/// framework events into <see cref="Event"/>s and hands back the
/// <see cref="Action"/>s it gets. Because that is the whole boundary, the state
/// machine is unit-testable with simple sequences of events and no fakes.
///
/// "Ready" is the handoff between the two drivers. Exactly one version is
/// staged at a time; whichever path lands on it acts on it, and both the
/// automatic path and the forced path treat it identically.
/// </summary>
public sealed class UpdateModel
{
    /// <summary>
    /// Why a check was requested. At most one waits in
    /// <see cref="State.Pending"/> and it is consumed when the check's feed is seen.
    /// </summary>
    public enum Trigger { Quiet, User, Forced }

    /// <summary>
    /// An input to the reducer.
    /// </summary>
    public abstract record Event
    {
        /// <summary>A check is due.</summary>
        public sealed record CheckDue : Event;

        /// <summary>The framework reported a check: a feed seen, or the outcome of one.</summary>
        public sealed record FeedSaw(string Newest, bool Failed = false) : Event;

        /// <summary>A version was downloaded and validated.</summary>
        public sealed record Ready(string Version) : Event;

        /// <summary>A download did not complete.</summary>
        public sealed record DownloadFailed(string Version) : Event;

        /// <summary>The user asked. Meaning depends on what is already staged.</summary>
        public sealed record UserClicked : Event;

        /// <summary>The quiet channel. Only acted on when <see cref="StagedKind.Ready"/>.</summary>
        public sealed record QuietTick : Event;

        /// <summary>A forced install was requested. Install the newest available without asking.</summary>
        public sealed record Forced : Event;

        /// <summary>The user confirmed the restart prompt.</summary>
        public sealed record Confirmed : Event;

        /// <summary>The user declined the restart prompt.</summary>
        public sealed record Declined : Event;
    }

    /// <summary>
    /// An effect for the shell to carry out.
    /// </summary>
    public abstract record Action
    {
        /// <summary>Start a check now. Emitted only when none is running.</summary>
        public sealed record StartCheck : Action;

        /// <summary>Fetch exactly this version, and only this one.</summary>
        public sealed record Download(string Version) : Action;

        /// <summary>Remove a staged version. Safe to emit for something already gone.</summary>
        public sealed record Discard(string Version) : Action;

        /// <summary>Replace the running version with this one.</summary>
        public sealed record Install(string Version) : Action;

        /// <summary>Opt-in prompt. Never the silent default.</summary>
        public sealed record ConfirmRestart(string Version) : Action;

        /// <summary>"Downloading...".</summary>
        public sealed record SayDownloading : Action;

        /// <summary>"You are up to date".</summary>
        public sealed record SayUpToDate : Action;

        /// <summary>"Update check failed".</summary>
        public sealed record SayCheckFailed : Action;

        /// <summary>A forced install found nothing to install.</summary>
        public sealed record NothingToInstall : Action;
    }

    // Structural equality and ToString so a transition test can assert on the value.
    public readonly record struct Staged(StagedKind Kind, string? Version)
    {
        public static readonly Staged None = new(StagedKind.None, null);
        /// <summary>
        /// Downloading and Ready always carry a version. Only None has a null one.
        /// </summary>
        public static Staged Downloading(string v) => new(StagedKind.Downloading, v);
        public static Staged Ready(string v) => new(StagedKind.Ready, v);
    }

    /// <summary>
    /// All mutable state of the machine: single-threaded bookkeeping, changed
    /// only by <see cref="Reduce"/>.
    /// </summary>
    public sealed class State
    {
        /// <summary>
        /// The version downloaded and staged, which the next
        /// <see cref="Action.Install"/> installs.
        /// </summary>
        public string? Ready { get; set; }

        /// <summary>
        /// The download in flight, if any. One at a time, always the newest
        /// wanted: a newer version replaces it rather than queueing.
        /// </summary>
        public string? Fetching { get; set; }

        /// <summary>
        /// The newest version the feed has offered. This is what
        /// <see cref="Action.Download"/> fetches.
        /// </summary>
        public string? NewestKnown { get; set; }

        /// <summary>
        /// Versions whose download failed. They are not fetched again unless the
        /// caller asks to retry.
        /// </summary>
        public HashSet<string> Unreachable { get; } = new HashSet<string>();

        /// <summary>
        /// The guard against overlapping checks.
        /// </summary>
        public bool Checking { get; set; }

        /// <summary>
        /// Why the running check was requested; consumed when its feed is seen.
        /// </summary>
        public Trigger? Pending { get; set; }

        /// <summary>Install as soon as the fetch in flight lands, and whether a forced install was requested.</summary>
        public bool InstallWhenReady { get; set; }
        /// <summary>
        /// Makes the next Ready or DownloadFailed install without a prompt.
        /// </summary>
        public bool IsForced { get; set; }

        /// <summary>
        /// Tracks whether a user's click is waiting on a check result or on a download, so it gets
        /// exactly one answer.
        /// </summary>
        public Waiting UserWaiting { get; set; } = Waiting.No;

        /// <summary>A restart prompt is on screen and not yet answered, so it is not asked twice.</summary>
        public bool Confirming { get; set; }

        /// <summary>What the menu should currently be showing.</summary>
        public Staged Staged => Fetching is string f ? Staged.Downloading(f)
                              : Ready is string r ? Staged.Ready(r)
                              : Staged.None;
    }

    public enum StagedKind { None, Downloading, Ready }

    /// <summary>
    /// Whether someone is waiting on an answer about this check, and may be
    /// waiting on a download it started. A quiet check never sets this: nobody
    /// asked it anything.
    /// </summary>
    public enum Waiting { No, ForCheck, ForDownload }

    /// <summary>
    /// What the update item reads as. There are exactly two things it can do
    /// (check, or restart into what is staged).
    /// </summary>
    public enum MenuLabel { CheckForUpdates, RestartToUpdate }

    /// <summary>
    /// Only a staged, fully downloaded version shows the restart label. While downloading, the item
    /// still reads as a check.
    /// </summary>
    public static MenuLabel LabelFor(State state) => state.Staged.Kind == StagedKind.Ready ? MenuLabel.RestartToUpdate : MenuLabel.CheckForUpdates;

    private readonly Func<string, string, int> _compare;

    /// <summary>
    /// The caller's own comparison, so the reducer's branching can be
    /// exercised without real releases. Defaults to <see cref="Dotted"/>.
    /// </summary>
    public UpdateModel(Func<string, string, int>? compare = null) => _compare = compare ?? Dotted;

    /// <summary>
    /// Numeric, not string ordering (0.0.10.0 must beat 0.0.9.0); a missing or
    /// non-numeric component is 0. Negative when <paramref name="a"/> is the older.
    /// </summary>
    public static int Dotted(string a, string b)
    {
        var pa = a.Split('.');
        var pb = b.Split('.');
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var x = i < pa.Length && int.TryParse(pa[i], out var n) ? n : 0;
            var y = i < pb.Length && int.TryParse(pb[i], out var m) ? m : 0;
            // The result is the first differing component's CompareTo, so only its sign carries
            // meaning.
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    /// <summary>
    /// Whether <paramref name="a"/> is newer than <paramref name="b"/>. Any
    /// version is newer than none; none is never newer.
    /// </summary>
    private bool Newer(string? a, string? b) => a != null && (b == null || _compare(a, b) > 0);

    /// <summary>
    /// Records the newest version seen.
    /// </summary>
    private void RaiseNewest(State s, string v)
    {
        // An older or equal feed never lowers NewestKnown, so the target only moves forward.
        if (Newer(v, s.NewestKnown)) s.NewestKnown = v;
    }

    /// <summary>
    /// The one door to <see cref="Action.StartCheck"/>, so the guard cannot be
    /// forgotten at a call site.
    /// </summary>
    private static List<Action> RequestCheck(State s)
    {
        // A request made while a check runs emits nothing. The caller's Pending or UserWaiting is
        // still recorded and is answered when the running check's feed arrives.
        if (s.Checking) return new List<Action>();
        s.Checking = true;
        return new List<Action>(1) { new Action.StartCheck() };
    }

    /// <summary>
    /// The version worth fetching, or null. Nothing that is not newer than
    /// what is staged, and an unreachable one only when the caller asks to
    /// retry or nothing is staged yet.
    /// </summary>
    private string? Target(State s, bool retry)
    {
        var v = s.NewestKnown;
        if (!Newer(v, s.Ready)) return null;
        // The v! is non-null here because Newer returned true only for a non-null v.
        if (!retry && s.Ready != null && s.Unreachable.Contains(v!)) return null;
        return v;
    }

    /// <summary>
    /// At most one in flight, always the wanted thing. A newer version replaces
    /// what is being fetched rather than queueing behind it.
    /// </summary>
    private void Fetch(State s, string? target, List<Action> actions)
    {
        // An equal or older target is ignored, so a repeated feed never issues a second download
        // of what is already in flight, and a newer one replaces it.
        if (target == null || !Newer(target, s.Fetching)) return;
        s.Fetching = target;
        actions.Add(new Action.Download(target));
    }

    public List<Action> Reduce(State s, Event e)
    {
        switch (e)
        {
            case Event.CheckDue:
                return RequestCheck(s);

            // Fetches what the feed offered, then answers whoever requested the check.
            case Event.FeedSaw f:
                s.Checking = false;
                RaiseNewest(s, f.Newest);
                var waiting = s.Pending;
                s.Pending = null;
                var actions = new List<Action>();
                // The retry flag is true for a feed nobody asked about, or when nothing is staged.
                // A pending trigger with something already staged skips versions marked
                // unreachable, so it acts on the staged copy instead of refetching a failed one.
                Fetch(s, Target(s, !waiting.HasValue || s.Ready == null), actions);
                switch (waiting)
                {
                    // The prompt names the version being fetched if there is one, otherwise the
                    // staged one. Confirming is set so that a second click or a quiet tick asks
                    // nothing more.
                    case Trigger.User when s.Ready != null: s.Confirming = true; actions.Add(new Action.ConfirmRestart(s.Fetching ?? s.Ready)); break;
                    // If a newer fetch has just started, the quiet install is dropped rather than
                    // installing a version that is about to be superseded.
                    case Trigger.Quiet when s.Fetching == null && s.Ready != null: actions.Add(new Action.Install(s.Ready!)); break;
                    // While a fetch runs, nothing is emitted here. IsForced makes the later Ready
                    // or DownloadFailed do the install.
                    case Trigger.Forced when s.Fetching == null: actions.Add(s.Ready != null ? new Action.Install(s.Ready!) : new Action.NothingToInstall()); s.IsForced = false; break;
                }
                if (s.UserWaiting == Waiting.ForCheck)
                {
                    // A check that started a download keeps the user waiting until Ready or
                    // DownloadFailed answers them.
                    if (s.Fetching != null) { s.UserWaiting = Waiting.ForDownload; actions.Add(new Action.SayDownloading()); }
                    else
                    {
                        s.UserWaiting = Waiting.No;
                        // Failed is only consulted when nothing is being fetched.
                        actions.Add(f.Failed ? new Action.SayCheckFailed() : new Action.SayUpToDate());
                    }
                }
                return actions;

            case Event.Ready r:
            {
                var v = r.Version;
                var acts = new List<Action>();
                // Fetching is cleared only when this is the download in flight. A late Ready for a
                // replaced download leaves the newer fetch running.
                if (s.Fetching == v) s.Fetching = null;
                // A successful download clears any earlier failure mark for the same version.
                s.Unreachable.Remove(v);
                RaiseNewest(s, v);

                // Older than or the same as what is staged: not installed, and a
                // different copy is discarded.
                if (s.Ready != null && !Newer(v, s.Ready))
                {
                    // When the version equals the staged one, no Discard is emitted, since that
                    // would remove the staged copy itself.
                    if (v != s.Ready) acts.Add(new Action.Discard(v));
                    return acts;
                }

                // Newer: supersede anything staged, then fetch on, or act as if
                // it has just finished.
                if (s.Ready is string old) acts.Add(new Action.Discard(old));
                s.Ready = v;
                // Retry is false here, so a newer version that already failed is not fetched again
                // right after staging.
                Fetch(s, Target(s, false), acts);
                // Installing or prompting waits until the newest wanted version lands, or until
                // its download fails.
                if (s.Fetching != null) return acts;

                if ((s.IsForced || s.InstallWhenReady))
                {
                    s.InstallWhenReady = false;
                    s.IsForced = false;
                    acts.Add(new Action.Install(v));
                }
                else if (s.UserWaiting != Waiting.No && !s.Confirming)
                {
                    s.UserWaiting = Waiting.No;
                    s.Confirming = true;
                    acts.Add(new Action.ConfirmRestart(v));
                }
                return acts;
            }

            case Event.DownloadFailed d:
                // A failure reported for a download that has since been replaced changes nothing.
                if (s.Fetching != d.Version) return new List<Action>();
                s.Fetching = null;
                s.Unreachable.Add(d.Version);

                // An install already decided on still goes ahead with whatever
                // is staged.
                var fails = new List<Action>();
                if (s.IsForced || s.InstallWhenReady)
                {
                    s.InstallWhenReady = false;
                    // With nothing staged, a forced request ends in NothingToInstall. A confirmed
                    // restart whose fetch failed ends in SayCheckFailed.
                    fails.Add(s.Ready != null ? new Action.Install(s.Ready) : !s.IsForced ? new Action.SayCheckFailed() : new Action.NothingToInstall());
                    s.IsForced = false;
                }
                else if (s.UserWaiting != Waiting.No)
                {
                    s.UserWaiting = Waiting.No;
                    // If something is staged from before, the prompt is still a
                    // fair thing to ask in its own right.
                    if (s.Ready != null && !s.Confirming)
                    {
                        s.Confirming = true;
                        fails.Add(new Action.ConfirmRestart(s.Ready));
                    }
                    else if (s.Ready == null)
                    {
                        fails.Add(new Action.SayCheckFailed());
                    }
                }
                return fails;

            case Event.UserClicked:
                // A prompt is open, or the check for it is already running:
                // a second press asks nothing new.
                if (s.Confirming || s.Pending == Trigger.User) return new List<Action>();
                switch (s.Staged.Kind)
                {
                    // Already fetching: just say so.
                    case StagedKind.Downloading:
                        s.UserWaiting = Waiting.ForDownload;
                        return new List<Action>(1) { new Action.SayDownloading() };
                    case StagedKind.Ready:
                        s.Pending = Trigger.User;
                        // A fresh click with something staged cancels an earlier confirmation
                        // still waiting on a fetch, so the new check's prompt decides.
                        s.InstallWhenReady = false;
                        return RequestCheck(s);
                    default:
                        // A check for an earlier press is still being answered.
                        if (s.UserWaiting != Waiting.No) return new List<Action>();
                        s.UserWaiting = Waiting.ForCheck;
                        return RequestCheck(s);
                }

            case Event.QuietTick:
                // Only a staged version is installed quietly, and only while
                // nothing else is pending or being confirmed.
                if (s.Staged.Kind != StagedKind.Ready || s.Pending != null || s.Confirming) return new List<Action>();
                s.Pending = Trigger.Quiet;
                return RequestCheck(s);

            case Event.Forced:
                var forcedAlreadyPending = s.IsForced;
                s.IsForced = true;
                // While downloading, setting IsForced is enough, because the download's outcome
                // triggers the install.
                if (s.Staged.Kind == StagedKind.Downloading) return new List<Action>();
                // A repeated forced request while the first one's check is still running adds nothing.
                if (forcedAlreadyPending && s.Pending == Trigger.Forced) return new List<Action>();
                s.Pending = Trigger.Forced;
                return RequestCheck(s);

            case Event.Confirmed:
                s.Confirming = false;
                // Something is being fetched: the install waits for its outcome (Ready or DownloadFailed).
                if (s.Fetching != null) { s.InstallWhenReady = true; return new List<Action>(); }
                // Confirming with nothing staged and nothing fetching emits nothing.
                return s.Ready is string ready ? new List<Action>(1) { new Action.Install(ready) } : new List<Action>();

            case Event.Declined:
                s.Confirming = false;
                // Declining also cancels an install that was waiting on a fetch in flight.
                s.InstallWhenReady = false;
                return new List<Action>();

            default:
                return new List<Action>();
        }
    }
}
