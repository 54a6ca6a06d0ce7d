using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using NorneVik.Core;
using NorneVik.Ui;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.SignatureVerifiers;

namespace NorneVik.Platform;

/// <summary>
/// The whole update path. NetSparkle reads the feed (hourly), verifies what
/// it downloads against the Ed25519 key compiled in and stages it; the
/// decisions are UpdateModel's. A staged update installs (replace and
/// relaunch) once the app has been quiet for 5 minutes, or when the person
/// confirms a restart from the tray. Two small public events carry what the
/// chrome needs.
/// </summary>
public sealed class Updater : IDisposable, ForceUpdate.IUrgentInstaller
{
    public const string StableFeed = Env.BuildUpdateFeedUrl + "appcast.xml";
    public const string DogfoodFeed = Env.BuildUpdateFeedUrl + "dogfood/appcast.xml";
    private const string PublicKey = "7TfgtMG1NSiXAhUeJWvV8Lg+8Es4bZfTCNjL72Ct63c=";

    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan QuietBeforeRestart = TimeSpan.FromMinutes(5);

    // The very first run on a computer: an update found this soon after
    // setup installs as soon as it is staged, if the app is quiet.
    private static readonly TimeSpan FreshInstallWindow = TimeSpan.FromMinutes(3);

    // On the forced path: how long after starting the installer this
    // process may still be running before the forced path gives up.
    private static readonly TimeSpan RelaunchGrace = TimeSpan.FromSeconds(45);

    // How long the forced path waits for something to install before
    // giving up.
    private static readonly TimeSpan UrgentFetchDeadline = TimeSpan.FromMinutes(5);

    // Whether the main window is open; set by the app.
    public static Func<bool> WindowIsOpen { get; set; } = () => false;

    public static string FeedFor(bool dogfood) => dogfood ? DogfoodFeed : StableFeed;

    public static Updater? Current { get; private set; }

    public static event Action? LabelChanged;
    public UpdateModel.MenuLabel Label { get { lock (_lock) return UpdateModel.LabelFor(_state); } }

    private readonly object _lock = new();
    private readonly UpdateModel _model = new(null);
    private readonly UpdateModel.State _state = new();
    private readonly Dictionary<string, AppCastItem> _offered = new(); // version → item
    private readonly Dictionary<string, (AppCastItem Item, string Path)> _staged = new();

    // The forced path: a failure ends it through this callback instead of
    // waiting on a button nobody sees.
    private Action<string>? _deadEnd;
    private bool _installing;
    private bool _userConfirmed;
    private Timer? _urgentDeadline;
    private const string QuietRelaunchKey = "updater.quietRelaunchAt";
    private const string AutoInstallsKey = "updater.autoInstalls";
    private const string SilentInstallerArguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
    internal const int MaxAutoInstalls = 3;
    internal static readonly TimeSpan AutoInstallWindow = TimeSpan.FromHours(24);

    private readonly SparkleUpdater _sparkle;
    private readonly Func<bool> _isQuiet;
    private readonly System.Timers.Timer _quietWatch;
    private readonly Timer _hourly;
    private DateTime? _quietSince;
    private readonly DateTime? _freshUntil;

    /// <summary>Set on the first launch on this computer; its presence is
    /// the whole memory.</summary>
    private const string LaunchedBeforeKey = "updater.launchedBefore";

    private Updater(Func<bool> isQuiet, bool freshInstall)
    {
        _isQuiet = isQuiet;
        if (freshInstall)
            _freshUntil = DateTime.UtcNow + FreshInstallWindow;
        _sparkle = new SparkleUpdater(
            FeedFor(ServerFlags.DogfoodUpdates),
            new Ed25519Checker(
                SecurityMode.OnlyVerifySoftwareDownloads,
                publicKey: PublicKey,
                publicKeyFile: "NetSparkle_Ed25519.pub",
                readFileBeingVerifiedInChunks: false,
                chunkSize: 25_600 * 1024))
        {
            // No UI of its own: every prompt is this class's.
            UIFactory = null,
            UserInteractionMode = UserInteractionMode.DownloadNoInstall,
            // Silent Inno Setup arguments.
            CustomInstallerArguments = SilentInstallerArguments,
            RelaunchAfterUpdate = true,
        };

        ServerFlags.DogfoodUpdatesChanged += OnDogfoodChanged;

        _quietWatch = new System.Timers.Timer(TimeSpan.FromSeconds(30).TotalMilliseconds);
        _quietWatch.Elapsed += (_, _) => CheckQuiet();

        _hourly = new Timer(_ => Send(new UpdateModel.Event.CheckDue()),
            null, TimeSpan.FromSeconds(5), CheckInterval);

        // Every detected update is held back here; downloads start only from the model's Download
        // action.
        _sparkle.UpdateDetected += (_, e) => e.NextAction = NextUpdateAction.ProhibitUpdate;
        _sparkle.CloseApplication += App.Quit;

        _sparkle.DownloadFinished += (item, path) =>
        {
            // A missing version is stored under the empty string, matching the key that Ready and
            // Discard use.
            lock (_lock) _staged[item.Version ?? ""] = (item, path);
            Send(new UpdateModel.Event.Ready(item.Version ?? ""));

            // On a fresh install's first run, a staged update installs now
            // if the app is quiet.
            if (_freshUntil is { } until && DateTime.UtcNow < until && _isQuiet())
            {
                Log.Notice("Updater", $"Update {item.Version} staged on a fresh install's first launch — installing the newest now");
                Send(new UpdateModel.Event.QuietTick());
            }
        };
        _sparkle.DownloadHadError += (item, _, e) =>
        {
            Log.Info("Updater", $"Downloading {item.Version} failed: {e.Message}");
            Send(new UpdateModel.Event.DownloadFailed(item.Version ?? ""));
        };
        _sparkle.DownloadedFileIsCorrupt += (item, _) =>
        {
            Log.Error("Updater", $"The downloaded {item.Version} failed its signature check");
            Send(new UpdateModel.Event.DownloadFailed(item.Version ?? ""));
        };
        _sparkle.InstallUpdateFailed += (reason, _) =>
        {
            // Clearing _installing and restarting the quiet clock lets a later quiet spell try the
            // install again.
            lock (_lock) _installing = false;
            _quietWatch.Start();
            DeadEnd($"the installer did not start ({reason})");
            // Returning false tells NetSparkle not to go on after the failure.
            return false;
        };

        _quietWatch.Start();
    }

    public static void StartIfRelease(Func<bool> isQuiet)
    {
        // An empty key turns updating off rather than starting NetSparkle without a key.
        if (PublicKey.Length == 0)
        {
            Log.Error("Updater", "No signing key compiled in; updates are disabled");
            return;
        }
        try
        {
            var firstRunEver = !Defaults.Standard.Has(LaunchedBeforeKey);
            // The key is set before the updater is built, so a crash during start still counts
            // this launch as seen.
            Defaults.Standard.Set(LaunchedBeforeKey, true);
            Current = new Updater(isQuiet, firstRunEver);
            if (firstRunEver)
                Log.Info("Updater", "First launch on this PC: an update found now installs at once");
            Log.Info("Updater", $"Update checks running hourly on the {(ServerFlags.DogfoodUpdates ? "dogfood" : "stable")} channel");
            LabelChanged?.Invoke();
        }
        catch (Exception e)
        {
            Log.Error("Updater", $"Couldn't start the updater: {e.Message}");
        }
    }

    /// <summary>The one user event from the tray menu item.</summary>
    public void MenuClicked() => Send(new UpdateModel.Event.UserClicked());

    /// <summary>
    /// The forced path's entry: this build was refused — fetch the newest
    /// update and install it. If nothing installs within the deadline, the
    /// dead-end callback is told why.
    /// </summary>
    void ForceUpdate.IUrgentInstaller.InstallUrgently(Action<string> deadEnd)
    {
        lock (_lock)
        {
            _deadEnd = deadEnd;
            // One-shot timer; InstallStaged or DeadEnd disposes it, so it fires only if no install
            // has begun by then.
            _urgentDeadline = new Timer(_ =>
            {
                bool installing;
                lock (_lock) installing = _installing;
                if (!installing)
                    DeadEnd($"nothing installed {UrgentFetchDeadline.TotalMinutes:0} minutes after the urgent check");
            }, null, UrgentFetchDeadline, Timeout.InfiniteTimeSpan);
        }
        Log.Notice("Updater", "This build is refused — checking for the newest update to install now");
        Send(new UpdateModel.Event.Forced());
    }

    #region Model wiring

    /// <summary>
    /// Runs on whatever thread an event happens on. Actions run outside the
    /// lock because they can reach back into Send.
    /// </summary>
    private void Send(UpdateModel.Event e)
    {
        List<UpdateModel.Action> actions;
        bool labelChanged;
        // The label is compared before and after Reduce under the same lock, so LabelChanged fires
        // only on a real change.
        lock (_lock)
        {
            var before = UpdateModel.LabelFor(_state);
            actions = _model.Reduce(_state, e);
            labelChanged = UpdateModel.LabelFor(_state) != before;
        }
        if (labelChanged) LabelChanged?.Invoke();
        // Runs outside the lock, because Execute can call Send again and would otherwise act on
        // state that has moved on.
        foreach (var action in actions) Execute(action);
    }

    private void Execute(UpdateModel.Action action)
    {
        switch (action)
        {
            case UpdateModel.Action.StartCheck: CheckAsync(); break;
            case UpdateModel.Action.Download d: StartDownload(d.Version); break;
            case UpdateModel.Action.Discard v: Discard(v.Version); break;
            case UpdateModel.Action.Install i: InstallStaged(i.Version); break;
            case UpdateModel.Action.ConfirmRestart c: ConfirmRestart(c.Version); break;
            case UpdateModel.Action.SayDownloading: Say(L.T("update.downloading.title"), L.T("update.downloading.message"), L.T("update.downloading.ok")); break;
            case UpdateModel.Action.SayUpToDate: Say(L.T("win.update.upToDate.title"), L.T("win.update.upToDate.message \u0025@", Env.AppVersion), L.T("common.ok")); break;
            case UpdateModel.Action.SayCheckFailed: Say(L.T("win.update.checkFailed.title"), L.T("win.update.checkFailed.message"), L.T("common.ok")); break;
            case UpdateModel.Action.NothingToInstall: DeadEnd("the update check found nothing to install"); break;
        }
    }

    private async Task CheckAsync()
    {
        string? newest = null;
        var failed = false;
        try
        {
            // True asks NetSparkle to skip updates the person has marked as skipped.
            var info = await _sparkle.CheckForUpdatesQuietly(true);
            failed = info.Status == UpdateStatus.CouldNotDetermine;
            lock (_lock)
            {
                // Versions that are empty or not above the running build are dropped, so the model
                // never sees a downgrade.
                foreach (var item in info.Updates ?? new List<AppCastItem>())
                {
                    var version = item.Version;
                    if (version == null || version.Length == 0) continue;
                    if (!IsNewerThanRunning(version, Env.AppVersion)) continue;
                    _offered[version] = item;
                    // Dotted compares version strings by dotted parts; the highest one seen wins.
                    if (newest == null || UpdateModel.Dotted(version, newest) > 0) newest = version;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Info("Updater", $"The update check threw: {ex.Message}");
            failed = true;
        }
        if (newest != null) Log.Info("Updater", $"The feed offers {newest}");
        Send(new UpdateModel.Event.FeedSaw(Newest: newest, Failed: failed));
    }

    /// <summary>
    /// Only what ranks above the running build counts: a build ahead of the
    /// feed must never be downgraded to the feed's latest.
    /// </summary>
    internal static bool IsNewerThanRunning(string feedVersion, string running)
        => UpdateModel.Dotted(feedVersion, running) > 0;

    /// <summary>
    /// The automatic-install loop guard's pure core: given the recorded
    /// installs and now, may this one happen? Rolling window; the returned
    /// history includes this install when it is allowed.
    /// </summary>
    internal static (bool Allowed, List<DateTime> History) AutoInstallAllowed(
        IEnumerable<DateTime> made, DateTime now)
    {
        // Keeps only stamps inside the rolling window and not in the future; a clock moved back
        // cannot let old or future stamps block installs forever.
        var recent = made
            .Where(t => now - t < AutoInstallWindow && t <= now)
            .ToList();
        // Example: with MaxAutoInstalls 3 and installs at 1 h, 5 h and 20 h ago, a fourth is
        // refused; once the 20 h stamp is 24 h old, one slot frees again.
        if (recent.Count >= MaxAutoInstalls) return (false, recent);
        recent.Add(now);
        return (true, recent);
    }

    private static bool RecordAutoInstall(DateTime now)
    {
        // The pruned history is written back whether allowed or not, so the stored list never
        // grows past MaxAutoInstalls entries.
        var (allowed, history) = AutoInstallAllowed(AutoInstallsMade(), now);
        Defaults.Standard.Set(AutoInstallsKey,
            history.Select(t => t.ToString("O")).ToArray());
        return allowed;
    }

    private static IEnumerable<DateTime> AutoInstallsMade()
        => (Defaults.Standard.GetStringArray(AutoInstallsKey) ?? Array.Empty<string>())
            .Select(s => DateTime.TryParse(s, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var t)
                ? t : (DateTime?)null)
            .OfType<DateTime>();

    /// <summary>
    /// Whether automatic installs are switched off by their own rule: true
    /// when MaxAutoInstalls landed within AutoInstallWindow.
    /// </summary>
    internal static bool AutoInstallsPaused(IEnumerable<DateTime> made, DateTime now)
        => !AutoInstallAllowed(made, now).Allowed;

    /// <summary>Whether this machine's automatic installs are switched
    /// off by their own rule, right now.</summary>
    public static bool AutomaticInstallsPaused
        => AutoInstallsPaused(AutoInstallsMade(), DateTime.UtcNow);

    public static event Action? AutomaticInstallRefused;

    /// <summary>
    /// After a quiet install: consume the stamp written before installing
    /// and report true if it is less than two minutes old. The stamp is
    /// removed whatever it says.
    /// </summary>
    public static bool TakeQuietRelaunch()
    {
        var raw = Defaults.Standard.GetString(QuietRelaunchKey);
        if (raw == null) return false;
        // The stamp is removed before it is parsed, so a malformed value is also cleared.
        Defaults.Standard.Remove(QuietRelaunchKey);
        return DateTime.TryParse(raw, null,
                   System.Globalization.DateTimeStyles.RoundtripKind, out var at)
               && DateTime.UtcNow - at < TimeSpan.FromMinutes(2);
    }

    private void StartDownload(string version)
    {
        AppCastItem? item;
        lock (_lock) _offered.TryGetValue(version, out item);
        if (item == null)
        {
            Send(new UpdateModel.Event.DownloadFailed(version));
            return;
        }
        // A different item's download is cancelled first, so only one download is in flight at a
        // time.
        if (!_sparkle.IsDownloadingItem(item)) _sparkle.CancelFileDownload();
        Log.Info("Updater", $"Downloading {version}");
        DownloadAsync(item);
    }

    private async Task DownloadAsync(AppCastItem item)
    {
        try { await _sparkle.InitAndBeginDownload(item); }
        catch (Exception e)
        {
            Log.Info("Updater", $"Starting the download of {item.Version} threw: {e.Message}");
            Send(new UpdateModel.Event.DownloadFailed(item.Version ?? ""));
        }
    }

    /// <summary>Something newer is staged: delete this version's staged
    /// file.</summary>
    private void Discard(string version)
    {
        (AppCastItem Item, string Path) staged;
        lock (_lock)
        {
            // Removed under the lock, then deleted outside it, so slow file I/O never holds _lock.
            if (!_staged.Remove(version, out staged)) return;
        }
        try
        {
            File.Delete(staged.Path);
            Log.Info("Updater", $"Deleted the staged {version}: something newer is staged");
        }
        catch (Exception e)
        {
            Log.Info("Updater", $"Couldn't delete the staged {version}: {e.Message}");
        }
    }

    /// <summary>
    /// Asks whether to restart now to take this version; a confirmation is
    /// remembered so the install counts as the person's own.
    /// </summary>
    private void ConfirmRestart(string version)
        => Dispatcher.UIThread.Post(async () =>
        {
            var restart = await Alert.ShowAsync(null,
                    L.T("update.ready.title %@", version),
                    L.T("update.ready.message"),
                    L.T("update.ready.restart"), L.T("update.failed.later"));
            if (restart)
            {
                Log.Notice("Updater", $"Restart to update {version} confirmed from the tray");
                // Set before Confirmed is sent, so the Install action that follows sees it and
                // skips the loop guard.
                lock (_lock) _userConfirmed = true;
            }
            Send(restart
                ? new UpdateModel.Event.Confirmed()
                : (UpdateModel.Event)new UpdateModel.Event.Declined());
        });

    private static void Say(string title, string body, string ok)
        => Dispatcher.UIThread.Post(() => Alert.ShowAsync(null, title, body, ok));

    /// <summary>
    /// Installs a staged version and relaunches. Automatic installs go
    /// through the loop guard; a confirmed restart does not.
    /// </summary>
    private void InstallStaged(string version)
    {
        (AppCastItem, string) staged;
        bool forced;
        bool confirmed;
        lock (_lock)
        {
            // The _installing check and set happen under one lock, so two Install actions racing
            // from different threads start at most one installer.
            if (!_staged.TryGetValue(version, out staged) || _installing) return;
            _installing = true;
            forced = _deadEnd != null;
            _urgentDeadline?.Dispose();
            _urgentDeadline = null;
        }
        // A confirmation is consumed by the first install attempt that reaches here, so it cannot
        // carry over to a later automatic install.
        lock (_lock)
        {
            confirmed = _userConfirmed;
            _userConfirmed = false;
        }
        // A refused automatic install stops the quiet clock; without that, CheckQuiet would keep
        // firing QuietTick and retrying every 30 seconds.
        if (!confirmed && !RecordAutoInstall(DateTime.UtcNow))
        {
            lock (_lock) _installing = false;
            _quietWatch.Stop();
            Log.Error("Updater",
                $"Not installing {version}: {MaxAutoInstalls} automatic installs " +
                $"in the last {AutoInstallWindow.TotalHours:0} h looks like a " +
                "loop; automatic updates are off until then (the tray still updates)");
            AutomaticInstallRefused?.Invoke();
            DeadEnd("automatic installs are paused after too many in a day");
            return;
        }
        Log.Notice("Updater", $"Installing {version} and relaunching");
        // Written before the installer starts so the relaunched process can tell, through
        // TakeQuietRelaunch, that it came back from a quiet install.
        Defaults.Standard.Set(QuietRelaunchKey, DateTime.UtcNow.ToString("O"));
        // An automatic install while the window is open brings the window
        // back after the relaunch.
        if (!confirmed && WindowIsOpen())
            AppReset.MarkShowWindowAfterRelaunch();
        // Stopped so no QuietTick arrives while the installer runs; the failure handlers start it
        // again.
        _quietWatch.Stop();
        InstallAsync(staged.Item1, staged.Item2);

        // If the relaunch works this process is gone before this fires; if
        // it stalled, the forced path still reaches its end.
        if (forced)
            Task.Delay(RelaunchGrace).ContinueWith(_ =>
                DeadEnd($"still running {RelaunchGrace.TotalSeconds:0} s after starting the installer"));
    }

    private async Task InstallAsync(AppCastItem item, string path)
    {
        try
        {
            await _sparkle.InstallUpdate(item, path);
        }
        catch (Exception e)
        {
            lock (_lock) _installing = false;
            Log.Error("Updater", $"Installing {item.Version} threw: {e.Message}");
            DeadEnd($"installing threw: {e.Message}");
        }
    }

    private void DeadEnd(string reason)
    {
        Action<string>? deadEnd;
        lock (_lock)
        {
            // Taking and clearing the callback under the lock means the forced path reports its
            // end at most once, even when the deadline, grace and failure handlers race.
            deadEnd = _deadEnd;
            _deadEnd = null;
            _urgentDeadline?.Dispose();
            _urgentDeadline = null;
        }
        if (deadEnd == null)
        {
            Log.Info("Updater", $"Update step failed off the forced path: {reason}");
            return;
        }
        deadEnd(reason);
    }

    /// <summary>
    /// The quiet clock, sampled every 30 seconds while something is staged:
    /// 5 straight minutes of quiet fires QuietTick; a busy sample resets it.
    /// </summary>
    private void CheckQuiet()
    {
        // The clock runs only while something is staged and no install is under way.
        lock (_lock) if (_state.Ready == null || _installing) return;
        if (!_isQuiet())
        {
            _quietSince = null;
            return;
        }
        _quietSince ??= DateTime.UtcNow;
        // The first quiet sample only starts the clock; QuietTick keeps firing every 30 s once
        // five minutes have passed.
        if (DateTime.UtcNow - _quietSince < QuietBeforeRestart) return;
        Send(new UpdateModel.Event.QuietTick());
    }

    private void OnDogfoodChanged(bool dogfood)
    {
        _sparkle.AppCastUrl = FeedFor(dogfood);
        Log.Info("Updater", $"Update channel is now {(dogfood ? "dogfood" : "stable")}");
    }

    public void Dispose()
    {
        ServerFlags.DogfoodUpdatesChanged -= OnDogfoodChanged;
        _urgentDeadline?.Dispose();
        _hourly.Dispose();
        _quietWatch.Dispose();
        _sparkle.Dispose();
    }

    #endregion
}
