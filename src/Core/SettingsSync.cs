namespace NorneVik.Core;

// ---------------------------------------------------------------------------
// SettingsSync — keeps a signed-in user's preferences the same on every device.
// Never runs while signed out (SessionStore is the single source of truth).
// ---------------------------------------------------------------------------

/// <summary>
/// Keeps a signed-in user's settings identical on every device, through the
/// backend's account settings and build settings scopes.
/// </summary>
/// <remarks>
/// <para>
/// <b>Two fetches at sign-in</b> (<see cref="PullAsync"/>): account settings
/// first, then the build-specific scope. If either fetch came back empty,
/// the values just pulled get one push so the next device inherits them; if
/// the account fetch FAILED, the retry (<see cref="StartAccountRetry"/>)
/// keeps asking until the account answers.
/// </para>
/// <para>
/// <b>Pushes:</b> any Settings change while signed in schedules a 2-second
/// debounce. The build snapshot is always sent; the account snapshot only
/// while the account is writable. No version stamps, no per-field merge:
/// last writer wins.
/// </para>
/// </remarks>
public sealed class SettingsSync
{
    /// <summary>
    /// Process-wide single instance; the private constructor keeps it the only one, so every
    /// subscriber and caller shares one debounce and one retry.
    /// </summary>
    public static readonly SettingsSync Shared = new();

    private static readonly TimeSpan PushDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// One fetch per entry, each after its own wait, so at most three retries, about 12.5 minutes
    /// after the failure in all; after the last one fails the account stays read-only until the
    /// next PullAsync.
    /// </summary>
    private static readonly TimeSpan[] AccountRetryDelays =
    [
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(10),
    ];

    private CancellationTokenSource? _pushCts;
    private Task? _pushTask;
    private CancellationTokenSource? _retryCts;
    private bool _isApplying;
    /// <summary>
    /// Volatile because the retry's UI callback and the push task on the thread pool read and write
    /// it off the thread that ran PullAsync.
    /// </summary>
    private volatile bool _accountWritable;
    private bool _started;

    private SettingsSync()
    {
    }

    /// <summary>Wires change observation — call once, after Settings/Auth exist.</summary>
    public void Start()
    {
        // Subscribing twice would make every Settings change schedule two pushes, each cancelling
        // the other's debounce.
        if (_started)
            return;
        _started = true;
        Settings.Shared.AnyChanged += SchedulePush;
    }

    /// <summary>
    /// Asks the server for both settings scopes and applies what it has —
    /// account first, then the build-specific half. Call once on sign-in.
    /// Never throws.
    /// </summary>
    public async Task PullAsync()
    {
        if (!SessionStore.Shared.State.IsSignedIn)
            return; // nobody signed in — syncing is meaningless

        // Switching accounts (or a fresh sign-in) supersedes any retry left
        // running for a PREVIOUS user.
        CancelRetry();

        // Starts as Failed so that an exception thrown before either assignment is recorded as an
        // unknown state, never as an empty account.
        var account = SyncRules.Fetch.Failed;
        try
        {
            var remote = await ServerClient.Shared.FetchAccountSettingsAsync();
            if (remote is not null)
            {
                // Applied inside Apply so the merge raises no push of the snapshot that was just
                // downloaded.
                Apply(() => remote.Apply(Settings.Shared));
                account = SyncRules.Fetch.Found;
            }
            else
            {
                account = SyncRules.Fetch.Empty;
            }
        }
        catch (Exception e)
        {
            Log.Error("SettingsSync", $"Couldn't fetch account settings: {e.Message}");
        }

        // The build fetch runs even when the account fetch failed; its result alone can still
        // trigger a seed.
        var build = SyncRules.Fetch.Failed;
        try
        {
            var remote = await ServerClient.Shared.FetchSettingsAsync();
            if (remote is not null)
            {
                Apply(() => remote.Apply(Settings.Shared));
                build = SyncRules.Fetch.Found;
            }
            else
            {
                build = SyncRules.Fetch.Empty;
            }
        }
        catch (Exception e)
        {
            Log.Error("SettingsSync", $"Couldn't fetch settings: {e.Message}");
        }

        var plan = SyncRules.AfterPull(account, build);
        // Set only after both fetches, so a push scheduled during the pull cannot write the
        // account scope before its state is known.
        _accountWritable = plan.AccountWritable;
        Log.Info("SettingsSync", $"Pulled settings — account {account}, build {build}");

        // Seed only on a CERTAIN empty: a fetch that FAILED must never be
        // mistaken for an empty scope. The seed gets a debounced push.
        if (plan.Seed)
        {
            // Routed through the debounce rather than pushed directly, so local edits made in the
            // next 2 seconds join the same upload.
            SchedulePush();
        }

        // A failed ACCOUNT fetch may be transient (server just restarted, DNS
        // blip at login) — retry until the account answers.
        if (account == SyncRules.Fetch.Failed)
        {
            // Started after the seed decision, so the seed push goes out with the account still
            // read-only and carries only the build snapshot.
            StartAccountRetry();
        }
    }

    /// <summary>
    /// Writes into Settings while Settings.AnyChanged must NOT schedule a
    /// sync push round-trip — merging a remote snapshot must not upload the
    /// very same snapshot straight back.
    /// </summary>
    private void Apply(Action write)
    {
        // The flag is a plain bool with no counter, so Apply calls must not nest: the inner
        // finally would clear it early.
        _isApplying = true;
        try { write(); }
        finally { _isApplying = false; }
    }

    /// <summary>
    /// Re-attempts the account fetch after the 30s / 2 / 10 min schedule.
    /// A found account is adopted when nothing local changed since the
    /// failure; otherwise (local changes, or no account yet) a push is
    /// scheduled. Either way the account becomes writable.
    /// </summary>
    private void StartAccountRetry()
    {
        // Captured in a local so a later CancelRetry, which nulls _retryCts, still cancels this
        // loop through the token it holds.
        var cts = new CancellationTokenSource();
        _retryCts = cts;
        // Taken at failure time on the calling thread; the retry compares against it to tell
        // whether the user edited account settings meanwhile.
        var before = AccountJson();

        _ = Task.Run(async () =>
        {
            foreach (var delay in AccountRetryDelays)
            {
                try { await Task.Delay(delay, cts.Token); }
                catch (TaskCanceledException) { return; }

                // Sign-out does not necessarily cancel this loop, so the session is checked again
                // after every wait.
                if (!SessionStore.Shared.State.IsSignedIn) return;

                AccountSettingsSnapshot? remote;
                try { remote = await ServerClient.Shared.FetchAccountSettingsAsync(); }
                catch (Exception e)
                {
                    Log.Error("SettingsSync", $"Account settings retry failed: {e.Message}");
                    // A failed retry fetch moves on to the next, longer delay; after the last
                    // delay the task ends quietly.
                    continue;
                }

                // Marshal back to the UI thread — Settings.AnyChanged must
                // fire there — and never BLOCK it.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Checked again on the UI thread because a sign-in or account switch may have
                    // cancelled this retry while the callback was queued.
                    if (cts.IsCancellationRequested) return;
                    var action = SyncRules.OnAccountRetry(
                        remote is not null,
                        AccountJson() != before);
                    // Set before the action so that the push scheduled by Seed or PushLocal
                    // includes the account snapshot.
                    _accountWritable = true;
                    Log.Info("SettingsSync", $"Account settings retry succeeded — {action}");
                    switch (action)
                    {
                        case SyncRules.RetryAction.Adopt:
                            // remote is non-null here because OnAccountRetry returns Adopt only
                            // when found was true.
                            Apply(() => remote!.Apply(Settings.Shared));
                            break;
                        case SyncRules.RetryAction.Seed:
                            SchedulePush();
                            break;
                        case SyncRules.RetryAction.PushLocal:
                            SchedulePush();
                            break;
                    }
                });
                // Any answer, found or empty, ends the schedule; only exceptions lead to another
                // attempt.
                return;
            }
        });
    }

    private void CancelRetry()
    {
        _retryCts?.Cancel();
        _retryCts = null;
    }

    /// <summary>A snapshot of this machine's account scope as JSON — the
    /// "unchanged local" probe compares it before and after the retry
    /// window.</summary>
    private static string AccountJson() =>
        System.Text.Json.JsonSerializer.Serialize(new AccountSettingsSnapshot(Settings.Shared), Json.Options);

    private void SchedulePush()
    {
        // Changes made while a remote snapshot is being merged, or while signed out, never reach
        // the server.
        if (_isApplying || !SessionStore.Shared.State.IsSignedIn)
            return;
        // Restarts the debounce: a burst of edits yields one push, 2 seconds after the last of
        // them.
        _pushCts?.Cancel();
        var cts = new CancellationTokenSource();
        _pushCts = cts;
        _pushTask = Task.Run(async () =>
        {
            try { await Task.Delay(PushDelay, cts.Token); }
            catch (TaskCanceledException) { return; }
            // Reads Settings when the push starts, not when it was scheduled, so the push carries
            // the latest values.
            await PushAsync();
        });
    }

    /// <summary>
    /// Sends this machine's settings to the server: the account snapshot on
    /// its own scope (only while the account is writable — see PullAsync),
    /// then the build snapshot (always). Each write is independent: a failed
    /// account write does not stop the build write. Never throws.
    /// </summary>
    public async Task PushAsync()
    {
        // Checked again here because the session can end during the debounce.
        if (!SessionStore.Shared.State.IsSignedIn)
            return;

        // Both snapshots are taken before the first await, so the account and build payloads
        // describe the same moment.
        var buildSnapshot = new SettingsSnapshot(Settings.Shared);
        var accountSnapshot = new AccountSettingsSnapshot(Settings.Shared);

        if (_accountWritable)
        {
            try { await ServerClient.Shared.SaveAccountSettingsAsync(accountSnapshot); }
            catch (Exception e)
            {
                Log.Error("SettingsSync", $"Couldn't save account settings: {e.Message}");
            }
        }

        try { await ServerClient.Shared.SaveSettingsAsync(buildSnapshot); }
        catch (Exception e)
        {
            Log.Error("SettingsSync", $"Couldn't save settings: {e.Message}");
        }
    }

    /// <summary>
    /// Forgets the previous account's settings on this machine: drops any
    /// pending push and running retry, makes the account scope read-only,
    /// and runs <paramref name="reset"/> without scheduling a push.
    /// </summary>
    public void ForgetAccount(Action reset)
    {
        // Order matters: the push and the retry are stopped and the account made read-only before
        // reset runs, so nothing from the previous account is uploaded.
        DiscardPendingPush();
        CancelRetry();
        _accountWritable = false;
        // reset runs inside Apply, so the values it writes raise no push.
        Apply(reset);
    }

    /// <summary>Drops a scheduled-but-unsent push — for state that must never
    /// leave this device: the previous account's settings at sign-out, or a
    /// startup reset.</summary>
    public void DiscardPendingPush()
    {
        _pushCts?.Cancel();
        _pushCts = null;
    }

    /// <summary>
    /// Whether a scheduled push is pending AND still wanted — not
    /// completed and not DISCARDED (<see cref="DiscardPendingPush"/>).
    /// </summary>
    public bool HasPendingPush =>
        _pushCts is { IsCancellationRequested: false } && _pushTask is { IsCompleted: false };

    /// <summary>
    /// Pushes settings NOW when a push is pending, skipping the remainder of
    /// its debounce — best-effort, bounded to 3 seconds. For "restart to
    /// apply", so a push still inside its debounce is not lost.
    /// </summary>
    public async Task FlushAsync()
    {
        if (!HasPendingPush)
            return;
        // Cancelling the debounce ends the pending task without pushing, and the push below takes
        // its place; a push already past its debounce can therefore run twice.
        _pushCts?.Cancel(); // drop the debounce the push task is still inside
        _pushCts = null;
        // Waits at most 3 seconds; if the timeout wins, the push keeps running in the background.
        // The push and the wait run off the caller's thread, so a UI thread blocking on this at exit
        // is not waited on by them.
        await Task.WhenAny(Task.Run(PushAsync), Task.Delay(TimeSpan.FromSeconds(3))).ConfigureAwait(false);
    }
}

/// <summary>
/// Pure decision rules extracted from <see cref="SettingsSync"/> so they are
/// testable without a server.
/// </summary>
public static class SyncRules
{
    /// <summary>A fetch's outcome, sharper than found/not-found: a certain empty
    /// means the server has nothing yet (seeding allowed), a failure means
    /// the state is UNKNOWN (seeding is not — a transient network error must
    /// never write empty over a real account).</summary>
    public enum Fetch { Found, Empty, Failed }

    /// <summary>What a sign-in pull obliges afterwards: whether to seed the
    /// server, and whether the account scope may be written.</summary>
    public readonly record struct PullPlan(bool Seed, bool AccountWritable);

    /// <summary>
    /// The two-fetch decision: an account fetch that FAILED must never be
    /// confused with an EMPTY account. <c>Seed</c> fires on a certain miss in
    /// either fetch; the account scope becomes writable only on a CERTAIN
    /// answer about it.
    /// </summary>
    public static PullPlan AfterPull(Fetch account, Fetch build) =>
        new(Seed: account == Fetch.Empty || build == Fetch.Empty,
            AccountWritable: account != Fetch.Failed);

    /// <summary>What a successful retry does with its fetched account snapshot.</summary>
    public enum RetryAction
    {
        /// <summary>The account exists and this machine changed nothing local
        /// since the failure: apply the account snapshot.</summary>
        Adopt,
        /// <summary>The account exists but local settings changed during the
        /// retry window: keep the local keys, schedule the debounced push.</summary>
        PushLocal,
        /// <summary>The account does not exist: seed it from this machine.</summary>
        Seed,
    }

    /// <summary>
    /// <see cref="RetryAction"/> for a retry's two facts — the fetch found
    /// an account, and the "unchanged local" probe (compared in JSON space
    /// in the app).
    /// </summary>
    public static RetryAction OnAccountRetry(bool found, bool localChangedSinceFailure) =>
        found
            ? (localChangedSinceFailure ? RetryAction.PushLocal : RetryAction.Adopt)
            : RetryAction.Seed;
}
