using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>T: main-window.swift — the product tabs (dictation, coach,
/// dictionary, style, transforms).</summary>
public enum MainTab { Home, Coach, Dictionary, Style, Transforms }

/// <summary>The main window's menus (Mac's structure, Windows-
/// conform): the product sections, each labelled + glyphed as on
/// Mac's sidebar.</summary>
public static class MainTabInfo
{
    /// <summary>
    /// The order of this array is the sidebar's order.
    /// </summary>
    public static readonly MainTab[] Product =
    {
        MainTab.Home, MainTab.Coach, MainTab.Dictionary, MainTab.Style,
        MainTab.Transforms
    };

    /// <summary>
    /// Home takes the dictation title and, in Glyph, the dictation symbol; the discard branch
    /// covers Transforms and any new enum value.
    /// </summary>
    public static string Title(this MainTab tab) => tab switch
    {
        // home is the devices hub since 1.12.6
        MainTab.Home => L.T("window.tab.dictation"),
        MainTab.Coach => L.T("window.tab.coach"),
        MainTab.Dictionary => L.T("window.tab.dictionary"),
        MainTab.Style => L.T("window.tab.style"),
        _ => L.T("window.tab.transforms")
    };

    /// <summary>
    /// The discard branch returns the Formatting glyph, so a new MainTab value falls back to it
    /// silently unless a case is added here.
    /// </summary>
    public static string Glyph(this MainTab tab) => tab switch
    {
        // the devices hub's microphone symbol since 1.12.6
        MainTab.Home => Icons.Dictation,
        MainTab.Coach => Icons.Coaching,
        MainTab.Dictionary => Icons.Dictionary,
        MainTab.Style => Icons.Style,
        _ => Icons.Formatting
    };
}

/// <summary>T: settings.swift — Settings' own section list: the app
/// sections, then the account group.</summary>
public enum SettingsSection { General, System, Coach, Shortcuts, Experimental, Account, Plans, Privacy }

/// <summary>
/// The sections are grouped here, with the app group first and the account group after it.
/// </summary>
public static class SettingsSectionInfo
{
    public static readonly SettingsSection[] App = { SettingsSection.General, SettingsSection.System, SettingsSection.Coach,
                       SettingsSection.Shortcuts, SettingsSection.Experimental };
    public static readonly SettingsSection[] AccountGroup = { SettingsSection.Account, SettingsSection.Plans, SettingsSection.Privacy };
    /// <summary>
    /// All is built once from App then AccountGroup; a new section has to go into one of those
    /// groups to appear in it.
    /// </summary>
    public static readonly SettingsSection[] All = App.Concat(AccountGroup).ToArray();

    /// <summary>
    /// The slug is the lower-cased enum name, so renaming a member changes its slug.
    /// </summary>
    public static string Slug(this SettingsSection section) => section.ToString().ToLowerInvariant();

    /// <summary>
    /// The discard branch returns the Privacy title, which also catches any new section value.
    /// </summary>
    public static string Title(this SettingsSection section) => section switch
    {
        SettingsSection.General => L.T("settings.section.general"),
        SettingsSection.System => L.T("settings.section.system"),
        SettingsSection.Coach => L.T("settings.section.coach"),
        SettingsSection.Shortcuts => L.T("settings.section.shortcuts"),
        SettingsSection.Experimental => L.T("settings.section.experimental"),
        SettingsSection.Account => L.T("settings.section.account"),
        SettingsSection.Plans => L.T("settings.section.plans"),
        _ => L.T("settings.section.privacy")
    };
}

/// <summary>T: main-window.swift — the Coach window's section list (the
/// Mac's structure, Windows-conform): the coach's lens cards, the habits
/// tab's browser mode, the words tab — domain vocabulary's in-app home.</summary>
public enum CoachTab { Overview, Levels, Habits, Words, Tips }

public static class CoachTabInfo
{
    public static readonly CoachTab[] All =
    {
        CoachTab.Overview, CoachTab.Levels, CoachTab.Habits, CoachTab.Words, CoachTab.Tips
    };

    /// <summary>
    /// The slug is the lower-cased enum name, so renaming a member changes its slug.
    /// </summary>
    public static string Slug(this CoachTab tab) => tab.ToString().ToLowerInvariant();

    public static string Title(this CoachTab tab) => tab switch
    {
        CoachTab.Overview => L.T("coach.tab.overview"),
        CoachTab.Levels => L.T("coach.tab.levels"),
        CoachTab.Habits => L.T("coach.tab.habits"),
        CoachTab.Words => L.T("coach.tab.words"),
        _ => L.T("coach.tab.tips")
    };
}

/// <summary>Mac's style section sidebar column (the Mac's structure): every category,
/// then the cleanup panel — a window-local switch, not navigation.</summary>
/// <param name="Category">The shelf this tab shows; null is cleanup.</param>
public readonly record struct StyleTab(StyleCategory? Category)
{
    /// <summary>
    /// Of works as a method group in All's Select.
    /// </summary>
    public static StyleTab Of(StyleCategory category) => new(category);

    public static readonly StyleTab Cleanup = new((StyleCategory?)null);

    /// <summary>
    /// Rebuilt on each read, so it follows StyleInfo.Categories as it stands, with Cleanup always
    /// appended last.
    /// </summary>
    public static IReadOnlyList<StyleTab> All =>
        StyleInfo.Categories.Select(Of).Append(Cleanup).ToArray();

    public bool IsCleanup => Category is null;

    public string Title => Category is { } category ? StyleInfo.Title(category) : L.T("style.tab.cleanup");

    /// <summary>
    /// A category's slug is its wire value; only the null category maps to "cleanup".
    /// </summary>
    public string Slug => Category is { } category ? StyleInfo.WireValue(category) : "cleanup";
}

/// <summary>What the main window's modal overlay shows.</summary>
public enum WindowOverlay { None, FirstDoor, Settings, Feedback, Code, Transform, StyleGuide }

/// <summary>Main window navigation (T: main-window.swift) — the Mac pop's
/// structure with Windows idiom: a collapsible sidebar, first-door
/// surfaces, Settings, feedback, code, transform and style guide as
/// overlays.
/// Thread model: mutated on the UI thread (every entry marshals there:
/// tray, hotkey handler via the shell, first-door forward, coach card).</summary>
public sealed class MainWindowModel : Observable
{
    /// <summary>
    /// A single shared instance; the private constructor runs once and hooks the onboarding events
    /// for the whole process.
    /// </summary>
    public static readonly MainWindowModel Shared = new();

    /// <summary>The open-main-window entry every navigation request funnels
    /// through (pops and agent entries alike): raises the persistent window
    /// onto the requested tab/overlay. Unset in the headless harness, where
    /// the model alone is the window.</summary>
    public static Action? WindowRequested;

    // Mac's minNavigationWidth (NavigationSplitView, 180+540) upstream; the
    // Windows width doubles the navigation column (320 px sections) — the
    // split must not breathe
    public const double NarrowWidth = 1080;

    /// <summary>
    /// The onboarding events may fire from any thread, so each handler goes through Ui.
    /// </summary>
    private MainWindowModel()
    {
        var after = OnboardingAfter.Shared;
        after.FirstDoorRequested += door => Ui(() => OpenFirstDoor(door));
        after.DoorTried += _ => Ui(() =>
        {
            // Closes the overlay only while it shows a first door, so another overlay opened since
            // then stays open.
            if (Overlay == WindowOverlay.FirstDoor) Overlay = null;
        });
        after.Explored += () => Ui(() =>
        {
            if (Overlay == WindowOverlay.FirstDoor) Overlay = null;
        });
    }

    /// <summary>Runs <paramref name="action"/> on the UI thread — at once
    /// when already there, posted otherwise.</summary>
    private static void Ui(Action action)
    {
        // Runs inline when already on the UI thread, so a caller there sees the change take effect
        // before it continues.
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }

    private MainTab _tab = MainTab.Home;

    /// <summary>Product navigation — the selected section.</summary>
    public MainTab Tab
    {
        get => _tab;
        set => SetProperty(ref _tab, value);
    }

    private string? _habitId;

    /// <summary>The habit detail currently open, instead of the list — UI
    /// state deliberately apart from <see cref="CoachTab"/>.</summary>
    public string? HabitId
    {
        get => _habitId;
        set => SetProperty(ref _habitId, value);
    }

    /// <summary>
    /// Only a stored true collapses the sidebar; a missing or false value leaves it expanded.
    /// </summary>
    private bool _sidebarCollapsed =
        Defaults.Standard.GetBool(SidebarCollapsedKey) == true;

    /// <summary>The sidebar's collapsed state, the Mac disclosure toggle's
    /// window counterpart (main-window.swift's <c>sidebarCollapsed</c>) —
    /// persisted so it survives relaunch; the narrow-window collapse leaves
    /// it alone.</summary>
    public bool SidebarCollapsed
    {
        get => _sidebarCollapsed;
        set
        {
            // Saves only when the value actually changed, so setting the same value writes
            // nothing.
            if (!SetProperty(ref _sidebarCollapsed, value)) return;
            Defaults.Standard.Set(SidebarCollapsedKey, value);
        }
    }

    private const string SidebarCollapsedKey = "window.sidebarCollapsed";

    private bool _windowIsNarrow;

    /// <summary>Whether the window is narrower than <see cref="NarrowWidth"/>
    /// (bound from the view's SizeChanged, which owns the threshold) — the
    /// Mac NavigationSplitView's width trigger: below the minimum the
    /// sections recede, so only the bar's toggle opens them
    /// (<see cref="SidebarShowsCollapsed"/>). A width change also drops an
    /// open narrow pane.</summary>
    public bool WindowIsNarrow
    {
        get => _windowIsNarrow;
        set
        {
            // Returns early so that a repeated report of the same width does not close a narrow
            // pane the user opened.
            if (_windowIsNarrow == value) return;
            // Reset before the change is raised, so listeners that read SidebarShowsCollapsed get
            // the closed pane.
            _narrowSidebarOpen = false;
            SetProperty(ref _windowIsNarrow, value);
        }
    }

    private bool _narrowSidebarOpen;

    /// <summary>The Pane's collapsed binding with the narrow mode's own
    /// toggles: a narrow window shows the receded sections by default
    /// and the toggle opens them as a temporary pane; the wide window's
    /// state passes straight through.</summary>
    public bool SidebarShowsCollapsed =>
        WindowIsNarrow ? !_narrowSidebarOpen : _sidebarCollapsed;

    /// <summary>The bar's toggle (Mac's NSSplitViewController.toggleSidebar
    /// via toggleWindowSidebar) — narrow: the temporary pane; wide: the
    /// persisted collapsed state.</summary>
    public void ToggleSidebar()
    {
        // Narrow mode toggles only the temporary pane and raises the derived property by hand,
        // because no stored setter fires for it; the persisted state is left untouched.
        if (WindowIsNarrow)
        {
            _narrowSidebarOpen = !_narrowSidebarOpen;
            Raise(nameof(SidebarShowsCollapsed));
            return;
        }
        SidebarCollapsed = !SidebarCollapsed;
    }

    private CoachTab _coachTab;

    /// <summary>The coach window's own section, independent from transforms.</summary>
    public CoachTab CoachTab
    {
        get => _coachTab;
        set => SetProperty(ref _coachTab, value);
    }

    /// <summary>
    /// Style opens on the Personal category until the user picks another.
    /// </summary>
    private StyleTab _styleTab = StyleTab.Of(StyleCategory.Personal);

    /// <summary>The style window's own section — a window-local preference
    /// like <see cref="CoachTab"/>.</summary>
    public StyleTab StyleTab
    {
        get => _styleTab;
        set => SetProperty(ref _styleTab, value);
    }

    /// <summary>The style guide's requested entry step: -1 resumes where the
    /// last walk-through stopped (card, onboarding, window); 0 restarts
    /// (help.systray.style action); the shelf toolbar keeps an already-open
    /// guide at its step (app.goToStep).</summary>
    public int StyleGuideStartStep { get; set; } = -1;

    private WindowOverlay? _overlay;

    /// <summary>
    /// Null means nothing is shown; WindowOverlay.None is a separate value from null.
    /// </summary>
    public WindowOverlay? Overlay
    {
        get => _overlay;
        set => SetProperty(ref _overlay, value);
    }

    private SettingsSection _settingsSection = SettingsSection.General;

    /// <summary>Settings' selected section (the Mac's settingsSection) — the
    /// pops and external routes set it before the overlay opens.</summary>
    public SettingsSection SettingsSection
    {
        get => _settingsSection;
        set => SetProperty(ref _settingsSection, value);
    }

    private SettingsFocus? _settingsFocus;

    /// <summary>A Settings jump's pending focus landmark — forwarded to the
    /// fresh view; null for a plain open.</summary>
    public SettingsFocus? SettingsFocus
    {
        get => _settingsFocus;
        set => SetProperty(ref _settingsFocus, value);
    }

    private TransformKind _overlayTransform;

    /// <summary>Which transform stage the overlay shows (app.openTransform).</summary>
    public TransformKind OverlayTransform
    {
        get => _overlayTransform;
        // Set privately so the transform stage changes only through OpenTransform, together with
        // the overlay.
        private set => SetProperty(ref _overlayTransform, value);
    }

    private FirstDoor _overlayDoor;

    /// <summary>Which pop the first-door overlay shows.</summary>
    public FirstDoor OverlayDoor
    {
        get => _overlayDoor;
        private set => SetProperty(ref _overlayDoor, value);
    }

    private Guid? _suggestionsCardEntry;

    /// <summary>The suggestions card's pending scroll target (Mac's
    /// warningsEntryID): null scrolls to the most recent correction.</summary>
    public Guid? SuggestionsCardEntry
    {
        get => _suggestionsCardEntry;
        set => SetProperty(ref _suggestionsCardEntry, value);
    }

    public void Show(MainTab tab)
    {
        // Clears the habit detail and any overlay so the tab opens on its own list.
        Tab = tab;
        HabitId = null;
        Overlay = null;
        WindowRequested?.Invoke();
    }

    /// <summary>Coach window: switches to the coach tab on the requested
    /// section.</summary>
    public void ShowCoach(CoachTab tab)
    {
        CoachTab = tab;
        Show(MainTab.Coach);
    }

    /// <summary>The habits tab's card grid.</summary>
    public void ShowAllHabits() => ShowCoach(CoachTab.Habits);

    public void ShowHabit(string id)
    {
        // Raises the window but keeps Tab as it is; only the overlay is cleared before the habit
        // opens.
        WindowRequested?.Invoke();
        Overlay = null; // closes an opened settings overlay (app.showHabit)
        HabitId = id;
    }

    /// <summary>The suggestions card, scrolled to <paramref name="entryId"/>
    /// (null: the most recent correction) — also marks the get-started
    /// tip step as done.</summary>
    public void ShowSuggestionsCard(Guid? entryId)
    {
        WindowRequested?.Invoke();
        SuggestionsCardEntry = entryId;
        // Opening the card counts as completing the OpenTip get-started step.
        GetStarted.Shared.Mark(GetStarted.Step.OpenTip);
    }

    /// <summary>The style guide overlay.</summary>
    public void OpenStyleGuide()
    {
        WindowRequested?.Invoke();
        Overlay = WindowOverlay.StyleGuide;
    }

    /// <summary>The transform overlay on the stage given by
    /// <paramref name="kind"/> (app.openTransform).</summary>
    public void OpenTransform(TransformKind kind)
    {
        WindowRequested?.Invoke();
        // The stage is set before the overlay so the view reads the right kind when it opens.
        OverlayTransform = kind;
        Overlay = WindowOverlay.Transform;
    }

    /// <summary>The first-door overlay on one of its own pops, over the
    /// Home tab.</summary>
    public void OpenFirstDoor(FirstDoor door)
    {
        WindowRequested?.Invoke();
        // The door is set before the overlay is raised so the view opens on the right pop.
        OverlayDoor = door;
        Tab = MainTab.Home;
        HabitId = null;
        Overlay = WindowOverlay.FirstDoor;
    }

    /// <summary>Settings overlay (T: SettingsModel.open(section:focusEntitlement:))
    /// — onboarding and the sign-in gate outrank it (the surfaces are
    /// mutually exclusive; opening Settings over either would leave it
    /// reachable only behind the gate).</summary>
    public void OpenSettings(SettingsSection? section = null, SettingsFocus? focus = null)
    {
        WindowRequested?.Invoke();
        // Raises the window but does not open Settings while onboarding or the sign-in gate is
        // active; section and focus stay as they were.
        if (OnboardingFlow.Shared.IsActive || SignInGate.Shared.IsActive) return;
        if (section is { } target) SettingsSection = target;
        // Always overwritten, so a plain open clears a focus left by an earlier jump.
        SettingsFocus = focus;
        Overlay = WindowOverlay.Settings;
    }

    /// <summary>The feedback overlay with a freshly prepared message model
    /// each opening, tagged with the current surface; an open overlay is
    /// closed first, then feedback opens fresh.</summary>
    public void OpenFeedback()
    {
        WindowRequested?.Invoke();
        if (Overlay is not null)
        {
            // Closing first and reopening at Background priority lets the old overlay's view go
            // away before a fresh feedback view is built.
            Overlay = null; // close first, then reopen fresh (String+issue.swift)
            Dispatcher.UIThread.Post(() =>
            {
                // The surface is read inside the posted action, after the overlay has closed, so a
                // Settings overlay is no longer reported as "settings".
                FeedbackModel.Shared.Prepare(CurrentSurface);
                Overlay = WindowOverlay.Feedback;
            }, Avalonia.Threading.DispatcherPriority.Background);
        }
        else
        {
            FeedbackModel.Shared.Prepare(CurrentSurface);
            Overlay = WindowOverlay.Feedback;
        }
    }

    public void OpenCode()
    {
        WindowRequested?.Invoke();
        Overlay = WindowOverlay.Code;
    }

    /// <summary>The header/limit cards' upgrade escape route through the
    /// Settings overlay: signed-in → the Plans section, signed-out → the
    /// Account section.</summary>
    public void ShowEntitlement() =>
        OpenSettings(SessionStore.Shared.State.IsSignedIn
            ? SettingsSection.Plans
            : SettingsSection.Account, null);

    /// <summary>The window's surface at the moment a feedback report names
    /// it (main-window.swift's currentView mapping).</summary>
    public string CurrentSurface
    {
        get
        {
            // Checked in order of precedence: onboarding, the sign-in gate, an open habit, then
            // Settings, and only after those the tab.
            if (OnboardingFlow.Shared.IsActive) return "onboarding";
            if (SignInGate.Shared.IsActive) return "sign_in";
            if (HabitId is not null) return "habit";
            if (Overlay == WindowOverlay.Settings) return "settings";
            return Tab switch
            {
                MainTab.Home => "home",
                MainTab.Coach => "coaching",
                MainTab.Dictionary => "dictionary",
                MainTab.Style => "style",
                _ => "transforms"
            };
        }
    }
}
