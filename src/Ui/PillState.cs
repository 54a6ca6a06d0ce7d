using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>The floating pill — a small band at the bottom of the screen.</summary>
/// <remarks>
/// Kept apart from the window that draws it so what is decided about it can be tested: given
/// the state it is in, which section shows, how wide it is, and which controls take the pointer.
/// </remarks>
public sealed partial class PillState : Observable
{
    /// <summary>How many input levels the recording meter keeps.</summary>
    public const int BarCount = 14;

    private DateTimeOffset? _hiddenNotice;
    private string? _quietMicName;
    private SpeechGate.Nudge? _speechNudge;
    private bool _gateQuiet;
    private BarAnchor _barAnchor = BarAnchor.Center;
    private bool _translateAvailable = true;
    private BarSnapshot _bar = BarSnapshot.Initial;
    private bool _isSessionShown;
    private bool _barResident;
    private bool _chromeSuppressed;
    private ShownMessage? _message;
    private bool _messageDetailShown;
    private Target? _pointerTarget;
    private bool _canCancelTakes;
    private ProTip? _holdTip;
    private ProTip? _lineTip;
    private ProTip? _barTip;
    private FloatBarApp? _barApp;
    private TipClockState? _tipClock;
    private bool _isHandsFree;
    private bool _translateOn;
    private bool _isExpanded;
    private bool _isPointerOver;
    private int _openedFinding;
    private bool _findingsPending;
    private StyleTag? _styleTag;
    private bool _styleTagShown;
    private IReadOnlyList<MicMenuRow>? _micMenu;
    private string? _micMenuHovered;
    private int? _remainingSeconds;
    private bool _isChatting;
    private bool _composerFocused;
    private bool _isDictatingFollowUp;
    private bool _isTranscribingFollowUp;
    private string? _composerNotice;
    private int _take;
    private PillPhase _phase = PillPhase.Recording;
    /// <summary>
    /// A private copy, so PushLevel's in-place shifting never alters the shared RestingLevels
    /// array.
    /// </summary>
    private float[] _levels = RestingLevels.ToArray();
    private MicKind _micKind = MicKind.Generic;
    private string _micMenuSelected = "";
    private readonly ObservableCollection<CoachChatTurn> _chat = [];
    private string _draft = "";
    /// <summary>
    /// The countdown stays hidden until 60 seconds remain, unless CountdownLead is changed.
    /// </summary>
    private int _countdownLead = 60;

    /// <summary>
    /// Every slot starts at the same low baseline of 0.06, so the meter at rest draws a row of
    /// equal short bars.
    /// </summary>
    private static readonly float[] RestingLevels = Enumerable.Repeat(0.06f, BarCount).ToArray();

    public Action<int>? OnHideBar;
    public Action<MessageAction>? OnMessageAction;
    public Action? OnMessageDismiss;
    public Action<DetailAction>? OnDetailAction;
    /// <summary>Raised when a shown message gives way to another surface.</summary>
    public Action? OnSurfaceTaken;
    public Action? OnCancelTakes;
    public Action? OnOpenCelebration;
    public Action? OnProTipNotNow;
    public Action? OnProTipAct;
    public Action? OnBarOpened;
    /// <summary>A transform the bar asked for itself.</summary>
    public Action<TransformKind>? OnBarTransform;
    public Action? OnBarDictate;
    public Action? OnBarMark;
    /// <summary>Pastes into the field the bar was opened over; answers whether it worked.</summary>
    public Func<int, int, bool>? OnBarPaste;
    public Action? OnBarAppSheet;
    public Action? OnToggleTranslate;
    public Action<Guid>? OnSeeTranslation;
    /// <summary>Stop or cancel - the terminating bar event.</summary>
    public Action? OnConfirm;
    public Action? OnCancel;
    public Action? OnPickMicrophone;
    /// <summary>Choose a specific input device by its stable id.</summary>
    public Action<string>? OnChooseMicrophone;
    /// <summary>Close the microphone menu without changing the selection.</summary>
    public Action? OnDismissMicMenu;
    public Action? OnTipEngaged;
    public Action? OnDismissTip;
    /// <summary>Let the held coach mark read as clear.</summary>
    public Action? OnDismissCoaching;
    public Action? OnSeeMore;
    public Action? OnOpenChat;
    public Action? OnCloseChat;
    public Action<string>? OnAskFollowUp;
    /// <summary>Begin spoken follow-up input.</summary>
    public Action? OnDictateFollowUp;

    /// <summary>What each measured width is — set where the window's text can be measured.</summary>
    public static Func<PillState, double> MeasureRecording = state => 160;
    public static Func<string, double, double> MeasureMessage = (text, _) => 0;
    public static Func<string, double> MeasureMessageAction = title => 0;
    public static Func<IReadOnlyList<string>, double> MeasureCelebration = words => 0;
    public static Func<string, double> MeasureStatusWord = text => 0;

    /// <summary>
    /// The session is shown by default. Passing false keeps Surface at the resting bar until
    /// IsSessionShown is set.
    /// </summary>
    public PillState(bool isSessionShown = true) => _isSessionShown = isSessionShown;

    /// <summary>Where the bar is being held.</summary>
    public BarAnchor BarAnchor
    {
        get => _barAnchor;
        set => SetProperty(ref _barAnchor, value);
    }

    public DateTimeOffset? HiddenNotice
    {
        get => _hiddenNotice;
        set => SetProperty(ref _hiddenNotice, value);
    }

    /// <summary>Whether each takeaway can be read in English.</summary>
    public bool TranslateAvailable
    {
        get => _translateAvailable;
        set => SetProperty(ref _translateAvailable, value);
    }

    /// <summary>What the bar is showing right now.</summary>
    public BarSnapshot Bar
    {
        get => _bar;
        private set => SetProperty(ref _bar, value);
    }

    /// <summary>What each hover asks of the bar and what each arrival still owes.</summary>
    public BarModel BarModel { get; } = new();

    /// <summary>Publishes the model as it stands at <paramref name="now"/>, so the views redraw from one snapshot.</summary>
    public void PublishBar(double now) => Bar = BarSnapshot.Of(BarModel, now);

    /// <remarks>
    /// The open menu belongs to a held spot, so settling there is not enough — it closes when
    /// the bar is let go.
    /// </remarks>
    public void RestBar()
    {
        var model = BarModel;
        // Returns early when there is nothing to clear, so an already resting bar is not published
        // again. The guard does not check LabelButton or LabelWarmUntil.
        if (model.Stage == BarStage.Rest && model.Sheet is null && model.Hovering is null)
            return;
        model.Stage = BarStage.Rest; model.Sheet = null; model.Hovering = null; model.LabelButton = null; model.LabelWarmUntil = null;
        // The bar is published at the current monotonic time so timed effects are measured from
        // this moment.
        PublishBar(Clock.Now);
    }

    /// <summary>What it is about, carried each turn so its fix can be talked about without hearing the take again.</summary>
    public string? Utterance { get; set; } = "";
    /// <summary>The words the coach brought back unchanged.</summary>
    public IReadOnlyList<string> SaidInEnglish { get; set; } = [];

    /// <summary>The conversation on screen — the questions asked and the answers they got.</summary>
    public ObservableCollection<CoachChatTurn> Chat => _chat;

    public bool IsSessionShown
    {
        get => _isSessionShown;
        set
        {
            // SetProperty reports whether the value changed. The side effects below run only on a
            // real change, never on a repeat write.
            if (!SetProperty(ref _isSessionShown, value))
                return;
            // The bar shows the session's status only while the session is shown, so the status
            // must be recomputed whenever visibility flips.
            SyncBarStatus();
            // Hiding the session while a message is up counts as the message giving way. Showing
            // the session again raises nothing.
            if (!value && Message is not null)
                OnSurfaceTaken?.Invoke();
        }
    }

    public bool BarResident
    {
        get => _barResident;
        set
        {
            // Residency decides whether the bar carries a status at all, so a change resyncs it.
            if (SetProperty(ref _barResident, value))
                SyncBarStatus();
        }
    }

    /// <summary>Hide the bar's controls, leaving the status.</summary>
    public bool ChromeSuppressed
    {
        get => _chromeSuppressed;
        set => SetProperty(ref _chromeSuppressed, value);
    }

    /// <summary>Whether one of the coach's cards is on the screen right now.</summary>
    public bool CardOnScreen => IsSessionShown && !ChromeSuppressed && Phase.IsCard;

    /// <summary>What this state asks its surface to show — decided here rather than by the window, so it is pinned down by a test.</summary>
    public SurfaceState Surface
    {
        get
        {
            // With no session shown, the surface falls back to this: the bar's own stage when it
            // is resident, otherwise nothing.
            var resting = BarResident ? SurfaceState.Of(Bar.Stage) : SurfaceState.Hidden;
            // A hidden session shows only the resting bar, even if a message or a phase would
            // otherwise claim the surface.
            if (!IsSessionShown)
                return resting;
            // A message outranks every phase. While one is set, the phase is not consulted.
            if (Message is { } shown)
                return SurfaceState.Of(MessageSpecFor(shown));
            // Idle and card phases leave the bar at rest. Recording widens by the visible share of
            // the style tag. Every status phase shares one status surface. CoachClear has its own
            // surface. The remaining kind, Celebrating, is measured from its words.
            return Phase.Kind switch
            {
                Kind.Idle or Kind.Tip or Kind.Translated or Kind.ProTip => resting,
                Kind.Recording => SurfaceState.Recording(MeasureRecording(this) + StyleTagShare),
                Kind.Processing or Kind.Coaching or Kind.Rewriting or Kind.Retrying => StatusSurface(),
                Kind.CoachClear => SurfaceState.AllClear,
                _ => SurfaceState.Celebration(MeasureCelebration(Phase.Words ?? Array.Empty<string>())),
            };

            SurfaceState StatusSurface()
            {
                // Bar.Status is null whenever the bar is not resident, so the status is built here
                // from the phase's words. This path is reached only for status kinds, whose words
                // are never null.
                var status = Bar.Status ?? new BarStatus(MeasureStatusWord(StatusWords(Phase) ?? ""), StatusClosable);
                // Without a resident bar, the status stands alone and only reacts to the pointer.
                if (!BarResident)
                    return SurfaceState.StatusAt(status, StatusLook.Alone(IsPointerOver));
                var stage = Bar.Stage;
                // A resident bar decides the status look: open when a sheet is open, waking with
                // progress T at level 1, and resting otherwise.
                return SurfaceState.StatusAt(status, stage.IsOpen ? StatusLook.Open : stage.Level == 1 ? StatusLook.Wake(stage.T) : StatusLook.Rest);
            }
        }
    }

    /// <summary>The message on screen, if any.</summary>
    public ShownMessage? Message
    {
        get => _message;
        set
        {
            if (!SetProperty(ref _message, value))
                return;
            // Clearing the message also closes its detail view, so a later message never opens
            // with the detail already showing.
            if (value is null)
                MessageDetailShown = false;
        }
    }

    /// <summary>Whether the player has opened the message's detail view.</summary>
    public bool MessageDetailShown
    {
        get => _messageDetailShown;
        set => SetProperty(ref _messageDetailShown, value);
    }

    /// <summary>Whichever target the pointer is over.</summary>
    public Target? PointerTarget
    {
        get => _pointerTarget;
        set => SetProperty(ref _pointerTarget, value);
    }

    /// <summary>Measures the message's text and chooses the controls it keeps.</summary>
    public MessageSpec MessageSpecFor(ShownMessage shown)
    {
        var def = shown.Def;
        var width = MeasureMessage(shown.Text, 13);
        var detail = shown.Detail;
        // The width is the wider of the text and the detail, so a long detail widens the message.
        // With no detail, the text alone sets the width.
        width = Math.Max(width, detail is not null ? MeasureMessage(detail, 12) : 0);
        var actionTitle = shown.ActionTitle;
        // The button gets 24 beyond its measured title, so a 60-wide title takes 84. With no
        // action, it takes no width.
        var actionWidth = actionTitle is not null ? MeasureMessageAction(actionTitle) + 24 : 0;
        var controls = def.Controls;
        // Off a take these offer you again, to a player who had already seen to them.
        var capturing = Phase.Kind == Kind.Recording;
        // Outside recording, a message about a continuing take loses all its controls.
        if (!capturing && def.TakeEffect.Kind == TakeEffectKind.Continue)
            controls = MessageControls.None;
        // Pause and discard only belong to a hands-free take.
        if (!(IsHandsFree && capturing))
            controls &= ~(MessageControls.Pause | MessageControls.Discard);
        return new MessageSpec(width, def.Lines, actionWidth, def.Sticky, controls, def.Severity);
    }

    /// <summary>Whether the message on screen needs the pointer.</summary>
    public bool MessageTakesPointer
    {
        get
        {
            var shown = Message;
            // The pointer is needed for a sticky message, one with an action, one with a catalog
            // detail, or one that keeps the Mic control after the rules above.
            return shown is not null && (shown.Def.Sticky || shown.Def.Action is not null || MessageCatalog.Detail(shown.Id) is not null || MessageSpecFor(shown).Controls.HasFlag(MessageControls.Mic));
        }
    }

    /// <summary>The measured width of the style tag.</summary>
    public double StyleTagWidth { get; set; }

    /// <summary>How much of the style tag's width is showing.</summary>
    public double StyleTagShare => Phase.Kind == Kind.Recording && StyleTag is not null
        ? StyleTagCollapse.Share(StyleTagShown, StyleTagWidth, IsHandsFree)
        : 0;

    public bool CanCancelTakes
    {
        get => _canCancelTakes;
        set
        {
            // Whether takes can be cancelled decides if the status is closable, which the bar's
            // status carries.
            if (SetProperty(ref _canCancelTakes, value))
                SyncBarStatus();
        }
    }

    /// <summary>Whether the status can be closed — a coaching status always, anything else when takes can be cancelled.</summary>
    public bool StatusClosable => Phase.Kind is Kind.Coaching or Kind.Rewriting || CanCancelTakes;

    /// <summary>Closes the status: dismisses coaching, or cancels the takes in flight.</summary>
    public void CloseStatus()
    {
        // Coaching and rewriting are always closable. Closing them dismisses the coaching instead
        // of cancelling takes, matching StatusClosable.
        if (Phase.Kind is Kind.Coaching or Kind.Rewriting)
        {
            OnDismissCoaching?.Invoke();
            return;
        }
        // Every other status reaches this point only when StatusClosable allowed it, which means
        // takes can be cancelled.
        OnCancelTakes?.Invoke();
    }

    /// <summary>The words a status phase shows, or <c>null</c> for a phase that is not a status.</summary>
    public static string? StatusWords(PillPhase phase) => phase.Kind switch
    {
        Kind.Processing => L.T("pill.status.transcribing"),
        Kind.Retrying => L.T("pill.status.retrying %lld %lld", phase.More, DictationRetry.Attempts),
        Kind.Coaching => L.T("pill.status.coaching"),
        Kind.Rewriting => L.T("win.pill.rewriting"),
        _ => null,
    };

    /// <summary>
    /// Mirror the session's status into the bar. Only applied when <see cref="IsSessionShown"/>
    /// and <see cref="BarResident"/> are both true.
    /// </summary>
    private void SyncBarStatus()
    {
        BarStatus? status = null;
        // Outside a shown session with a resident bar, the status stays null, which clears any
        // status the bar was carrying.
        if (IsSessionShown && BarResident)
        {
            var words = StatusWords(Phase);
            // Phases that are not statuses have no words and so leave the bar without a status.
            if (words is not null)
                status = new BarStatus(MeasureStatusWord(words), StatusClosable);
        }
        // An unchanged status leaves Bar untouched, so no change notification is raised.
        if (BarModel.Status == status)
            return;
        BarModel.Status = status;
        // The snapshot is read, changed, and written back through the setter so listeners hear of
        // the new status.
        var bar = Bar;
        bar = bar with { Status = status };
        Bar = bar;
    }

    public ProTip? HoldTip
    {
        get => _holdTip;
        set => SetProperty(ref _holdTip, value);
    }

    /// <summary>The coach's one aside shown beside the main, or <c>null</c> when there is none.</summary>
    public ProTip? LineTip
    {
        get => _lineTip;
        set => SetProperty(ref _lineTip, value);
    }

    /// <summary>The small tip beside the bar control the player is reaching for.</summary>
    public ProTip? BarTip
    {
        get => _barTip;
        set => SetProperty(ref _barTip, value);
    }

    public FloatBarApp? BarApp
    {
        get => _barApp;
        set => SetProperty(ref _barApp, value);
    }

    public void ToggleBarSheet(BarSheet sheet)
    {
        BarModel.Toggle(sheet);
        // This is raised for Settings on every toggle, whether the sheet opened or closed.
        if (sheet == BarSheet.Settings)
            OnBarAppSheet?.Invoke();
        PublishBar(Clock.Now);
    }

    /// <summary>Shut the open menu.</summary>
    public void CloseBarSheet()
    {
        // Closing when nothing is open does nothing and publishes nothing.
        if (BarModel.Sheet is null) return;
        BarModel.Sheet = null;
        PublishBar(Clock.Now);
    }

    /// <summary>Paste into the field the bar was opened over; when that fails the menu just closes.</summary>
    public void PasteFromBar(int count, int offset)
    {
        // A missing handler counts as a failed paste, just like a false answer.
        if (OnBarPaste?.Invoke(count, offset) != true)
        {
            CloseBarSheet();
            return;
        }
        // The Pasted flash is stamped with the current time, which it is timed from. The sheet is
        // not closed on success.
        BarModel.ShowFlash(BarFlash.Pasted, Clock.Now);
        PublishBar(Clock.Now);
    }

    /// <summary>Where the tip's clock has got to, or <c>null</c> when the tip has none.</summary>
    public TipClockState? TipClock
    {
        get => _tipClock;
        set => SetProperty(ref _tipClock, value);
    }

    public PillPhase Phase
    {
        get => _phase;
        set
        {
            if (!SetProperty(ref _phase, value))
                return;
            // Status words and closability both depend on the phase, so every phase change resyncs
            // the bar.
            SyncBarStatus();
            // Any phase other than Idle takes the surface from a shown message. Going to Idle
            // leaves the message where it is.
            if (value.Kind != Kind.Idle && Message is not null)
                OnSurfaceTaken?.Invoke();
        }
    }

    public IReadOnlyList<float> Levels => _levels;

    public bool IsHandsFree
    {
        get => _isHandsFree;
        set => SetProperty(ref _isHandsFree, value);
    }

    /// <summary>Whether each takeaway reads in English.</summary>
    public bool TranslateOn
    {
        get => _translateOn;
        set => SetProperty(ref _translateOn, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool IsPointerOver
    {
        get => _isPointerOver;
        set => SetProperty(ref _isPointerOver, value);
    }

    public int OpenedFinding
    {
        get => _openedFinding;
        set => SetProperty(ref _openedFinding, value);
    }

    public bool FindingsPending
    {
        get => _findingsPending;
        set => SetProperty(ref _findingsPending, value);
    }

    public MicKind MicKind
    {
        get => _micKind;
        set => SetProperty(ref _micKind, value);
    }

    public StyleTag? StyleTag
    {
        get => _styleTag;
        set => SetProperty(ref _styleTag, value);
    }

    public bool StyleTagShown
    {
        get => _styleTagShown;
        set => SetProperty(ref _styleTagShown, value);
    }

    public IReadOnlyList<MicMenuRow>? MicMenu
    {
        get => _micMenu;
        set => SetProperty(ref _micMenu, value);
    }

    public string MicMenuSelected
    {
        get => _micMenuSelected;
        set => SetProperty(ref _micMenuSelected, value);
    }

    public string? MicMenuHovered
    {
        get => _micMenuHovered;
        set => SetProperty(ref _micMenuHovered, value);
    }

    public int? RemainingSeconds
    {
        get => _remainingSeconds;
        set => SetProperty(ref _remainingSeconds, value);
    }

    /// <summary>The lead, in seconds, before the countdown shows.</summary>
    public int CountdownLead
    {
        get => _countdownLead;
        set => SetProperty(ref _countdownLead, value);
    }

    public bool IsChatting
    {
        get => _isChatting;
        set => SetProperty(ref _isChatting, value);
    }
    public string Draft
    {
        get => _draft;
        set => SetProperty(ref _draft, value);
    }
    public bool ComposerFocused
    {
        get => _composerFocused;
        set => SetProperty(ref _composerFocused, value);
    }
    public bool IsDictatingFollowUp
    {
        get => _isDictatingFollowUp;
        set => SetProperty(ref _isDictatingFollowUp, value);
    }
    public bool IsTranscribingFollowUp
    {
        get => _isTranscribingFollowUp;
        set => SetProperty(ref _isTranscribingFollowUp, value);
    }
    /// <summary>What is shown under the conversation.</summary>
    public string? ComposerNotice
    {
        get => _composerNotice;
        set => SetProperty(ref _composerNotice, value);
    }

    /// <summary>A name for the microphone a muted message is about.</summary>
    public string? QuietMicName
    {
        get => _quietMicName;
        set => SetProperty(ref _quietMicName, value);
    }

    /// <summary>The hands-free session saying it is about to end. Cleared on every take.</summary>
    public SpeechGate.Nudge? SpeechNudge
    {
        get => _speechNudge;
        set => SetProperty(ref _speechNudge, value);
    }

    public bool GateQuiet
    {
        get => _gateQuiet;
        set => SetProperty(ref _gateQuiet, value);
    }

    /// <summary>What the pill reads for the current nudge, or <c>null</c> when there is none.</summary>
    public (string Headline, string Body)? NudgeText => SpeechNudge?.Kind switch
    {
        SpeechGate.NudgeKind.Quiet => (L.T("pill.nudge.quiet"), L.T("pill.nudge.quiet.help")),
        SpeechGate.NudgeKind.StillThere => (L.T("pill.nudge.stillThere"), L.T("pill.nudge.stillThere.help")),
        SpeechGate.NudgeKind.Stopping => (L.T("pill.nudge.stopping %lld", SpeechNudge!.Seconds), L.T("pill.nudge.stopping.help %lld", SpeechNudge.Seconds)),
        _ => null,
    };

    /// <summary>
    /// Processing and retrying take the pointer only when the status can be closed or a message
    /// needs it. CoachClear and Idle depend on the message alone.
    /// </summary>
    public bool IsInteractive => Phase.Kind switch
    {
        Kind.Recording or Kind.Coaching or Kind.Rewriting or Kind.Tip or Kind.Translated or Kind.ProTip or Kind.Celebrating => true,
        Kind.Processing or Kind.Retrying => CanCancelTakes || MessageTakesPointer,
        _ => MessageTakesPointer,
    };

    /// <summary>Whether one of the coach's cards is up for the player to read.</summary>
    public bool IsShowingTip => Phase.IsCard;

    /// <summary>Which take is on screen — counted up by every <see cref="Reset"/>.</summary>
    public int Take
    {
        get => _take;
        private set => SetProperty(ref _take, value);
    }

    /// <param name="handsFree">Set in the same write as the take, so the pill is never drawn with one from the take before it.</param>
    public void Reset(bool handsFree = false)
    {
        // The take number rises before anything else, so handlers reacting to the writes below
        // already see the new take.
        Take++;
        // Setting Recording goes through the Phase setter, so a message still shown gives way and
        // the bar's status is resynced.
        Phase = PillPhase.Recording;
        QuietMicName = null;
        SpeechNudge = null;
        GateQuiet = false;
        // This is written with the rest of the reset, before any drawing, so pause and discard
        // rules never read the previous take's mode.
        IsHandsFree = handsFree;
        HoldTip = null;
        LineTip = null;
        IsExpanded = false;
        OpenedFinding = 0;
        FindingsPending = false;
        MessageDetailShown = false;
        StyleTag = null;
        StyleTagShown = false;
        MicMenu = null;
        MicMenuHovered = null;
        RemainingSeconds = null;
        // A fresh copy of the resting levels. Reusing the old array would carry the last take's
        // meter into this one.
        _levels = RestingLevels.ToArray();
        // Every new take ends any follow-up conversation from the one before.
        EndChat();
        // _levels was replaced directly, bypassing SetProperty, so the change is announced by
        // hand.
        Raise(nameof(Levels));
    }

    public void EndChat()
    {
        IsChatting = false;
        Chat.Clear();
        Draft = "";
        ComposerFocused = false;
        // A follow-up in flight belongs to the conversation it was taken for.
        IsDictatingFollowUp = false;
        IsTranscribingFollowUp = false;
        // The notice belongs to the conversation — left up it would follow on to the next coaching.
        ComposerNotice = null;
    }

    /// <summary>Shifts the meter one step and adds the newest level, clamped to 0–1.</summary>
    public void PushLevel(float level)
    {
        // The oldest level at index 0 drops out and the others move down one. With 14 bars, slots
        // 1–13 become 0–12 and the new level goes in slot 13.
        Array.Copy(_levels, 1, _levels, 0, BarCount - 1);
        // Out-of-range input is pinned to the ends, so 1.4 is stored as 1 and -0.2 as 0.
        _levels[BarCount - 1] = Math.Clamp(level, 0f, 1f);
        // The array is changed in place, which SetProperty cannot see, so Levels is raised
        // explicitly.
        Raise(nameof(Levels));
    }
}
