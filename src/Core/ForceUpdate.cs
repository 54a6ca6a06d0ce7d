using System;
using Avalonia.Threading;

namespace NorneVik.Core;

// The breaking-change gate for when /health reports minVersion: refuse to dictate with a client older
// than the server needs. The decision lives in Flow, a pure state machine: a build that can install
// attempts exactly one install (OnRequired), and an install that dies surfaces the visible notice exactly
// once — repeated dead ends neither re-notify nor restart (OnDeadEnd). ForceUpdate is the wiring: Flow
// plus the app's installer, posted to the UI thread.
/// <summary>
/// Breaking-change gate: when <c>/health</c> reports a minVersion the running build doesn't meet, start
/// an urgent installation and raise a notice if that stalls.
/// </summary>
public sealed class ForceUpdate
{
    /// <summary>
    /// The installer reports a stall through this callback, and it may call it more than once.
    /// </summary>
    public interface IUrgentInstaller { void InstallUrgently(Action<string> deadEnd); }
    public enum NoticeKind { Rebuild, DownloadPage }
    public sealed record Notice(NoticeKind Kind, string? MinVersion);

    /// <summary>
    /// The decision as a state machine:
    /// • a build that can install starts exactly ONE install per run; repeats are no-ops;
    /// • a build that can't install reports the rebuild condition as a notice, throttled by
    ///   `RebuildNoticeInterval`;
    /// • a dead-ended install surfaces the visible notice exactly once per run — subsequent dead ends
    ///   are no-ops.
    /// </summary>
    public sealed class Flow
    {
        public enum State { Idle, Installing, Escalated }
        public enum Step { None, StartInstall, ShowRebuildNotice }

        public static readonly TimeSpan RebuildNoticeInterval = TimeSpan.FromMinutes(30);
        public State Current { get; private set; } = State.Idle;

        public Step OnRequired(bool canInstall, DateTime now)
        {
            if (!canInstall)
            {
                // Only the rebuild path is throttled; the first call always notifies because there
                // is no earlier timestamp.
                if (_lastRebuildNotice is { } last && now - last < RebuildNoticeInterval)
                {
                    return Step.None;
                }
                _lastRebuildNotice = now;
                return Step.ShowRebuildNotice;
            }
            // An install that is running or has escalated is never started again in the same run.
            if (Current != State.Idle)
            {
                return Step.None;
            }
            Current = State.Installing;
            return Step.StartInstall;
        }

        public bool OnDeadEnd()
        {
            // A dead end before any install started, or after escalation, does nothing.
            if (Current != State.Installing)
            {
                return false;
            }
            Current = State.Escalated;
            return true;
        }

        private DateTime? _lastRebuildNotice;
    }

    /// <summary>The app's process-wide instance — one client, one minVersion reading, one install in flight.</summary>
    public static readonly ForceUpdate Shared = new();

    public IUrgentInstaller? Installer { get; set; }
    public bool CanInstall => Installer != null;
    public event Action<Notice>? OnNotice;

    private readonly Flow _flow = new();
    private readonly object _lock = new();
    private string? _minVersion;

    private ForceUpdate() { }

    /// <summary>The <c>minVersion</c> string a <c>/health</c> body reports, or null when it is absent or the body isn't JSON.</summary>
    public static string? ParseMinVersion(byte[] body)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && doc.RootElement.TryGetProperty("minVersion", out var m)
                && m.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                return m.GetString();
            }
        }
        catch (System.Text.Json.JsonException) { }
        return null;
    }

    public void Required(string? minVersion)
    {
        Flow.Step step;
        // The state change happens under the lock, but the installer and the posts run outside it
        // so a synchronous dead end can take the lock again.
        lock (_lock)
        {
            // A null reading keeps the last known version for a later dead-end notice.
            _minVersion = minVersion ?? _minVersion;
            step = _flow.OnRequired(CanInstall, DateTime.UtcNow);
        }

        switch (step)
        {
            case Flow.Step.StartInstall:
                Log.Error("ForceUpdate",
                    $"Server requires client {minVersion ?? "?"}; this is {Env.AppVersion} — installing the update now");
                // A throw while starting is treated as a dead end, so the download-page notice
                // still appears once.
                try { Installer!.InstallUrgently(DeadEnd); }
                catch (Exception e) { DeadEnd("couldn't start: " + e.Message); }
                break;
            case Flow.Step.ShowRebuildNotice:
                Log.Error("ForceUpdate", "Server requires client " + (minVersion ?? "?") + "; this dev build is " + Env.AppVersion);
                Post(new Notice(NoticeKind.Rebuild, minVersion));
                break;
        }
    }

    private void DeadEnd(string reason)
    {
        bool escalated;
        string? minVersion;
        lock (_lock)
        {
            escalated = _flow.OnDeadEnd();
            minVersion = _minVersion;
        }
        if (!escalated)
        {
            return; // already escalated — one notice per run, repeats are silent
        }
        Log.Error("ForceUpdate", "Forced update stuck — " + reason + "; pointing at the download page");
        Post(new Notice(NoticeKind.DownloadPage, minVersion));
    }

    /// <summary>
    /// Handlers always run on the UI thread, whatever thread reported the requirement or the dead
    /// end.
    /// </summary>
    private void Post(Notice notice) => Dispatcher.UIThread.Post(() => OnNotice?.Invoke(notice));
}
