using Avalonia.Threading;
using NorneVik.Core;
using NorneVik.Platform;

namespace NorneVik.Core;

/// <summary>
/// The walkthrough's state and progress, shared across the window.
/// </summary>
public sealed class OnboardingFlow : Observable
{
    /// <summary>
    /// A page of the walkthrough. Which of them a user sees, and in what order,
    /// follows from what they ticked (see <see cref="OrderFor"/>).
    /// </summary>
    public enum Step
    {
        SignIn,
        Setting,
        Help,
        Languages,
        Permissions,
        Key,
        WhileDictating,

        /// <summary>
        /// Dictation's own practice page, where translation is not the path.
        /// </summary>
        TryMessage,

        /// <summary>
        /// Changing your mind while dictating: "Wednesday" replaces "Tuesday".
        /// </summary>
        ChangeMind,

        TryTeamChat,
        TryWithHelp,
        WithHelp,

        /// <summary>
        /// Dictation and translation together, on the translation path.
        /// </summary>
        TryMixed,

        TryWhole,
        FloatingBar,
        MeetCoach,
        Level,
        Formatting,

        /// <summary>
        /// Only when coaching was ticked.
        /// </summary>
        CoachStyle,
        Data,

        /// <summary>
        /// Only where the account is not covered and the store has something to buy.
        /// </summary>
        Paywall,

        /// <summary>
        /// The plan buttons, at the last step. Dropped where the account already
        /// carries a subscription, with the page before it.
        /// </summary>
        Plan,
    }

    /// <summary>
    /// Whether a step can only be passed by doing its thing: sign-in, permissions
    /// and the practice pages.
    /// </summary>
    public static bool IsGated(Step step) =>
        step is Step.SignIn or Step.Permissions || IsPracticeDictation(step);

    /// <summary>
    /// The survey pages: the languages page.
    /// </summary>
    public static bool IsSurvey(Step step) => step == Step.Languages;

    /// <summary>
    /// The steps that teach dictation by doing it.
    /// </summary>
    public static bool IsPracticeDictation(Step step) => step switch
    {
        Step.TryMessage or Step.ChangeMind or Step.TryTeamChat
            or Step.TryWithHelp or Step.TryMixed or Step.TryWhole or Step.MeetCoach => true,
        _ => false,
    };

    /// <summary>
    /// The coaching study steps: meeting the Coach and choosing a level.
    /// </summary>
    public static bool IsStudy(Step step) =>
        step is Step.MeetCoach or Step.Level;

    /// <summary>
    /// A page's layout: Bare, Split or Card.
    /// </summary>
    public enum Shape { Bare, Split, Card }

    /// <summary>Which layout a step's page uses.</summary>
    public static Shape ShapeOf(Step step) => step switch
    {
        Step.SignIn or Step.Setting => Shape.Bare,
        Step.Help or Step.Languages or Step.Permissions
            or Step.Data or Step.Paywall or Step.Plan => Shape.Split,
        _ => Shape.Card,
    };

    /// <summary>
    /// The three sections the walkthrough's pages fall under.
    /// </summary>
    public enum Stage { SetUp, TryIt, MakeItYours }

    public static string Title(Stage stage) => stage switch
    {
        Stage.SetUp => L.T("onboarding.stage.setUp"),
        Stage.TryIt => L.T("onboarding.stage.tryIt"),
        _ => L.T("onboarding.stage.makeItYours"),
    };

    /// <summary>
    /// The walkthrough in order for the given facts. Device setup is the
    /// permissions page alone.
    /// </summary>
    public static IReadOnlyList<Step> OrderFor(PathFacts path, OnboardingRun run)
    {
        if (run == OnboardingRun.DeviceSetup)
        {
            // Device setup returns the permissions page alone, whatever the path facts say.
            return [Step.Permissions];
        }

        var steps = new List<Step> { Step.SignIn, Step.Setting, Step.Help };
        if (path.Translate || path.Coach)
        {
            steps.Add(Step.Languages);
        }

        steps.AddRange([Step.Permissions, Step.Key, Step.WhileDictating]);
        // A user who ticked translation but speaks only English takes the plain dictation path.
        if (path.Translate && !path.NamedOnlyEnglish)
        {
            // Dictation and translation are the one ask, taught together.
            steps.AddRange([Step.WithHelp, Step.TryMixed, Step.TryWhole, Step.ChangeMind]);
        }
        else
        {
            steps.AddRange([Step.TryMessage, Step.ChangeMind, Step.TryTeamChat]);
            if (path.HelpTake)
            {
                steps.Add(Step.TryWithHelp);
            }
        }

        steps.Add(Step.FloatingBar);
        if (path.Coach)
        {
            steps.AddRange([Step.MeetCoach, Step.Level]);
        }

        steps.Add(Step.Formatting);
        if (path.Coach)
        {
            steps.Add(Step.CoachStyle);
        }

        steps.Add(Step.Data);
        // A covered account skips both plan pages. An uncovered account always ends on Plan, with
        // Paywall before it only when the store has something to buy.
        if (!path.Covered)
        {
            // The SKU buttons are not offered on a device whose store has
            // nothing to buy.
            if (path.Checkout)
            {
                steps.Add(Step.Paywall);
            }

            steps.Add(Step.Plan);
        }

        return steps;
    }

    /// <summary>
    /// Which of the three sections a page falls under; the sign-in pages fall
    /// under none.
    /// </summary>
    public static Stage? StageOf(Step step) => step switch
    {
        Step.SignIn or Step.Setting => null,
        Step.Help or Step.Languages or Step.Permissions or Step.Key => Stage.SetUp,
        Step.WhileDictating
            or Step.TryMessage or Step.ChangeMind or Step.TryTeamChat or Step.TryWithHelp
            or Step.WithHelp or Step.TryMixed or Step.TryWhole or Step.FloatingBar => Stage.TryIt,
        _ => Stage.MakeItYours,
    };

    /// <summary>
    /// Whether a take on a page is translated: on the translation practice pages
    /// always, on any page when translation is on.
    /// </summary>
    public static bool TranslatesTake(Step? step, bool translateEnabled)
    {
        // On the three translation practice pages the take is always translated, even with
        // translation off.
        return step is Step.TryWithHelp or Step.TryMixed or Step.TryWhole || translateEnabled;
    }

    /// <summary>
    /// A page where a translation's read is shown.
    /// </summary>
    public static bool WantsTranslateRead(Step? step) =>
        step is Step.TryWithHelp or Step.TryMixed or Step.TryWhole;

    /// <summary>
    /// The constructor is private, so Shared is the only instance.
    /// </summary>
    private OnboardingFlow() { }

    public static readonly OnboardingFlow Shared = new();

    public static readonly Step[] AllSteps = Enum.GetValues<Step>();

    /// <summary>
    /// Whether the walkthrough is on screen at all.
    /// </summary>
    public bool IsActive { get => _isActive; private set => SetProperty(ref _isActive, value); }
    private bool _isActive;

    private Step _step = Step.Help;

    /// <summary>What the user is looking at.</summary>
    public Step CurrentStep { get => _step; private set => SetProperty(ref _step, value); }

    /// <summary>
    /// What the current practice page shows. Kept here rather than on the page,
    /// so it outlives the page being rebuilt.
    /// </summary>
    public PracticeState Practice { get => _practice; private set => SetProperty(ref _practice, value); }

    private PracticeState _practice = PracticeState.Waiting;

    /// <summary>
    /// Each practice step's most recent take, kept for the whole walkthrough.
    /// </summary>
    public IReadOnlyDictionary<Step, Take> Takes => _takes;

    private readonly Dictionary<Step, Take> _takes = new();

    /// <summary>
    /// Each page's most recent translation read.
    /// </summary>
    public IReadOnlyDictionary<Step, CoachResult> TranslateReads => _translateReads;
    private readonly Dictionary<Step, CoachResult> _translateReads = new();

    /// <summary>
    /// MeetCoach's own read of its take.
    /// </summary>
    public CoachRead CoachReading { get => _coachRead; private set => SetProperty(ref _coachRead, value); }

    private CoachRead _coachRead = CoachRead.None;

    /// <summary>
    /// The lines a step's take shows: the dictation, the change of mind, or the
    /// translation with its gaps. Empty when the step has no take.
    /// </summary>
    public IReadOnlyList<TakeLine> Lines(Step step)
    {
        if (!_takes.TryGetValue(step, out var take))
        {
            return Array.Empty<TakeLine>();
        }

        var sample = TranslateSample;
        // Fillers come from the translation sample even for untranslated takes, and are empty
        // where there is no sample.
        var fillers = sample?.Fillers ?? Array.Empty<string>();
        if (step == Step.ChangeMind)
        {
            if (!take.Translated)
            {
                // An untranslated take uses the English cues and no language.
                return TakeLines.ChangeMind(take.Said, take.Text, "Wednesday", "Tuesday", "Wednesday",
                    new[] { "no wait", "wait" }, null, null);
            }

            // The translated lesson marks the kept word beside its English one.
            string kept = sample is null ? "Wednesday" : $"{sample.Kept} → Wednesday";
            return TakeLines.ChangeMind(take.Said, take.Text, "Wednesday", "Tuesday", kept,
                sample?.Cues ?? Array.Empty<string>(), TranslateLanguageName, fillers);
        }

        if (!take.Translated)
        {
            return TakeLines.Dictation(take.Said, take.Text, fillers);
        }

        return TakeLines.Translated(take.Said, take.Text, TranslateLanguageName, Gaps(step), fillers);
    }

    /// <summary>
    /// The gaps a translation read marked on a step's take: the tip's first, then
    /// the asides', in the order they came.
    /// </summary>
    public IReadOnlyList<(string Before, string After)> Gaps(Step step)
    {
        if (!_translateReads.TryGetValue(step, out var read))
        {
            return Array.Empty<(string, string)>();
        }

        var gaps = new List<(string Before, string After)>();
        // The tip's gap comes first, then gaps from the asides in their order. Reads of any kind
        // other than Gap contribute nothing.
        if (read.Tip is { Kind: CoachKind.Gap } tip)
        {
            gaps.Add((tip.Before, tip.After));
        }

        foreach (var also in read.Also.Where(a => a.Kind == CoachKind.Gap))
        {
            gaps.Add((also.Before, also.After));
        }

        return gaps;
    }

    /// <summary>
    /// Whether the dictation key is held down on the current page.
    /// </summary>
    public bool KeyHeld { get => _keyHeld; private set => SetProperty(ref _keyHeld, value); }
    private bool _keyHeld;

    /// <summary>
    /// Whether the user wants dictation at all.
    /// </summary>
    public bool WantsDictation { get => _wantsDictation; set => SetProperty(ref _wantsDictation, value); }

    private bool _wantsDictation = true;

    /// <summary>
    /// A phrase read in before the walkthrough opened. Cleared when a run begins.
    /// </summary>
    public string? FirstRead { get => _firstRead; set => SetProperty(ref _firstRead, value); }

    private string? _firstRead;

    /// <summary>
    /// Whether the walkthrough was opened at the user's request.
    /// </summary>
    public bool IsUserRequested { get => _isUserRequested; private set => SetProperty(ref _isUserRequested, value); }

    private bool _isUserRequested;

    /// <summary>
    /// Whether finishing is in progress: the window is handed back once the
    /// confirmation has been read.
    /// </summary>
    public bool IsFinishing { get => _isFinishing; private set => SetProperty(ref _isFinishing, value); }

    private bool _isFinishing;

    /// <summary>How long the confirmation is read for before the window is handed back.</summary>
    private static readonly TimeSpan FinishDuration = TimeSpan.FromMilliseconds(2000);

    /// <summary>What this run is repairing, or Full for the walkthrough's own.</summary>
    public OnboardingRun Run { get => _run; private set => SetProperty(ref _run, value); }

    private OnboardingRun _run;

    // ---- the launch decision ------------------------------------------------

    private const string DeviceSetupShownKey = "onboarding.deviceSetupShown";

    /// <summary>Whether device setup has already been shown.</summary>
    public static bool DeviceSetupShown => Defaults.Standard.GetBool(DeviceSetupShownKey) ?? false;

    /// <summary>Whether microphone access is absent.</summary>
    public static bool PermissionsMissing => !MicrophonePermission.Shared.IsGranted;

    /// <summary>
    /// The system's own UI culture name.
    /// </summary>
    public static string SystemCulture => System.Globalization.CultureInfo.InstalledUICulture.Name;

    /// <summary>
    /// Asks the window for what the Avalonia Window itself knows first: a hidden
    /// window has no visible handle, so the native probe would refuse it while
    /// the app-wide flag still says it is up.
    /// </summary>
    public Func<bool>? WindowInFrontProbe { get; set; }

    /// <summary>
    /// Whether this app's window is in front: the probe's answer where there is
    /// one, otherwise the last value set.
    /// </summary>
    public bool IsWindowInFront
    {
        // The probe, when set, wins over the stored flag. The flag is volatile because it may be
        // set off the UI thread.
        get => WindowInFrontProbe?.Invoke() ?? _windowInFront;
        set => _windowInFront = value;
    }

    private volatile bool _windowInFront;

    /// <summary>
    /// Raised when a run begins: the window is asked to come to front.
    /// </summary>
    public event Action? RequestWindow;

    /// <summary>
    /// What is due on its own at launch: the Full walkthrough when it never
    /// finished, Device setup when a requirement is missing and it has never
    /// opened. Nothing is due otherwise.
    /// </summary>
    public static OnboardingRun? AutomaticRun(SessionStore.User user) =>
        OnboardingRuns.Automatic(user.OnboardingCompleted, PermissionsMissing, DeviceSetupShown);

    /// <summary>
    /// Begins whatever run is due at launch, if any.
    /// </summary>
    public void BeginIfNeeded(SessionStore.User user)
    {
        if (AutomaticRun(user) is { } run)
        {
            Begin(run);
        }
    }

    /// <summary>
    /// Opens a run: the Full walkthrough unless setup alone is being repaired,
    /// which opens straight on Permissions. A run already up is never replaced
    /// out from under itself.
    /// </summary>
    public void Begin(OnboardingRun run = OnboardingRun.Full, bool userRequested = false)
    {
        if (IsActive)
        {
            return;
        }

        Log.Info("Onboarding", $"Starting the walkthrough (run: {run}, userRequested: {userRequested})");
        // ResetRun clears takes, reads and practice state left over from any earlier run before
        // the new run's step is set.
        ResetRun();
        Run = run;
        if (run == OnboardingRun.DeviceSetup)
        {
            // A device setup run always counts as user-requested, whatever the caller passed.
            IsUserRequested = true;
            CurrentStep = Step.Permissions;
        }
        else
        {
            // The tour puts the account first.
            IsUserRequested = userRequested;
            // A signed-in user skips SignIn and opens on Setting.
            CurrentStep = SessionStore.Shared.State.IsSignedIn ? Step.Setting : Step.SignIn;
        }

        // The flag is set for every run, so an automatic device setup is not offered again once
        // any run has opened.
        Defaults.Standard.Set(DeviceSetupShownKey, true);
        IsActive = true;
        SeedLanguages();
        // Languages are seeded before the window is asked to the front, so the first page already
        // sees them.
        RequestWindow?.Invoke();
    }

    private void ResetRun()
    {
        Practice = PracticeState.Waiting;
        _takes.Clear();
        _translateReads.Clear();
        Raise(nameof(Takes));
        Raise(nameof(TranslateReads));
        CoachReading = CoachRead.None;
        KeyHeld = false;
        FirstRead = null;
        IsFinishing = false;
        WantsDictation = true;
    }

    /// <summary>
    /// Moves to the next step, or finishes after the last one.
    /// </summary>
    public void Advance()
    {
        // Signing in happens outside the walkthrough, which is set aside until then.
        if (CurrentStep == Step.SignIn && !SessionStore.Shared.State.IsSignedIn)
        {
            // The walkthrough is set aside before sign-in begins so the two never share the
            // window.
            DismissForNow();
            SignInGate.Shared.Begin();
            return;
        }
        // The languages page's choice is committed before moving on.
        if (CurrentStep == Step.Languages)
        {
            // The choice is committed before the order is read, so the next step is chosen from
            // the languages just applied.
            ApplySpokenLanguages();
        }

        // The order is recomputed on every move because it follows the live settings, account and
        // store. A choice made on one page can add or remove the pages after it.
        var order = Order.ToList();
        var i = order.IndexOf(CurrentStep);
        // A step that is no longer in the order finishes the walkthrough rather than throwing.
        // This happens when a ticked choice changed and the current page dropped out of the order.
        if (i < 0 || i + 1 >= order.Count)
        {
            Finish();
        }
        else
        {
            GoTo(order[i + 1]);
        }
    }

    /// <summary>Moves to the previous step. No-op at the first one.</summary>
    public void GoBack()
    {
        var order = Order.ToList();
        var i = order.IndexOf(CurrentStep);
        if (i <= 0)
        {
            return;
        }

        // Setting is never gone back to: the step before Help in the order is Setting, and going
        // back from there lands on Help instead. Together with the sign-in check below, a
        // signed-in user can never step back into the account pages.
        var previous = order[i - 1] == Step.Setting ? Step.Help : order[i - 1];
        if (previous == Step.SignIn && SessionStore.Shared.State.IsSignedIn)
        {
            return;
        }

        GoTo(previous);
    }

    /// <summary>Goes straight to a step from the overview.</summary>
    public void GoTo(Step next)
    {
        CurrentStep = next;
        // Returning to a page that already holds a take shows it as Heard, so the user is not
        // asked to dictate again. KeyHeld is cleared because a key held on the previous page does
        // not carry over.
        Practice = _takes.ContainsKey(next) ? new PracticeState(PracticeStage.Heard) : PracticeState.Waiting;
        KeyHeld = false;
    }

    public bool CanGoBack
    {
        get
        {
            if (Order.ToList().IndexOf(CurrentStep) <= 0)
            {
                return false;
            }

            // Nothing before the sign-in pages and Help to go back to.
            if (CurrentStep is Step.SignIn or Step.Setting or Step.Help)
            {
                return false;
            }

            // A repair run starts on its first step, so there is nothing before it to return to;
            // the full walkthrough's first step is already ruled out by the index check above.
            return Run == OnboardingRun.Full || CurrentStep != Order[0];
        }
    }

    /// <summary>
    /// Closes the walkthrough out. A repair run closes at once; the full
    /// walkthrough is marked complete and hands the window back once the
    /// confirmation has been read.
    /// </summary>
    public void Finish()
    {
        if (!IsActive || IsFinishing)
        {
            return;
        }

        if (Run != OnboardingRun.Full)
        {
            // Repairs hand the user back at once.
            Log.Info("Onboarding", $"Finished the {Run} run");
            IsActive = false;
            // Run resets to Full so the next Begin starts from the walkthrough's own run unless
            // told otherwise.
            Run = OnboardingRun.Full;
            return;
        }

        Log.Info("Onboarding", "Finished the walkthrough");
        IsFinishing = true;
        // Completion is marked as soon as finishing begins, before the delay, without waiting for
        // the hand-back.
        SessionStore.Shared.MarkOnboardingCompleteAsync();
        // The coach flag and the door are read now, on the UI thread, so the delayed hand-back
        // passes on the values that held when the user finished.
        var coach = CoachTicked;
        var door = FirstDoor;
        // The window is handed back after FinishDuration (2 s). The hand-back is posted to the UI
        // thread because the property setters raise change notifications the view listens to.
        // IsFinishing stays true until then, so a second Finish is ignored.
        _ = Task.Run(async () =>
        {
            await Task.Delay(FinishDuration);
            Dispatcher.UIThread.Post(() =>
            {
                IsActive = false;
                IsFinishing = false;
                Log.Info("Onboarding", "Handed the window back");
                OnboardingAfter.Shared.WalkthroughFinished(coach, door);
            });
        });
    }

    /// <summary>Stops the walkthrough without marking it done.</summary>
    public void DismissForNow()
    {
        if (!IsActive)
        {
            return;
        }

        Log.Info("Onboarding", "Dismissed the walkthrough without finishing");
        IsActive = false;
        IsFinishing = false;
        Run = OnboardingRun.Full;
    }

    /// <summary>
    /// The walkthrough remembers the step it was on across a relaunch. Nothing is
    /// recorded once it has closed.
    /// </summary>
    private const string RelaunchNoteKey = "onboarding.relaunchNote";

    /// <summary>Records the current step for a relaunch to find.</summary>
    public void NoteRelaunch()
    {
        if (!IsActive)
        {
            // A note left behind by an earlier run would restart it at the next
            // launch, so it goes now.
            if (Defaults.Standard.Has(RelaunchNoteKey))
            {
                // Only a closed walkthrough reaches this point, so the note is removed rather than
                // written.
                Defaults.Standard.Remove(RelaunchNoteKey);
            }

            return;
        }

        // The run is stored as a string, and anything other than DeviceSetup is saved as "full".
        Defaults.Standard.Set(RelaunchNoteKey, new Dictionary<string, string>
        {
            ["run"] = Run == OnboardingRun.DeviceSetup ? "deviceSetup" : "full",
            ["step"] = CurrentStep.ToString(),
            ["userRequested"] = IsUserRequested ? "1" : "0",
        });
    }

    /// <summary>
    /// Consumes a pending relaunch note, whatever its age.
    /// </summary>
    public static RelaunchNote? TakeRelaunchNote()
    {
        if (!Defaults.Standard.Has(RelaunchNoteKey))
        {
            return null;
        }

        var note = Defaults.Standard.Get<Dictionary<string, string>>(RelaunchNoteKey);
        // The note is removed before it is parsed, so a note that cannot be read is dropped rather
        // than tried again at every launch.
        Defaults.Standard.Remove(RelaunchNoteKey);
        if (note is null)
        {
            return null;
        }

        OnboardingRun? run = note.GetValueOrDefault("run") switch
        {
            "full" => OnboardingRun.Full,
            "deviceSetup" => OnboardingRun.DeviceSetup,
            _ => null,
        };
        // An unknown run name or step name gives no note at all, never a partial one.
        if (run is not { } r
            || !Enum.TryParse<Step>(note.GetValueOrDefault("step"), out var step))
        {
            return null;
        }

        return new RelaunchNote(r, step, note.GetValueOrDefault("userRequested") == "1");
    }

    /// <summary>Carries on where a relaunch left off.</summary>
    public void Resume(RelaunchNote note)
    {
        Begin(note.Run, note.UserRequested);
        // Begin returns early while another run is up, so the note's step is applied only when
        // this call actually opened the run. A saved sign-in page is not restored; Begin has
        // already picked SignIn or Setting from the account's state.
        if (!IsActive || note.Step is Step.SignIn or Step.Setting)
        {
            return;
        }

        GoTo(note.Step);
    }

    /// <summary>The door handed on to once the walkthrough finishes.</summary>
    public FirstDoor FirstDoor => FirstDoor.Email;

    /// <summary>
    /// Returns whether a page callback belongs to the walkthrough and should be
    /// applied. A page's callbacks carry its own step, however late they arrive:
    /// one that arrives after the page is left belongs to nobody and is dropped.
    /// </summary>
    private bool IsCurrent(Step? origin) => IsActive && origin == CurrentStep;

    /// <summary>Dictation's callbacks, reported against the step the user was on when it started.</summary>
    public void PracticeDidStart(Step? origin, bool handsFree)
    {
        if (!IsCurrent(origin))
        {
            return;
        }

        Practice = new PracticeState(PracticeStage.Recording);
    }

    public void PracticeDidStartTranscribing(Step? origin)
    {
        if (!IsCurrent(origin))
        {
            return;
        }

        Practice = new PracticeState(PracticeStage.Transcribing);
    }

    public void PracticeDidHear(Step? origin, string text, int words, double seconds, bool handsFree,
        string? raw = null, bool translated = false)
    {
        if (!IsCurrent(origin))
        {
            return;
        }

        var trimmed = text.Trim();
        // Whitespace-only text counts as silence. The page shows a failure and no take is stored,
        // so a previous take survives.
        if (trimmed.Length == 0)
        {
            Practice = new PracticeState(PracticeStage.Failed, L.T("onboarding.practice.silence"));
            return;
        }

        var rawTrimmed = raw?.Trim();
        _takes[CurrentStep] = new Take(trimmed, words, seconds, handsFree,
            rawTrimmed is { Length: > 0 } r && r != trimmed ? r : null, translated);
        // A new take makes any earlier translation read of this step stale, so that read is
        // dropped.
        _translateReads.Remove(CurrentStep);
        Raise(nameof(Takes));
        Raise(nameof(TranslateReads));
        Practice = new PracticeState(PracticeStage.Heard);
        GetStarted.Shared.Mark(GetStarted.Step.Dictate);
        if (handsFree)
        {
            GetStarted.Shared.Mark(GetStarted.Step.HandsFree);
        }

        if (CurrentStep == Step.MeetCoach)
        {
            // MeetCoach starts reading its new take at once; CoachDidRead later replaces this with
            // a tip or a clean read.
            CoachReading = new CoachRead(CoachReadKind.Reading);
        }
    }

    public void PracticeDidFail(Step? origin, string message)
    {
        if (!IsCurrent(origin))
        {
            return;
        }

        Practice = new PracticeState(PracticeStage.Failed, message);
    }

    /// <summary>
    /// Back to waiting, with this step's take and its reads thrown away.
    /// </summary>
    public void ResetPractice()
    {
        Practice = PracticeState.Waiting;
        if (CurrentStep == Step.MeetCoach)
        {
            CoachReading = CoachRead.None;
        }

        // Change notifications are raised only when something was actually removed.
        if (_takes.Remove(CurrentStep))
        {
            Raise(nameof(Takes));
        }

        if (_translateReads.Remove(CurrentStep))
        {
            Raise(nameof(TranslateReads));
        }
    }

    /// <summary>A translation read arrived for this page.</summary>
    public void TranslateDidRead(Step? origin, CoachResult result)
    {
        // A null result is ignored, so an existing read is kept.
        if (!IsCurrent(origin) || result is null)
        {
            return;
        }

        _translateReads[CurrentStep] = result;
        Raise(nameof(TranslateReads));
    }

    /// <summary>A coaching read arrived for MeetCoach: a tip, or a clean "Nothing to add".</summary>
    public void CoachDidRead(Step? origin, CoachTip? tip)
    {
        // Coaching reads are only ever applied on MeetCoach.
        if (!IsCurrent(origin) || CurrentStep != Step.MeetCoach)
        {
            return;
        }

        if (tip is not null)
        {
            CoachReading = new CoachRead(CoachReadKind.Tip, OnboardingTip.From(tip));
            GetStarted.Shared.Mark(GetStarted.Step.OpenTip);
        }
        else
        {
            CoachReading = new CoachRead(CoachReadKind.Clean);
        }
    }

    /// <summary>Sets a page's take, its reads and the run's state directly, for a screenshot run.</summary>
    public void AdoptPreview(Step step, Take? take = null, CoachRead? coach = null,
        bool keyHeld = false, bool active = true, PracticeState? practice = null,
        bool userRequested = false, OnboardingRun run = OnboardingRun.Full, string? firstRead = null,
        CoachResult? translateRead = null)
    {
        // Everything is replaced directly, bypassing Begin's guards and reset, so a preview can
        // show any step in any state.
        _takes.Clear();
        _translateReads.Clear();
        IsActive = active;
        IsFinishing = false;
        Run = run;
        IsUserRequested = userRequested;
        FirstRead = firstRead;
        WantsDictation = true;
        CurrentStep = step;
        if (take is not null)
        {
            _takes[step] = take;
            Practice = new PracticeState(PracticeStage.Heard);
        }
        else
        {
            Practice = practice ?? PracticeState.Waiting;
        }

        if (translateRead is not null)
        {
            _translateReads[step] = translateRead;
        }

        Raise(nameof(Takes));
        Raise(nameof(TranslateReads));
        CoachReading = coach ?? CoachRead.None;
        KeyHeld = keyHeld;
    }

    /// <summary>
    /// One practice take: what the page shows, and what was actually said.
    /// </summary>
    public sealed record Take(
        string Text,
        int Words,
        double Seconds,
        bool HandsFree,
        string? Raw = null,
        bool Translated = false)
    {
        /// <summary>What they actually said, when the page shows something else.</summary>
        public string Said => Raw ?? Text;
    }

    /// <summary>
    /// The situation the walkthrough's order is shaped by: what the user ticked,
    /// whether only English is spoken, whether the help take is offered, whether
    /// the account is covered, and whether the store has anything to buy.
    /// </summary>
    public readonly record struct PathFacts(
        bool Coach,
        bool Translate,
        bool NamedOnlyEnglish = false,
        bool HelpTake = false,
        bool Covered = false,
        bool Checkout = true);

    /// <summary>
    /// A dictation practice page's state: what the page's hint and task line read,
    /// and what the shared action offers.
    /// </summary>
    public enum PracticeStage
    {
        /// <summary>Nothing taken yet.</summary>
        Waiting,
        /// <summary>The key is down and audio is being captured.</summary>
        Recording,
        /// <summary>Released; the take is being transcribed.</summary>
        Transcribing,
        /// <summary>Something was heard. The action offers moving on.</summary>
        Heard,
        /// <summary>Silence, or a failure; the action offers trying again and Message says what happened.</summary>
        Failed,
    }

    public enum CoachReadKind
    {
        None,
        Reading,

        /// <summary>A tip.</summary>
        Tip,
        Clean,
    }

    /// <summary>MeetCoach's read of its take.</summary>
    public readonly record struct CoachRead(CoachReadKind Kind, OnboardingTip? Tip = null)
    {
        public static readonly CoachRead None = new(CoachReadKind.None);
    }

    public readonly record struct PracticeState(PracticeStage Stage, string? Message = null)
    {
        public static readonly PracticeState Waiting = new(PracticeStage.Waiting);
    }

    /// <summary>
    /// Whether a language code is English.
    /// </summary>
    public static bool IsEnglish(string code)
    {
        var c = code.ToLowerInvariant();
        return c == "en" || c.StartsWith("en-", StringComparison.Ordinal);
    }

    /// <summary>
    /// What the languages page kept ticked: null when nothing was.
    /// </summary>
    public static IReadOnlyList<string>? SpokenLanguagesOf(OnboardingProfile profile)
    {
        var spoken = profile.Languages;
        return spoken is { Count: > 0 } ? spoken : null;
    }

    /// <summary>Whether every spoken entry is English, the translation path's own test.</summary>
    public static bool NamedOnlyEnglishFor(IReadOnlyList<string>? spoken) =>
        spoken is not null && spoken.All(IsEnglish);

    /// <summary>
    /// The first spoken entry that is not English. Where nothing was spoken it
    /// falls back to the system's own language, unless that is English.
    /// </summary>
    public static string? TranslateLanguageFor(IReadOnlyList<string>? spoken, string systemCulture)
    {
        if (spoken is not null)
        {
            // Once anything was spoken, there is no fallback to the system language. An
            // all-English list gives null.
            return spoken.FirstOrDefault(c => !IsEnglish(c));
        }

        var code = DictationCode(systemCulture);
        return code.Length > 0 && !IsEnglish(code) ? code : null;
    }

    /// <summary>
    /// A language's display name, or "your language" where there is none to name.
    /// </summary>
    public static string LanguageName(string? code)
    {
        if (code is null)
        {
            return L.T("onboarding.languages.yours");
        }

        // Only the first part of the tag is looked up, so a region such as "pt-br" is named by its
        // language alone.
        var language = code.Split('-', '_')[0];
        try
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo(language);
            // A lookup that succeeds but reports an "Unknown" name is not shown; the raw code is
            // shown instead, as it is when the lookup throws.
            if (!culture.EnglishName.StartsWith("Unknown", StringComparison.Ordinal))
            {
                return culture.DisplayName;
            }
        }
        catch (System.Globalization.CultureNotFoundException)
        {
        }

        return code;
    }

    /// <summary>
    /// Whether the Try It With Help page is offered: coaching or translation was
    /// ticked and there is a language other than English to speak.
    /// </summary>
    public static bool OffersHelpTakeFor(bool coach, bool translate, string? translateLanguage, bool namedOnlyEnglish) =>
        (coach || translate) && translateLanguage is not null && !namedOnlyEnglish;

    /// <summary>
    /// The languages seeded where none are set yet: English, with the system's
    /// dictation language beside it when that is not English. Left alone where
    /// dictation has no model for them.
    /// </summary>
    public static IReadOnlyList<string> SeededLanguages(IReadOnlyList<string> current, string systemCulture)
    {
        if (current.Count > 0)
        {
            return current;
        }

        var dictationCode = DictationCode(systemCulture);
        // An empty or English system culture seeds English alone. Example: "de-DE" seeds ["en",
        // "de"].
        IReadOnlyList<string> languages = IsEnglish(dictationCode) || dictationCode.Length == 0
            ? new[] { "en" }
            : new[] { "en", dictationCode };
        // The seed is left out entirely if any of its codes has no dictation model, rather than
        // seeding English alone.
        if (!languages.All(IsHintable))
        {
            return current;
        }

        return languages;
    }

    /// <summary>
    /// The spoken languages as dictation codes, with English added where it is
    /// missing. More than three, or any dictation has no model for, gives none.
    /// </summary>
    public static IReadOnlyList<string> AppliedLanguages(IReadOnlyList<string> spoken)
    {
        var codes = spoken.Select(DictationCode).ToList();

        // English is always kept beside the others.
        if (!codes.Any(IsEnglish))
        {
            // English goes second, after the first spoken language, or first when the list is
            // empty. Example: ["fr"] becomes ["fr", "en"], and ["fr", "de"] becomes ["fr", "en",
            // "de"].
            codes.Insert(Math.Min(1, codes.Count), "en");
        }

        // The rule is all or nothing: more than three codes, or any code without a dictation
        // model, gives an empty list rather than a trimmed one. Duplicates are not removed and
        // count toward the three.
        return codes.Count <= 3 && codes.All(IsHintable) ? codes : Array.Empty<string>();
    }

    /// <summary>
    /// Whether dictation has a language for a code.
    /// </summary>
    public static bool IsHintable(string code) =>
        DictationLanguage.All.Any(language => language.Code == code);

    /// <summary>
    /// A platform tag reduced to the code its dictation model is named for:
    /// Traditional and Simplified Chinese and Brazilian Portuguese keep their own
    /// codes, every other tag drops to its first part.
    /// </summary>
    public static string DictationCode(string code)
    {
        var lower = code.ToLowerInvariant();
        // The Traditional Chinese tags and regions all map to "zh-tw". This check must come before
        // the general "zh" check below, which would otherwise catch them as "zh-cn".
        if (lower.StartsWith("zh-hant", StringComparison.Ordinal) ||
            lower.StartsWith("zh-tw", StringComparison.Ordinal) ||
            lower.StartsWith("zh-hk", StringComparison.Ordinal) ||
            lower.StartsWith("zh-mo", StringComparison.Ordinal))
        {
            return "zh-tw";
        }

        if (lower.StartsWith("zh", StringComparison.Ordinal))
        {
            return "zh-cn";
        }

        if (lower.StartsWith("pt-br", StringComparison.Ordinal))
        {
            // The Brazilian tag reduced by its first part would read as European
            // Portuguese.
            return "pt-br";
        }

        // An empty tag gives an empty code, which callers treat as no language.
        return lower.Split('-', '_')[0];
    }

    // ---- reactive state for the view ---------------------------------------

    /// <summary>
    /// Whether the key test listens: the key pages, while the walkthrough owns
    /// the window in front.
    /// </summary>
    public bool IsTestingKey =>
        Owns(IsActive, IsFinishing, IsWindowInFront, CurrentStep is Step.Key or Step.WhileDictating);

    /// <summary>
    /// Whether this window is on a dictation practice page of the walkthrough.
    /// </summary>
    public bool IsPracticing =>
        Owns(IsActive, IsFinishing, IsWindowInFront, IsPracticeDictation(CurrentStep));

    /// <summary>
    /// Whether the microphone test listens: the permissions page once access is
    /// granted, and the floating bar's page.
    /// </summary>
    public bool IsTestingMicrophone =>
        Owns(IsActive, IsFinishing, IsWindowInFront,
            CurrentStep == Step.Permissions && MicrophonePermission.Shared.IsGranted ||
            CurrentStep == Step.FloatingBar);

    /// <summary>The key was taken or let up in this window.</summary>
    public void KeyTest(bool down)
    {
        KeyHeld = down;
    }

    /// <summary>
    /// The walkthrough owns its test surfaces only while it is active, not
    /// finishing, in front, and showing the page that asked.
    /// </summary>
    public static bool Owns(bool active, bool finishing, bool inFront, bool screenMatches) =>
        active && !finishing && inFront && screenMatches;

    /// <summary>
    /// The facts the walkthrough's order is shaped by, read from the live settings,
    /// the account and the store.
    /// </summary>
    public PathFacts Facts => new(CoachTicked, TranslateTicked, NamedOnlyEnglish,
        OffersHelpTake, AccountCovered,
        SessionStore.Shared.CurrentBilling.Available);

    /// <summary>
    /// Whether the account is entitled by a subscription.
    /// </summary>
    public static bool AccountCovered =>
        SessionStore.Shared.State.Subscription?.EntitledBy == "subscription";

    /// <summary>Whether the Coach was ticked.</summary>
    public bool CoachTicked => Settings.Shared.Coaching;

    public bool TranslateTicked => Settings.Shared.TranslateEnabled;

    /// <summary>
    /// What the languages page kept ticked: null is the untouched default.
    /// </summary>
    public IReadOnlyList<string>? SpokenLanguages => SpokenLanguagesOf(Settings.Shared.OnboardingProfile);

    /// <summary>Whether every spoken entry is English, the translation path's own test.</summary>
    public bool NamedOnlyEnglish => NamedOnlyEnglishFor(SpokenLanguages);

    /// <summary>
    /// Which language the translation practice asks for: the first spoken entry
    /// that is not English, or the system's own when nothing was spoken.
    /// </summary>
    public string? TranslateLanguage => TranslateLanguageFor(SpokenLanguages, SystemCulture);

    public TranslateSample? TranslateSample => TranslateSample.For(TranslateLanguage);

    public string TranslateLanguageName => LanguageName(TranslateLanguage);

    /// <summary>
    /// Whether translation is ticked and a language other than English is spoken.
    /// </summary>
    public bool TranslatePath => TranslateTicked && !NamedOnlyEnglish;

    /// <summary>Whether the Try It With Help page is offered for the chosen path.</summary>
    public bool OffersHelpTake => OffersHelpTakeFor(CoachTicked, TranslateTicked, TranslateLanguage, NamedOnlyEnglish);

    /// <summary>Whether the walkthrough asks the languages question at all.</summary>
    public bool AsksLanguages => TranslateTicked || CoachTicked;

    /// <summary>
    /// The walkthrough steps the user goes through, in order, for what they ticked.
    /// </summary>
    public IReadOnlyList<Step> Order => OrderFor(Facts, Run);

    /// <summary>
    /// The sections in order.
    /// </summary>
    public IReadOnlyList<Stage> Stages => Enum.GetValues<Stage>();

    /// <summary>
    /// How far along the walkthrough the page is, 0.04 through 1, counted from
    /// Help. A plan page outside the arc reads as the last one.
    /// </summary>
    public double Progress(Step step)
    {
        var order = Order.ToList();
        var i = order.IndexOf(step);
        // A plan page left out of the arc still reads as its end.
        if (i < 0 && step is Step.Paywall or Step.Plan)
        {
            // A Paywall or Plan page that the order dropped, for example once the account became
            // covered mid-run, still reads as the end of the arc instead of falling to the floor.
            i = order.Count - 1;
        }

        var home = order.IndexOf(Step.Help);
        var last = order.Count - 1;
        if (i < 0 || home < 0)
        {
            // A step missing from the order, or an order without Help (device setup is Permissions
            // alone), reads as the minimum.
            return 0.04;
        }

        // Progress counts from Help, so the sign-in pages before it are not part of the arc.
        // Worked example: with Help at index 2 and ten steps (last index 9), Help reads 1/8 =
        // 0.125 and the last page reads 8/8 = 1. The floor of 0.04 keeps any page at or before
        // Help from reading as empty.
        return Math.Max(0.04, Math.Min(1, (double)(i - home + 1) / (last - home + 1)));
    }

    /// <summary>
    /// A note the previous launch left, saying which walkthrough to continue and where.
    /// </summary>
    public sealed record RelaunchNote(OnboardingRun Run, Step Step, bool UserRequested);

    /// <summary>
    /// Whether a step's take is translated, on the current settings.
    /// </summary>
    public bool TranslatesTake(Step? step) => TranslatesTake(step, Settings.Shared.TranslateEnabled);

    /// <summary>
    /// Seeds the preferred languages where none are set.
    /// </summary>
    public void SeedLanguages()
    {
        var settings = Settings.Shared;
        var seeded = SeededLanguages(settings.PreferredLanguages, SystemCulture);
        // SeededLanguages returns the same instance when it changes nothing, so reference equality
        // tells whether to write.
        if (!ReferenceEquals(seeded, settings.PreferredLanguages))
        {
            settings.PreferredLanguages = seeded.ToArray();
        }
    }

    public void ApplySpokenLanguages()
    {
        var spoken = SpokenLanguages;
        if (spoken is null)
        {
            return;
        }

        // The spoken languages are committed whatever the path.
        var applied = AppliedLanguages(spoken);
        var settings = Settings.Shared;
        // Preferences are written only on a change, so a repeated Advance causes no settings
        // write.
        if (!settings.PreferredLanguages.SequenceEqual(applied))
        {
            settings.PreferredLanguages = applied.ToArray();
        }
    }
}
