using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using NorneVik.Core;
using NorneVik.Localization;
using NorneVik.Platform;
using NorneVik.Ui;

namespace NorneVik;

public class App : Application
{
    /// <summary>
    /// Set once in Startup and never reassigned, so it is only valid after framework
    /// initialization; read earlier, it is still null despite the null! initializer.
    /// </summary>
    public static NorneVik.Core.DictationSession Session { get; private set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        Palette.FollowTheme(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The app lives in the tray, so closing the window must not end the process;
            // only <see cref="Quit"/> does.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Exit is the only place OnExit runs, and Quit reaches it by shutting the lifetime
            // down rather than calling it directly.
            desktop.Exit += (_, _) => OnExit();
            Startup();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private void Startup()
    {
        Log.Info("App", $"Launching {Env.AppVersion} (release)");

        Diagnostics.Shared.StartObservingCrashes();
        UiThreadWatchdog.Shared.Start(Diagnostics.Shared.InstallId);
        // Runs before the session starts, so audio left lowered by a previous process that ended
        // abruptly is brought back first.
        AudioDucking.RecoverStranded();
        // A second launch (or a deep link) forwards its argument to this running instance.
        UrlProtocol.Register();
        // The callback arrives off the UI thread, so handling is posted to the dispatcher before
        // any window is touched.
        UrlProtocol.ListenForOtherInstances(message => Dispatcher.UIThread.Post(() =>
        {
            HandleForwarded(message);
        }));
        MainWindowModel.WindowRequested = () => ShowWindow();

        // Every Session callback is wired before Start so that no request raised during startup is
        // dropped.
        Session = new NorneVik.Core.DictationSession();
        Session.OnRequestWindow = tab => ShowWindow(tab);
        // Posted because the entitlement request can arrive on a background thread.
        Session.OnRequestEntitlement = () =>
            Dispatcher.UIThread.Post(MainWindowModel.Shared.ShowEntitlement);
        Session.OnOpenPlace = place => Dispatcher.UIThread.Post(() =>
        {
            // Places without a section of their own open General; only SpokenLanguages adds a
            // focus target.
            var section = place switch
            {
                DetailPlace.Shortcuts => SettingsSection.Shortcuts,
                DetailPlace.Plans => SettingsSection.Plans,
                DetailPlace.Account => SettingsSection.Account,
                _ => SettingsSection.General,
            };
            MainWindowModel.Shared.OpenSettings(
                section,
                place == DetailPlace.SpokenLanguages ? SettingsFocus.SpokenLanguages : null);
        });
        // Posted to the UI thread: the request can arrive on a background thread.
        Session.OnShowSuggestionsCard = entryId =>
            Dispatcher.UIThread.Post(() => MainWindowModel.Shared.ShowSuggestionsCard(entryId));
        Session.Start();
        // Only logs the first dictation-key collision and its suggestion; nothing is changed here.
        if (ShortcutCollisions.FirstDictationAdvice() is (var slot, var advice))
            Log.Notice("Shortcuts",
                $"dictation key {Settings.Shared.Dictation[slot].DisplayString} collides " +
                $"({advice.Collision.Claim.Id}, {advice.Collision.Severity}); " +
                $"suggesting {advice.Suggestion?.DisplayString ?? "nothing"}");

        _tray = new TrayMenu(Session);
        OnboardingFlow.Shared.RequestWindow += () => ShowWindow(MainTab.Home);
        ForceUpdate.Shared.OnNotice += ShowForcedUpdateNotice;
        SettingsSync.Shared.Start();
        LearningSidebar.Shared.Start();
        CoachData.Shared.Start();
        Updater.StartIfRelease(
            isQuiet: () => Session is { } s && (HookCore.SinceLastInput() < AwayAfter ? s.IsQuiet : s.IsIdle));
        // Read from the updater's thread, which is why the field is volatile.
        Updater.WindowIsOpen = () => _windowOpen;
        ForceUpdate.Shared.Installer = NorneVik.Platform.Updater.Current;

        // A quiet restart after an automatic update suppresses the walkthrough for this launch.
        var quiet = NorneVik.Platform.Updater.TakeQuietRelaunch();
        // Fire-and-forget: sign-in may retry for a long time and must not hold up the rest of
        // startup.
        _ = RestoreSessionAsync(quiet);
        _ = Diagnostics.Shared.ReportPendingHangsAsync();
        _ = Diagnostics.Shared.ReportLaunchHealthAsync();

        // A login start stays in the tray.
        if (AppReset.TakeShowWindowAfterRelaunch() || (!quiet && !StartedAtLogin()))
            ShowWindow(MainTab.Home);
    }

    private static bool StartedAtLogin() =>
        Environment.GetCommandLineArgs().Any(a =>
            string.Equals(a, "--startup", StringComparison.OrdinalIgnoreCase));

    /// <summary>How long without input before the user counts as away.</summary>
    private static readonly TimeSpan AwayAfter =
        TimeSpan.FromMinutes(5);

    /// <summary>The page a build that fell behind sends its user to.</summary>
    public static readonly Uri DownloadPage = new(Env.SiteUrl, "download");

    private static void ShowForcedUpdateNotice(ForceUpdate.Notice notice) =>
        PostAfterShowing(() => ShowForcedUpdateAlert(notice));

    /// <summary>Brings the window up first, then runs the action after it on the UI thread.</summary>
    private static void PostAfterShowing(Action action)
    {
        ShowWindow();
        // Posted after ShowWindow's own post, so the window exists by the time the action runs.
        Dispatcher.UIThread.Post(action);
    }

    private static void ShowForcedUpdateAlert(ForceUpdate.Notice notice)
    {
        if (notice.Kind == ForceUpdate.NoticeKind.Rebuild)
        {
            Alert.ShowAsync(_window!, L.T("update.required.title"),
                L.T("update.required.message %@", (object?)notice.MinVersion ?? L.T("update.required.newerVersion")),
                L.T("common.ok"));
            return;
        }
        Alert.ShowAsync(_window!, L.T("update.failed.title"), L.T("update.failed.message"),
            L.T("update.failed.openDownloadPage"), L.T("update.failed.later"))
            .ContinueWith(t => { if (t.Result) SignInPage.OpenUrl(DownloadPage); },
                TaskScheduler.FromCurrentSynchronizationContext());
    }

    private static TrayMenu? _tray;

    private static MainWindow? _window;

    /// <summary>Whether the main window is on screen; kept current by the window's visibility changes.</summary>
    private static volatile bool _windowOpen;

    private static void OnExit()
    {
        AudioDucking.Shared.RestoreNow(TimeSpan.FromSeconds(1));
        // Blocks so pending settings reach storage before the process ends.
        SettingsSync.Shared.FlushAsync().GetAwaiter().GetResult();
        Session?.ReleaseSystemSurfaces();
        _tray?.Dispose();
    }

    /// <summary>
    /// The one quit path: shuts the desktop lifetime down on the UI thread, which raises
    /// <c>Exit</c> and so runs <see cref="OnExit"/>.
    /// </summary>
    public static void Quit()
    {
        if (Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return;
        Dispatcher.UIThread.Post(() => desktop.Shutdown());
    }

    public static void ShowWindow(MainTab? tab = null)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // A hidden or closed window is replaced, never reshown; each new window gets its own
            // visibility handlers.
            if (_window is not { IsVisible: true })
            {
                _window = new MainWindow();
                _window.PropertyChanged += (_, e) =>
                {
                    if (e.Property == Visual.IsVisibleProperty)
                        _windowOpen = e.GetNewValue<bool>();
                };
                // Closed is handled too, since a close might not raise a visibility change.
                _window.Closed += (_, _) => _windowOpen = false;
                if (Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
                    d.MainWindow = _window;
            }
            _window.ShowAt(tab);
        });
    }

    /// <summary>Handles a string forwarded by another launch: a sign-in callback is passed on
    /// and brings the window forward; anything else opens the window on its home tab.</summary>
    private static void HandleForwarded(string message)
    {
        // Only an absolute URI the sign-in handler accepts counts as a callback; anything else,
        // null included in effect, opens Home.
        if (Uri.TryCreate(message, UriKind.Absolute, out var uri) &&
            AppleSignIn.HandleCallback(uri))
        {
            _window?.Activate();
            return;
        }
        ShowWindow(MainTab.Home);
    }

    /// <summary>
    /// Restores the stored session, retrying the refresh until it signs in or the token is
    /// known to be gone; without a token the sign-in gate is shown. Once signed in, pulls
    /// settings and terms, then resumes or begins the walkthrough unless this was a quiet
    /// relaunch.
    /// </summary>
    private static async Task RestoreSessionAsync(bool quiet)
    {
        // Taken before any early return, so the note is consumed even when the sign-in gate is
        // shown.
        var relaunchNote = OnboardingFlow.TakeRelaunchNote();
        if (SessionStore.Shared.TokenKnownAbsent)
        {
            Log.Info("App", "No stored session; showing the sign-in gate");
            SignInGate.Shared.Begin();
            return;
        }
        // Retries without limit; the wait grows 2, 4, 6 … seconds and stays at 30 from the
        // fifteenth attempt on.
        for (var attempt = 0; ; attempt++)
        {
            await SessionStore.Shared.RefreshAsync();
            if (SessionStore.Shared.State.IsSignedIn) break;
            // A refresh can find the token gone, which ends retrying and falls back to the sign-in
            // gate.
            if (SessionStore.Shared.TokenKnownAbsent) { SignInGate.Shared.Begin(); return; }
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 * (attempt + 1))));
        }
        // Before the walkthrough, so it sees the server-stored settings.
        await SettingsSync.Shared.PullAsync();
        await TermStore.Shared.RefreshAsync();
        if (quiet)
        {
            Log.Info("App", "Relaunched by an automatic update; no walkthrough this launch");
            return;
        }
        // Without a user after sign-in, no walkthrough is started or resumed.
        if (SessionStore.Shared.State.User is { } auth)
        {
            // A note from before a relaunch resumes the walkthrough where it stopped rather than
            // deciding anew.
            if (relaunchNote is not null)
                OnboardingFlow.Shared.Resume(relaunchNote);
            else
                OnboardingFlow.Shared.BeginIfNeeded(auth);
        }
    }
}
