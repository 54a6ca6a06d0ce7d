/*
 * Builds the content of one Settings page for the section given at construction and rebuilds the
 * whole page whenever something it shows may have changed. Build picks one page builder per
 * section, and every page is assembled from FrameKit rows and groups that read the shared
 * settings, session, shortcut and microphone objects directly. Clicks change those shared objects
 * or this class's own fields, then call Build again so the page reflects the new state. The
 * account page keeps its edit and confirm state in static fields, so that state outlives both
 * rebuilds and the instance itself. Password changes and new recovery codes run as async server
 * calls that set a busy flag and rebuild before and after the call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;
using NorneVik.Platform;
using static NorneVik.Ui.Frame;

namespace NorneVik.Ui;

// The Settings pages, one per sidebar entry.
/// <summary>Renders a settings section into a host.</summary>
public sealed class SettingsSectionBody : UserControl
{
    /// <summary>
    /// Fixed for the life of the control; Build switches on it every time it runs.
    /// </summary>
    private readonly SettingsSection _section;
    /// <summary>
    /// A private-use character that no translation should contain, so it can be put into a
    /// localized sentence and then split on to find where a control belongs.
    /// </summary>
    private const string Slot = "\uE000";

    /// <summary>
    /// Build runs once here so the control has content before it is attached, and
    /// FrameKit.RebuildOn is handed Build together with the shared stores whose changes the page
    /// shows.
    /// </summary>
    public SettingsSectionBody(SettingsSection section)
    {
        _section = section;
        Build();
        FrameKit.RebuildOn(this, Build, Settings.Shared, SessionStore.Shared, ShortcutCapture.Shared, MicrophonePermission.Shared, MicrophoneSelection.Shared);
        AttachedToVisualTree += (_, _) =>
        {
            // The language subscription is added on attach and removed on detach, so a detached
            // page holds no handler and is not rebuilt. The General page also asks the microphone
            // selection to refresh its device list on each attach.
            AppLanguage.Changed += OnLanguageChanged;
            if (_section == SettingsSection.General) MicrophoneSelection.Shared.DevicesDidChange();
        };
        DetachedFromVisualTree += (_, _) => AppLanguage.Changed -= OnLanguageChanged;
    }

    /// <summary>
    /// Post queues Build on the UI thread, so the rebuild runs there whichever thread raised
    /// AppLanguage.Changed.
    /// </summary>
    private void OnLanguageChanged() => Avalonia.Threading.Dispatcher.UIThread.Post(Build);

    /// <summary>
    /// Replaces Content wholesale, so controls and typed text not saved in fields are lost on each
    /// call. This is why the account editing state is kept in fields.
    /// </summary>
    private void Build()
    {
        VerticalAlignment = VerticalAlignment.Top;
        // Any section value not listed falls through to the Privacy page.
        Content = _section switch
        {
            SettingsSection.General => General(),
            SettingsSection.System => SystemSection(),
            SettingsSection.Coach => Coach(),
            SettingsSection.Shortcuts => Shortcuts(),
            SettingsSection.Experimental => Experimental(),
            SettingsSection.Account => Account(),
            SettingsSection.Plans => Plans(),
            _ => Privacy(),
        };
    }

    /// <summary>
    /// A vertical stack used as each page's outer container. The default spacing is 16, and pages
    /// whose groups carry their own notes pass 0.
    /// </summary>
    private static StackPanel Column(double spacing = 16) => new() { Spacing = spacing };

    /// <summary>
    /// Returns a banner only when the session store holds a non-empty error message. Null and the
    /// empty string both give null, so callers can test the result with a pattern.
    /// </summary>
    private static Control? SessionError()
    {
        string? message = SessionStore.Shared.LastError;
        return message is { Length: > 0 } ? Widgets.ErrorBanner(message) : null;
    }

    /// <summary>The privacy-policy button the other sections use too.</summary>
    private static Control PolicyLink(double left = 4) => WithMargin(
        FrameKit.LinkButton(L.T("settings.feedback.privacyPolicy"), () => SignInPage.OpenUrl(Env.PrivacyUrl), 12),
        new Thickness(left, 10, 0, 0));

    /// <summary>
    /// Left alignment is set along with the margin so the wrapped control keeps its natural width
    /// and does not stretch across the column.
    /// </summary>
    private static T WithMargin<T>(T control, Thickness margin) where T : Control
    {
        control.Margin = margin;
        control.HorizontalAlignment = HorizontalAlignment.Left;
        return control;
    }

    private Control General()
    {
        var s = Settings.Shared;

        // The localized sentence is built with Slot in place of the shortcut and then split at its
        // first occurrence. For a template of the form "Hold %@ to dictate" this gives "Hold " and
        // " to dictate".
        var hold = L.T("win.settings.general.howTo.hold %@", Slot).Split(Slot, 2, StringSplitOptions.None);
        // The trimmed head and tail go to Widgets.Sentence with the dictation shortcut between
        // them. If the translation has no placeholder, the split gives one part and the tail is
        // empty.
        Control shortcutRow = FrameKit.Row(L.T("settings.general.shortcut.title"), null,
            FrameKit.Button(L.T("frame.settings.change"), () => MainWindowModel.Shared.SettingsSection = SettingsSection.Shortcuts,
                                                          FrameKit.ButtonKind.Soft, compact: false),
            Widgets.Sentence(hold[0].TrimEnd(), s.Dictation, emphasized: true, tail: hold.Length > 1 ? hold[1].TrimStart() : ""));
        // With no preferred languages the subtitle describes automatic detection, passed the count
        // 3, and no chips are shown. Otherwise the chips list the chosen order, and Build is
        // passed in so the row can rebuild after an edit.
        Control languagesRow = FrameKit.Row(L.T("settings.dictation.languages.title"),
            s.PreferredLanguages.Count == 0 ? L.T("settings.dictation.languages.auto %lld", 3) : L.T("settings.dictation.languages.ordered"),
            Dress(LanguagePicker.AddMenu(Build)),
            s.PreferredLanguages.Count > 0 ? LanguagePicker.Chips(Build) : null);

        Control tipsRow = FrameKit.Row(L.T("settings.general.showTips.title"), L.T("settings.general.showTips.detail"),
            FrameKit.Switch(s.ShowTips, on => Settings.Shared.ShowTips = on, L.T("settings.general.showTips.title"), true));

        // The languages row is wrapped by FocusRing.Around, unlike the other rows of the group.
        return Column().With(c => c.Children.Add(FrameKit.GroupOf(shortcutRow, Microphone(), FocusRing.Around(languagesRow), AppLanguageRow(), tipsRow)));
    }

    /// <summary>Gives a ComboBox picker the small pill look.</summary>
    private static Control Dress(Control picker)
    {
        // Only a ComboBox is restyled; any other control is returned unchanged.
        if (picker is ComboBox box)
        {
            box.Background = Brushes.White;
            box.BorderBrush = Frame.Line;
            box.CornerRadius = new CornerRadius(8);
            box.FontSize = 13;
            box.Padding = new Thickness(11, 6);
            box.MinHeight = 0;
        }
        return picker;
    }

    private Control Microphone()
    {
        var selection = MicrophoneSelection.Shared;
        // MenuRows is read once, so the options and their labels below use the same snapshot.
        var rows = selection.MenuRows;

        var options = new List<string?> { null }; // nil = follow the Windows default
        // Device ids follow the leading null entry in menu order.
        options.AddRange(rows.Select(r => r.Device.Uid));
        // Labels: null shows the system default, with its name when one is known; an id no longer
        // among the rows shows the raw id instead of failing.
        var picker = FrameKit.Select(options, selection.TickedUid, id =>
        {
            if (id is null)
            {
                return selection.SystemDefault is { } d ? L.T("settings.general.microphone.systemDefaultNamed %@", d.Name)
                    : L.T("settings.general.microphone.systemDefault");
            }
            var row = rows.FirstOrDefault(r => r.Device.Uid == id);
            return row is null ? id : MicrophoneSelection.RowTitle(row);
        }, id => selection.Choose(id), maxWidth: 240);

        // When the resolved device reports a missing name, the subtitle warns that a fallback is
        // in use.
        string? warning = selection.Resolved.MissingName is { } miss ? L.T("mic.fallback %@", miss) : null;

        Control? permissionNote = null;
        var status = MicrophonePermission.Shared.Current;
        // A note appears for every status except Granted. Denied gets its own text and a link to
        // open the system settings; any other non-granted status shows the not-found text without
        // a link.
        if (status != MicrophonePermission.Status.Granted)
        {
            var note = new StackPanel { Spacing = 6 };
            note.Children.Add(new TextBlock
            {
                Text = status == MicrophonePermission.Status.Denied ? L.T("win.settings.general.microphone.denied") : L.T("win.settings.general.microphone.notFound"),
                FontSize = 12, Foreground = Frame.Danger, TextWrapping = TextWrapping.Wrap,
            });
            if (status == MicrophonePermission.Status.Denied)
                note.Children.Add(WithMargin(FrameKit.LinkButton(L.T("win.settings.general.microphone.openSettings"), MicrophonePermission.OpenSettings, 12), new Thickness(0)));
            permissionNote = note;
        }

        return FrameKit.Row(L.T("settings.general.microphone.title"), warning, picker, permissionNote);
    }

    private Control AppLanguageRow()
    {
        var pending = AppLanguage.PendingRestart;
        // The null option stands for following the system language and is listed before the
        // supported codes.
        var options = new List<string?> { null };
        options.AddRange(AppLanguage.Supported);
        var picker = FrameKit.Select<string?>(
            options,
            AppLanguage.Chosen,
            code => code is null ? L.T("settings.language.systemDefault") : AppLanguage.Name(code),
            code => LanguageChoice.Choose(code, TopLevel.GetTopLevel(this) as Window),
            maxWidth: 170);

        Control trailing = picker;
        // While a restart is pending, a restart button sits to the left of the picker and the
        // subtitle names the app.
        if (pending)
        {
            trailing = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { FrameKit.Button(L.T("language.restart.now"), AppReset.Relaunch, FrameKit.ButtonKind.Soft, compact: false), picker },
            };
        }

        return FrameKit.Row(L.T("settings.general.appLanguage.title"),
                            pending ? L.T("settings.language.pending %@", Env.DisplayName) : null,
                            trailing);
    }

    private static Control SystemSection()
    {
        var s = Settings.Shared;

        // The launch switch changes the system login item first and then records the choice in
        // Settings, so the two are set from the same click.
        Control launchRow = FrameKit.Row(L.T("settings.general.launchAtLogin.title"), L.T("win.settings.general.launchAtLogin.subtitle %@", Env.DisplayName),
            FrameKit.Switch(LaunchAtLogin.IsEnabled, on => { LaunchAtLogin.SetEnabled(on); Settings.Shared.LaunchAtLogin = on; },
                L.T("settings.general.launchAtLogin.title"), true));

        // The taskbar setting is stored before TaskbarPresence.Apply runs, so Apply reads the new
        // value.
        Control taskbarRow = FrameKit.Row(L.T("win.settings.general.showInTaskbar.title"), L.T("win.settings.general.showInTaskbar.subtitle"),
            FrameKit.Switch(s.ShowTaskbarIcon, on => { Settings.Shared.ShowTaskbarIcon = on; TaskbarPresence.Apply(); },
                            L.T("win.settings.general.showInTaskbar.title"), true));

        // BarPresence.Restore is given the stored hide time and the current time. The row shows a
        // hidden-until line only when it returns a value.
        var hiddenUntil = BarPresence.Restore(s.BarHiddenUntil, DateTimeOffset.Now);
        Control? hiddenRow = hiddenUntil is { } until ? new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            Children =
            {
                new TextBlock { Text = L.T("settings.system.position.hiddenUntil %@", until.ToString("t", L.Culture)), Foreground = Palette.Secondary },
                FrameKit.Button(L.T("settings.system.position.showNow"), () => Settings.Shared.BarHiddenUntil = null,
                                FrameKit.ButtonKind.Soft, compact: true),
            },
        } : null;
        Control positionRow = FrameKit.Row(L.T("settings.system.position.title"), L.T("settings.system.position.detail"),
            new BarPositionPicker(minutesRow: false, Frame.Accent), hiddenRow);

        // The subtitle text depends on whether quieting is currently on.
        Control quietRow = FrameKit.Row(L.T("win.settings.general.quietAudio.title"),
            s.QuietOtherAudio ? L.T("win.settings.general.quietAudio.on %@", Env.DisplayName) : L.T("win.settings.general.quietAudio.off"),
            FrameKit.Switch(s.QuietOtherAudio, on => Settings.Shared.QuietOtherAudio = on, L.T("win.settings.general.quietAudio.title"), true));

        Control pointerRow = FrameKit.Row(L.T("settings.general.pointerMic.title"), L.T("settings.general.pointerMic.detail"),
            FrameKit.Switch(s.PointerMic, on => Settings.Shared.PointerMic = on, L.T("settings.general.pointerMic.title"), true));

        return FrameKit.GroupOf(launchRow, taskbarRow, positionRow, quietRow, pointerRow);
    }

    // ── Progress feedback ──────────────────────────────────────────────

    private static Control Coach()
    {
        var settings = Settings.Shared;
        // The coaching switch always comes first, and the display and dwell rows are added only
        // while coaching is on.
        var rows = new List<Control>
        {
            FrameKit.Row(L.T("settings.coach.tips.title"), L.T("settings.coach.tips.detail"),
                FrameKit.Switch(settings.Coaching, on => Settings.Shared.Coaching = on,
                                L.T("settings.coach.tips.title"), true)),
        };
        if (settings.Coaching)
        {
            rows.Add(FrameKit.Row(L.T("settings.coach.display.title"), CoachDisplayInfo.Blurb(settings.CoachDisplay),
                FrameKit.Select(CoachDisplayInfo.All, settings.CoachDisplay, CoachDisplayInfo.Title,
                                d => Settings.Shared.CoachDisplay = d, maxWidth: 150)));
            // Dwell seconds depend on both the dwell choice and the current display mode, so
            // changing the display changes these labels on the next rebuild. The cast to int drops
            // any fraction.
            rows.Add(FrameKit.Row(L.T("settings.coach.dwell.title"),
                CoachDwellInfo.Blurb(settings.CoachDwell, settings.CoachDisplay),
                FrameKit.Select(CoachDwellInfo.All, settings.CoachDwell,
                    d => L.T("settings.coach.dwell.option %@ %lld", CoachDwellInfo.Title(d), (int)CoachDwellInfo.Seconds(d, settings.CoachDisplay)),
                    d => Settings.Shared.CoachDwell = d, maxWidth: 170)));
        }
        // The progress-score switch is shown whether or not coaching is on.
        rows.Add(FrameKit.Row(L.T("settings.coach.level.title"), L.T("settings.coach.level.detail"),
            FrameKit.Switch(settings.ProgressScores, on => Settings.Shared.ProgressScores = on,
                            L.T("settings.coach.level.title"), true)));

        // The notes and the policy link follow the group directly, hence no column spacing.
        return Column(0).With(c =>
        {
            c.Children.Add(FrameKit.GroupOf(rows));
            c.Children.Add(FrameKit.GroupNote(L.T("settings.feedback.privacyNote"), "\uE72E"));
            c.Children.Add(FrameKit.GroupNote(L.T("win.settings.feedback.progressNote"), "\uE72E"));
            c.Children.Add(PolicyLink(24));
        });
    }

    // ── Shortcuts ──────────────────────────────────────────────────────

    private string? _conflict;

    private Control Shortcuts()
    {
        // Shared by every slot and warning on the page: it records the message and rebuilds so the
        // banner appears.
        void setConflict(string message) { _conflict = message; Build(); }

        var rows = new List<Control>();
        var canTranslate = Settings.Shared.TranslateAvailable;
        foreach (var binding in ShortcutBindingInfo.SettingsCases)
        {
            Control slots = ShortcutSlots.Build(binding, setConflict);
            // When translation is unavailable, the translate binding's slots are dimmed and
            // disabled, and a link opens General with focus on spoken languages. The continue
            // skips the collision warnings for that row.
            if (binding == ShortcutBinding.ToggleTranslate && !canTranslate)
            {
                slots.IsEnabled = false;
                slots.Opacity = 0.45;
                var link = FrameKit.LinkButton(TranslateWording.TooltipLink, () =>
                    MainWindowModel.Shared.OpenSettings(SettingsSection.General, SettingsFocus.SpokenLanguages), 12);
                link.HorizontalAlignment = HorizontalAlignment.Left;
                rows.Add(FrameKit.Row(ShortcutBindingInfo.Title(binding),
                    TranslateWording.TooltipDetail(available: false, on: false),
                    slots,
                    link));
                continue;
            }
            // Collision warnings are materialized once so they can be counted and added in order;
            // an empty list adds no stack to the row.
            var warnings = CollisionWarning.For(binding, setConflict).ToList();
            Control? warningStack = null;
            if (warnings.Count > 0)
            {
                var stack = new StackPanel { Spacing = 6 };
                foreach (var w in warnings) stack.Children.Add(w);
                warningStack = stack;
            }
            rows.Add(FrameKit.Row(ShortcutBindingInfo.Title(binding), Subtitle(binding), slots, warningStack));
        }

        return Column(12).With(c =>
        {
            c.Children.Add(FrameKit.GroupOf(rows));
            // The translate-target group is shown only when translation is available.
            if (canTranslate) c.Children.Add(FrameKit.GroupOf(
                FrameKit.Row(L.T("shortcuts.translateInto.title"), L.T("shortcuts.translateInto.detail"),
                    // Pinned to English: there is no second target.
                    FrameKit.Select(new[] { "en" }, "en", _ => L.T("shortcuts.translateInto.english"), _ => { }, maxWidth: 150))));
            // Both the stored conflict and the capture rejection show as banners, and both can
            // appear at once.
            if (_conflict is { Length: > 0 }) c.Children.Add(Widgets.ErrorBanner(_conflict));
            if (ShortcutCapture.Shared.Rejection is { Length: > 0 } rejection) c.Children.Add(Widgets.ErrorBanner(rejection));
            // The warning appears if any current shortcut of any listed binding swallows plain
            // typing.
            if (ShortcutBindingInfo.SettingsCases.SelectMany(ShortcutBindingInfo.Current).Any(s => s.SwallowsPlainTyping))
                c.Children.Add(FrameKit.GroupNote(L.T("shortcuts.warning.noModifier"), "\uE7BA"));
            c.Children.Add(new TextBlock
            {
                Text = L.T("win.shortcuts.help %@ %@ %lld", ModifierKey.ByKeyCode[ModifierKey.RightControl].Label,
                    new Shortcut.MouseChord(3, 32, ModifierMask.None).DisplayString,
                    4),
                FontSize = 12, Foreground = Frame.Muted, TextWrapping = TextWrapping.Wrap,
            });
        });
    }

    /// <summary>
    /// Any binding not named here gets the paste-again subtitle.
    /// </summary>
    private static string Subtitle(ShortcutBinding binding) => binding switch
    {
        ShortcutBinding.Dictation => L.T("shortcuts.dictation.subtitle"),
        ShortcutBinding.HandsFree => L.T("shortcuts.handsFree.subtitle"),
        ShortcutBinding.ToggleTranslate => L.T("shortcuts.toggleTranslate.subtitle"),
        _ => L.T("shortcuts.pasteAgain.subtitle"),
    };

    // ── Experimental ───────────────────────────────────────────────────

    private static Control Experimental()
    {
        var s = Settings.Shared;
        Control contextRow = FrameKit.Row(L.T("settings.dictation.context.title"), L.T("settings.experimental.context.detail"),
            FrameKit.Switch(s.ContextAccuracy, on => Settings.Shared.ContextAccuracy = on, L.T("settings.dictation.context.title"), true));
        // Unlike the other switches, which pass true as their last argument, this one passes
        // ContextAccuracy.
        Control learnRow = FrameKit.Row(L.T("settings.experimental.learnFixes.title"), L.T("settings.experimental.learnFixes.detail"),
            FrameKit.Switch(s.LearnFromFixes, on => Settings.Shared.LearnFromFixes = on, L.T("settings.experimental.learnFixes.title"),
                            s.ContextAccuracy));
        var updatesOn = ServerFlags.DogfoodUpdates; // server-driven, read-only here
        // Early updates are shown as read-only on/off text, with accent colour when on, rather
        // than as a switch.
        Control earlyUpdates = FrameKit.Row(L.T("settings.experimental.early.title"), L.T("settings.experimental.early.detail"),
            new TextBlock { Text = L.T(updatesOn ? "common.on" : "common.off"), FontSize = 13, FontWeight = FontWeight.Medium,
                            Foreground = updatesOn ? Frame.Accent : Frame.Muted });

        return Column(0).With(c =>
        {
            c.Children.Add(FrameKit.GroupOf(contextRow, learnRow, earlyUpdates));
            // The note below the group changes with the context-accuracy setting.
            c.Children.Add(FrameKit.GroupNote(s.ContextAccuracy ? L.T("settings.dictation.context.on") : L.T("settings.dictation.context.off"), "\uE721"));
            c.Children.Add(WithMargin(FrameKit.LinkButton(L.T("settings.feedback.privacyPolicy"), () => SignInPage.OpenUrl(Env.PrivacyUrl), 12), new Thickness(23, 6, 0, 0)));
            c.Children.Add(WithMargin(
                FrameKit.Button(L.T("settings.experimental.openDictionary"), () => MainWindowModel.Shared.Show(MainTab.Dictionary), FrameKit.ButtonKind.Soft, compact: true),
                new Thickness(24, 10, 0, 0)));
        });
    }

    // ── Account ────────────────────────────────────────────────────────

    private static bool _confirmingAccountDelete;

    /// <summary>True while a card is paying through Stripe.</summary>
    public static bool StripePlanLive(SessionStore.Subscription? sub) =>
        sub is { Active: true, IsPaid: true, Source: "stripe" };

    private Control Account()
    {
        var model = SessionStore.Shared;
        var column = Column(14);
        // The session error banner, if any, comes first on both the signed-out and signed-in
        // paths.
        if (SessionError() is { } banner) column.Children.Add(banner);

        // Signed out, the page shows only sign-in buttons and the legal notice and returns early.
        if (model.State.User is not { } user)
        {
            column.Children.Add(new TextBlock { Text = L.T("settings.general.signedOut.body"), FontSize = 13, Foreground = Frame.Text3, TextWrapping = TextWrapping.Wrap });
            column.Children.Add(SignInButtons.Build(HorizontalAlignment.Left));
            column.Children.Add(SignInPage.LegalNotice(L.T("settings.general.legalNotice %@ %@", Env.TermsUrl.ToString(), Env.PrivacyUrl.ToString()), HorizontalAlignment.Left));
            return column;
        }

        // The title falls back from username to display name to email to a generic signed-in
        // label. The subtitle is the username-kind label when a username exists, otherwise the
        // email when a display name took the title, otherwise nothing. An email-only user
        // therefore gets the email as title and no subtitle.
        Control idRow = FrameKit.Row(user.Username ?? user.DisplayName ?? user.Email ?? L.T("settings.general.account.signedIn"),
            user.Username is not null ? L.T("account.settings.usernameKind") : user.DisplayName is not null ? user.Email : null,
            FrameKit.Button(L.T("settings.general.signOut"), () => AccountActions.SignOutAsync(), FrameKit.ButtonKind.Soft, compact: false));

        var onPlan = StripePlanLive(model.State.Subscription);
        // With a live Stripe plan, the row explains that the plan must end first; during
        // confirmation it shows the confirm text.
        string? deleteDetail = onPlan ? L.T("settings.account.delete.paidDetail")
                             : _confirmingAccountDelete ? L.T("settings.account.delete.confirmDetail") : null;
        Control deleteButton;
        if (onPlan)
        {
            // Not disabled: cancelling on the plans page is what clears the way, and an
            // explanation is worth more than a greyed button.
            deleteButton = FrameKit.Button(L.T("settings.account.delete.openPlans"),
                () => MainWindowModel.Shared.OpenSettings(SettingsSection.Plans), FrameKit.ButtonKind.Soft, compact: false);
        }
        else if (_confirmingAccountDelete)
        {
            deleteButton = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
            {
                FrameKit.Button(L.T("settings.feedback.delete.keep"), () => { _confirmingAccountDelete = false; Build(); },
                                FrameKit.ButtonKind.Soft, compact: false),
                FrameKit.Button(L.T("settings.account.delete.confirm"), () => { _confirmingAccountDelete = false; AccountActions.DeleteAccountAsync(); },
                                FrameKit.ButtonKind.Danger, compact: false),
            }};
        }
        else
        {
            // Starting deletion only sets the flag and rebuilds into the two-button confirmation.
            // The button is disabled while the session store is busy.
            deleteButton = FrameKit.Button(L.T("settings.account.delete.start"),
                () => { _confirmingAccountDelete = true; Build(); },
                FrameKit.ButtonKind.Danger, compact: false, enabled: !model.IsBusy);
        }
        Control deleteRow = FrameKit.Row(L.T("settings.account.delete.title"), deleteDetail, deleteButton);

        // Username rows belong to the identity row above - one account, one group.
        var groupRows = new List<Control> { idRow };
        // UsernameRows is an iterator, so its reset and row building run here, when AddRange
        // enumerates it.
        if (user.Username is { } username) groupRows.AddRange(UsernameRows(username));
        groupRows.Add(deleteRow);
        column.Children.Add(FrameKit.GroupOf(groupRows));
        column.Children.Add(LegalLinks());
        return column;
    }

    // ── Account ▸ Password / Recovery code ─────────────────────────────

    private static string? _rowsFor;
    private static bool _editingPassword;
    private static string? _passwordNote;
    private static string? _passwordError;
    private static bool _confirmingCode;
    private static string? _newCode;
    private static string? _codeError;
    private static bool _accountBusy;
    private static string _currentPassword = "";
    private static string _newPassword = "";

    /// <summary>
    /// Change is allowed only with a non-empty current password, a new password of at least 8
    /// characters, and no account call running.
    /// </summary>
    private static bool CanChange => _currentPassword.Length > 0 && _newPassword.Length >= 8 && !_accountBusy;

    /// <summary>
    /// Updates the existing button in place instead of rebuilding, so the text boxes being typed
    /// into are not replaced.
    /// </summary>
    private static void SetChange(Control change)
    {
        change.IsEnabled = CanChange;
        change.Opacity = change.IsEnabled ? 1 : 0.5;
    }

    private IEnumerable<Control> UsernameRows(string username)
    {
        // Runs when a different username is shown: editing, the typed passwords, the note and all
        // recovery-code state are cleared.
        if (_rowsFor != username) { _rowsFor = username; ResetPassword(); _passwordNote = null;
            _confirmingCode = false; _newCode = null; _codeError = null; }

        Control? passwordBody = null;
        if (_editingPassword)
        {
            // The fields start from the stored text, so a rebuild while editing keeps what was
            // typed.
            var current = PasswordField(L.T("account.settings.currentPassword"), _currentPassword);
            var fresh = PasswordField(L.T("account.newPassword"), _newPassword);
            // CanChange is checked again on click because the button's enabled state is only
            // refreshed on text changes and rebuilds.
            var change = FrameKit.Button(L.T("account.settings.changePassword"), () => { if (CanChange) ChangePasswordAsync(); },
                                         FrameKit.ButtonKind.Dark, compact: true, enabled: CanChange);
            // Each keystroke stores the text in the static field and refreshes the change button.
            current.TextChanged += (_, _) => { _currentPassword = current.Text ?? ""; SetChange(change); };
            fresh.TextChanged += (_, _) => { _newPassword = fresh.Text ?? ""; SetChange(change); };
            var body = new StackPanel { Spacing = 10, Children = { current, fresh } };
            if (_passwordError is { } passwordError) body.Children.Add(ErrorLine(passwordError));
            body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children =
            {
                FrameKit.Button(L.T("common.cancel"), () => { ResetPassword(); Build(); }, FrameKit.ButtonKind.Soft, compact: true),
                change,
            }});
            passwordBody = body;
        }
        // The subtitle prefers the last success note; while editing it otherwise warns that other
        // sessions are signed out. The Change button is hidden while the editor is open.
        yield return FrameKit.Row(L.T("account.password"),
            _passwordNote ?? (_editingPassword ? L.T("account.signsOutOthers") : null),
            _editingPassword ? null : FrameKit.Button(L.T("account.settings.change"),
                () => { _editingPassword = true; _passwordNote = null; Build(); }, FrameKit.ButtonKind.Soft, compact: false),
            passwordBody);

        Control? codeButton;
        // Three states: no code and not confirming shows the request button, confirming shows
        // cancel and confirm, and a freshly made code shows no button.
        if (_newCode is null && !_confirmingCode)
            codeButton = FrameKit.Button(L.T("account.settings.newCode"),
                () => { _confirmingCode = true; Build(); }, FrameKit.ButtonKind.Soft, compact: false);
        else if (_confirmingCode)
            codeButton = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
            {
                FrameKit.Button(L.T("common.cancel"), () => { _confirmingCode = false; Build(); }, FrameKit.ButtonKind.Soft, compact: false),
                FrameKit.Button(L.T("account.settings.newCodeConfirm"), () => MakeNewCodeAsync(), FrameKit.ButtonKind.Dark, compact: false, enabled: !_accountBusy),
            }};
        else codeButton = null;

        Control? codeBody = null;
        // A new code shows its card, the photo tip and Done, which discards the code from memory.
        // Otherwise an earlier error, if any, is shown instead.
        if (_newCode is { } code)
        {
            codeBody = new StackPanel { Spacing = 10, Children =
            {
                new RecoveryCodeCard(code, username),
                new PhotoTip(),
                WithRight(FrameKit.Button(L.T("common.done"), () => { _newCode = null; Build(); }, FrameKit.ButtonKind.Dark, compact: true)),
            }};
        }
        else if (_codeError is { } codeError) codeBody = ErrorLine(codeError);

        yield return FrameKit.Row(L.T("account.recover.code"),
            _confirmingCode ? L.T("account.settings.newCodeWarning") : L.T("account.settings.codeDetail"),
            codeButton, codeBody);
    }

    private static TextBox PasswordField(string placeholder, string text)
    {
        var box = FrameKit.TextField(placeholder, text);
        // Masks the input, and the placeholder doubles as the accessible name since the field has
        // no separate label.
        box.PasswordChar = '•';
        AutomationProperties.SetName(box, placeholder);
        return box;
    }

    private static TextBlock ErrorLine(string text) => new() { Text = text, FontSize = 12, Foreground = Frame.Danger, TextWrapping = TextWrapping.Wrap };

    private static Control WithRight(Control control)
    {
        control.HorizontalAlignment = HorizontalAlignment.Right;
        return control;
    }

    /// <summary>
    /// The success note is left alone so callers can show it after a reset.
    /// </summary>
    private static void ResetPassword()
    {
        _editingPassword = false; _currentPassword = ""; _newPassword = ""; _passwordError = null;
    }

    /// <summary>
    /// The busy flag and a rebuild come before the await so the buttons show disabled during the
    /// call. On success the editor is closed and a note set. Any exception's message becomes the
    /// inline error, and the finally block clears busy and rebuilds in both cases.
    /// </summary>
    private async Task ChangePasswordAsync()
    {
        _accountBusy = true; _passwordError = null; Build();
        try { await ServerClient.Shared.ChangePasswordAsync(_currentPassword, _newPassword); ResetPassword(); _passwordNote = L.T("account.settings.passwordChanged"); }
        catch (Exception error) { _passwordError = error.Message; }
        finally { _accountBusy = false; Build(); }
    }

    /// <summary>
    /// The busy flag and a rebuild come first, as for passwords. A failure keeps any earlier code
    /// as it was and records the message. Confirmation ends whether or not the call succeeded.
    /// </summary>
    private async Task MakeNewCodeAsync()
    {
        _accountBusy = true; _codeError = null; Build();
        try { _newCode = await ServerClient.Shared.NewRecoveryCodeAsync(); }
        catch (Exception error) { _codeError = error.Message; }
        finally { _confirmingCode = false; _accountBusy = false; Build(); }
    }

    private static Control LegalLinks()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Margin = new Thickness(4, 0, 0, 0);
        row.Children.Add(FrameKit.LinkButton(L.T("settings.general.terms"), () => SignInPage.OpenUrl(Env.TermsUrl), 12, Frame.Muted));
        row.Children.Add(new TextBlock { Text = "·", FontSize = 12, Foreground = Frame.Faint });
        row.Children.Add(FrameKit.LinkButton(L.T("settings.general.privacy"), () => SignInPage.OpenUrl(Env.PrivacyUrl), 12, Frame.Muted));
        return row;
    }

    // ── Plans ──────────────────────────────────────────────────────────

    private bool _showPlanCode;

    /// <summary>
    /// Signed out, the page offers only a button that switches to the Account section.
    /// </summary>
    private Control Plans()
    {
        var model = SessionStore.Shared;
        var column = Column();
        if (SessionError() is { } banner) column.Children.Add(banner);

        if (!model.State.IsSignedIn)
        {
            column.Children.Add(FrameKit.Group(FrameKit.Row(L.T("settings.plans.signedOut"), null, FrameKit.Button(L.T("frame.user.signIn"), () => MainWindowModel.Shared.SettingsSection = SettingsSection.Account, FrameKit.ButtonKind.Dark, compact: false))));
            return column;
        }

        // The subscription is passed as the first argument only while the user can dictate. The
        // full subscription, or None when there is none, is passed separately.
        var sub = model.State.CanDictate ? model.State.Subscription : null;
        // The toggle flips _showPlanCode, an instance field, and rebuilds. Status is passed as a
        // callback so PlansSettings decides where the plan status group goes.
        column.Children.Add(PlansSettings.Build(sub, model.State.Subscription ?? SessionStore.Subscription.None, model.CurrentBilling, _showPlanCode,
            () => { _showPlanCode = !_showPlanCode; Build(); }, () => FrameKit.Group(Status(sub))));
        return column;
    }

    /// <summary>The current plan as a group of rows - beta, Free, nothing, or what is offered instead.</summary>
    private static Control Status(SessionStore.Subscription? sub)
    {
        var model = SessionStore.Shared;
        // Null here means the user cannot dictate. The headline reports a spent allowance, with
        // the free-word count when known. Otherwise it offers a subscription if billing is
        // available, or an invite if not.
        if (sub is null)
        {
            var none = model.State.Subscription ?? SessionStore.Subscription.None;
            string headline = none.AllowanceSpent
                ? (none.Allowance is { } exhausted
                    ? L.T("settings.general.allowance.spent %@", exhausted.FreeWords.ToString("N0", L.Culture))
                    : L.T("settings.general.allowance.spentNoCount"))
                : (model.CurrentBilling.Available ? L.T("settings.general.subscribe.title") : L.T("settings.general.invite.title"));
            return FrameKit.Row(headline,
                model.CurrentBilling.Available ? L.T("win.settings.general.subscribe.subtitle") : L.T("settings.general.invite.subtitle"));
        }
        // A free allowance is shown as used over total with a meter. Max with 1 guards against a
        // zero total, so 1,500 used of 2,000 gives 0.75.
        if (sub.OnAllowance && sub.Allowance is { } allowance)
        {
            return FrameKit.Row(L.T("settings.plans.free"),
                L.T("settings.plans.free.used %@ %@", allowance.WordsUsed.ToString("N0", L.Culture), allowance.FreeWords.ToString("N0", L.Culture)),
                FrameKit.Meter((double)allowance.WordsUsed / Math.Max(allowance.FreeWords, 1), width: 160));
        }
        // Anything else is shown as beta. The expiry is shown only when ExpiresAt has at least 10
        // characters, enough for a yyyy-MM-dd prefix.
        return FrameKit.Row(L.T("settings.general.beta.title"),
            sub.ExpiresAt is { Length: >= 10 } at ? L.T("settings.general.beta.until %@", Day(at)) : L.T("settings.general.beta.noExpiry"),
            Icons.Glyph("\uE73E", 14, Frame.Accent, 18));
    }

    /// <summary>
    /// Parses just the first 10 characters as yyyy-MM-dd in the invariant culture and shows the
    /// short date in L.Culture. If parsing fails, those 10 characters are shown as they are.
    /// </summary>
    private static string Day(string iso) =>
        System.DateTime.TryParseExact(iso[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("d", L.Culture) : iso[..10];

    // ── Privacy ────────────────────────────────────────────────────────

    private Control Privacy()
    {
        var s = Settings.Shared;

        // The training row shows a fixed glyph instead of a switch, so it cannot be changed from
        // here.
        Control trainingRow = FrameKit.Row(L.T("settings.privacy.training.title"), L.T("settings.privacy.training.detail"),
            Icons.Glyph("\uE73E", 14, Frame.Accent, 18));

        // The detail text is filled with HistoryStore.AudioLimit.
        Control keepAudioRow = FrameKit.Row(L.T("settings.privacy.keepAudio.title"), L.T("win.settings.privacy.keepAudio.detail %lld", HistoryStore.AudioLimit),
            FrameKit.Switch(s.KeepAudio, on => Settings.Shared.KeepAudio = on, L.T("settings.privacy.keepAudio.title"), true));

        return Column(0).With(c =>
        {
            c.Children.Add(FrameKit.GroupOf(trainingRow, keepAudioRow));
            c.Children.Add(FrameKit.GroupNote(L.T("history.keepAudio.help"), "\uE767"));
            c.Children.Add(PolicyLink());
        });
    }
}
