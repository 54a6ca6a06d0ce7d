/*
 * Owns the notification-area icon and its native menu, which drive the main window, the dictation
 * session and the settings. The constructor builds the menu once, then subscribes to change events
 * from the session store, microphone permission and selection, settings, app language, updater and
 * pill phase. Each of those events calls Rebuild, which replaces the whole menu on the UI thread
 * instead of editing single items. Build and its helpers are static and read shared state when
 * they run. The session supplies the hook and hands-free flags plus the Perform callback that menu
 * clicks send hotkey events to.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Threading;
using NorneVik.Core;
using NorneVik.Platform;

namespace NorneVik.Ui;

/// The notification-area icon and its menu, rebuilt whenever anything it shows changes.
public sealed class TrayMenu : IDisposable
{
    /// <summary>
    /// Created in the constructor and released in Dispose.
    /// </summary>
    private readonly TrayIcon _icon;
    private readonly DictationSession _session;

    public TrayMenu(DictationSession session)
    {
        _session = session;
        _icon = new TrayIcon
        {
            ToolTipText = Env.DisplayName,
            Icon = LoadIcon(),
            IsVisible = true,
        };
        _icon.Clicked += (_, _) => MainWindowModel.Shared.Show(MainTab.Home);
        // The first build runs on the constructing thread. Every later one goes through Rebuild.
        _icon.Menu = Build(_session.IsHookInstalled, _session.IsRecordingHandsFree, _session.Perform);

        // Most handlers ignore the event arguments, because any change in these sources can alter
        // some label, tick or enabled state.
        SessionStore.Shared.PropertyChanged += (_, _) => Rebuild();
        MicrophonePermission.Shared.PropertyChanged += (_, _) => Rebuild();
        Settings.Shared.AnyChanged += Rebuild;
        AppLanguage.Changed += Rebuild;
        MicrophoneSelection.Shared.PropertyChanged += (_, _) => Rebuild();
        Updater.LabelChanged += Rebuild;
        // A take starting or ending moves the pill's phase, which is when Start/Stop hands-free flips.
        _session.PillState.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PillState.Phase)) Rebuild(); };
    }

    private void Rebuild()
    {
        // Posted because change events can arrive off the UI thread. Each queued rebuild reads
        // state when it runs, so the last one reflects the latest values.
        Dispatcher.UIThread.Post(() =>
        {
            _icon.Menu = Build(_session.IsHookInstalled, _session.IsRecordingHandsFree, _session.Perform);
        });
    }

    /// <summary>
    /// Builds top to bottom: a status line and optional fix, dictation toggles, window items, the
    /// microphone submenu, optional items and settings, an optional update item, help, optional
    /// sign-out, then quit.
    /// </summary>
    internal static NativeMenu Build(bool hookInstalled, bool recordingHandsFree, Action<HotkeyEvent> perform)
    {
        var menu = new NativeMenu();

        // The status line is disabled and only informs. A fix item is added only when both a title
        // and an action come back, so a missing hook shows the status alone.
        var (statusTitle, fixTitle, fixAction) = Status(hookInstalled);
        menu.Add(new NativeMenuItem(statusTitle) { IsEnabled = false });
        if (!string.IsNullOrEmpty(fixTitle) && fixAction != null)
        {
            var fix = new NativeMenuItem(fixTitle);
            fix.Click += (_, _) => fixAction();
            menu.Add(fix);
        }
        menu.Add(new NativeMenuItemSeparator());

        // Only the label depends on recordingHandsFree. A click always sends the same toggle
        // event, and the session decides what it does.
        var handsFree = new NativeMenuItem(L.T(recordingHandsFree ? "menu.handsFree.stop" : "menu.handsFree.start"));
        handsFree.Click += (_, _) => perform(HotkeyEvent.HandsFreeToggle);
        menu.Add(handsFree);

        // The tick shows the stored setting, but a click goes through perform rather than writing
        // the setting directly.
        var translate = new NativeMenuItem(L.T("menu.translate"))
        {
            ToggleType = NativeMenuItemToggleType.CheckBox,
            IsChecked = Settings.Shared.TranslateEnabled,
            IsEnabled = Settings.Shared.TranslateAvailable,
        };
        translate.Click += (_, _) => perform(HotkeyEvent.TranslateToggle);
        menu.Add(translate);
        menu.Add(new NativeMenuItemSeparator());

        var open = new NativeMenuItem(L.T("menu.open %@", Env.DisplayName));
        open.Click += (_, _) => MainWindowModel.Shared.Show(MainTab.Home);
        menu.Add(open);

        var history = new NativeMenuItem(L.T("menu.history"));
        history.Click += (_, _) => MainWindowModel.Shared.Show(MainTab.Home);
        menu.Add(history);
        menu.Add(new NativeMenuItemSeparator());

        menu.Add(new NativeMenuItem(L.T("menu.microphone")) { Menu = MicrophoneMenu() });

        // Added only when BarPresence.Restore yields a value for the stored hidden-until time and
        // the current time. Clicking it clears that time to null.
        if (BarPresence.Restore(Settings.Shared.BarHiddenUntil, DateTimeOffset.Now).HasValue)
        {
            var showNow = new NativeMenuItem(L.T("settings.system.position.showNow"));
            showNow.Click += (_, _) => Settings.Shared.BarHiddenUntil = null;
            menu.Add(showNow);
        }

        var settings = new NativeMenuItem(L.T("menu.settings"));
        settings.Click += (_, _) => MainWindowModel.Shared.OpenSettings(null, null);
        menu.Add(settings);
        menu.Add(new NativeMenuItemSeparator());

        // The update item appears only when an updater exists. Its label switches when the
        // updater's label reports RestartToUpdate.
        var updater = Updater.Current;
        if (updater != null)
        {
            var update = new NativeMenuItem(L.T(
                updater.Label == UpdateModel.MenuLabel.RestartToUpdate
                    ? "menu.restartToUpdate"
                    : "menu.checkForUpdates"));
            update.Click += (_, _) => updater.MenuClicked();
            menu.Add(update);
        }

        menu.Add(new NativeMenuItem(L.T("menu.help")) { Menu = HelpMenu() });
        menu.Add(new NativeMenuItemSeparator());

        var user = SessionStore.Shared.State.User;
        if (user != null && !user.OnboardingCompleted)
        {
            var signOut = new NativeMenuItem(L.T("settings.general.signOut"));
            signOut.Click += (_, _) =>
            {
                // Signing out is awaited before ShowWindow runs, so the window opens only after
                // sign-out has finished.
                Dispatcher.UIThread.Post(async () =>
                {
                    await AccountActions.SignOutAsync();
                    App.ShowWindow(null);
                });
            };
            menu.Add(signOut);
        }

        var quit = new NativeMenuItem(L.T("menu.quit %@", Env.DisplayName));
        quit.Click += (_, _) => App.Quit();
        menu.Add(quit);
        return menu;
    }

    /// <summary>
    /// Returns the first failing condition, in this order: signed out, not entitled, hook missing,
    /// microphone denied, no device, otherwise the hold-to-dictate hint with the current shortcut.
    /// States with nothing to fix return null for both the fix title and the action.
    /// </summary>
    private static (string Title, string Fix, Action FixAction) Status(bool hookInstalled)
    {
        var state = SessionStore.Shared.State;
        if (!state.IsSignedIn)
        {
            Action signIn = MainWindowModel.Shared.ShowEntitlement;
            return (L.T("menu.status.signedOut"), L.T("menu.fix.signIn"), signIn);
        }
        if (!state.CanDictate)
        {
            // A missing gap falls back to InviteCode. For example, a signed-in user with
            // CanDictate false and no gap gets the invite-code status and action text.
            var gap = SessionStore.Shared.Gap.GetValueOrDefault(SessionStore.EntitlementGap.InviteCode);
            Action showEntitlement = MainWindowModel.Shared.ShowEntitlement;
            return (
                EntitlementGapCopy.Status(gap),
                L.T("menu.fix.entitlement %@", EntitlementGapCopy.Action(gap)),
                showEntitlement
            );
        }
        if (!hookInstalled)
            return (L.T("win.menu.status.keyUnavailable"), null, null);

        switch (MicrophonePermission.Shared.Current)
        {
            case MicrophonePermission.Status.Denied:
                Action openSettings = MicrophonePermission.OpenSettings;
                return (L.T("menu.status.microphone"), L.T("menu.fix.microphone"), openSettings);
            case MicrophonePermission.Status.NoDevice:
                return (L.T("win.menu.status.noMicrophone"), null, null);
            default:
                return (
                    L.T("menu.status.holdToDictate %@", Settings.Shared.Dictation.DisplayString()),
                    null,
                    null
                );
        }
    }

    /// <summary>
    /// Builds a radio list where a null TickedUid means the system default is ticked. Every device
    /// row is ticked when its uid equals TickedUid.
    /// </summary>
    internal static NativeMenu MicrophoneMenu()
    {
        var menu = new NativeMenu();
        var selection = MicrophoneSelection.Shared;
        string ticked = selection.TickedUid;

        var systemDefault = selection.SystemDefault;
        string defaultTitle = systemDefault != null
            ? L.T("menu.microphone.systemDefaultNamed %@", systemDefault.Name)
            : L.T("menu.microphone.systemDefault");
        menu.Add(Choice(defaultTitle, ticked == null, () => MicrophoneSelection.Shared.Choose(null)));
        menu.Add(new NativeMenuItemSeparator());

        foreach (var row in selection.MenuRows)
        {
            // Copied into a local so each row's click handler chooses its own device.
            string id = row.Device.Uid;
            menu.Add(Choice(MicrophoneSelection.RowTitle(row), ticked == id, () => MicrophoneSelection.Shared.Choose(id)));
        }

        // A non-null MissingName adds a disabled note naming that device after a separator.
        string missing = selection.Resolved.MissingName;
        if (missing != null)
        {
            menu.Add(new NativeMenuItemSeparator());
            menu.Add(new NativeMenuItem(L.T("mic.fallback %@", missing)) { IsEnabled = false });
        }
        return menu;
    }

    private static NativeMenuItem Choice(string title, bool on, Action pick)
    {
        var item = new NativeMenuItem(title)
        {
            ToggleType = NativeMenuItemToggleType.Radio,
            IsChecked = on,
        };
        item.Click += (_, _) => pick();
        return item;
    }

    private static NativeMenu HelpMenu()
    {
        var menu = new NativeMenu();

        var walkthrough = new NativeMenuItem(L.T("menu.help.walkthrough"));
        walkthrough.Click += (_, _) => OnboardingFlow.Shared.Begin(OnboardingRun.Full, true);
        menu.Add(walkthrough);

        var feedback = new NativeMenuItem(L.T("menu.help.feedback"));
        feedback.Click += (_, _) => MainWindowModel.Shared.OpenFeedback();
        menu.Add(feedback);
        menu.Add(new NativeMenuItemSeparator());

        var reset = new NativeMenuItem(L.T("menu.help.reset"));
        reset.Click += (_, _) => ConfirmReset();
        menu.Add(reset);
        menu.Add(new NativeMenuItemSeparator());

        menu.Add(new NativeMenuItem(L.T("menu.help.version %@", Env.AppVersion)) { IsEnabled = false });
        return menu;
    }

    private static void ConfirmReset()
    {
        // ShowAsync is awaited on the UI thread, and AppReset.Perform runs only when it returns
        // true.
        Dispatcher.UIThread.Post(async () =>
        {
            if (await Alert.ShowAsync(
                    null,
                    AppReset.ConfirmationTitle,
                    AppReset.ConfirmationBody,
                    L.T("reset.confirm"),
                    L.T("common.cancel")))
            {
                AppReset.Perform();
            }
        });
    }

    /// <summary>
    /// Looks for Assets/tray.ico under the app's base directory. A missing file or a load error is
    /// logged and returns null, so the icon is created with no image instead of throwing.
    /// </summary>
    private static WindowIcon LoadIcon()
    {
        const string name = "tray.ico";
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", name);
        try
        {
            if (File.Exists(path))
                return new WindowIcon(path);
            Log.Error("Tray", $"Missing {name}; the tray icon will be blank");
        }
        catch (Exception e)
        {
            Log.Error("Tray", $"Couldn't load the tray icon: {e.Message}");
        }
        return null;
    }

    public void Dispose()
    {
        // Hidden before disposal so the icon leaves the notification area first.
        _icon.IsVisible = false;
        _icon.Dispose();
    }
}
