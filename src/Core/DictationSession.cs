/*
 * Turns hotkey, pill and bar events into dictation takes and moves each take through the phases
 * Idle, Starting, Recording and Transcribing, while driving one shared PillState that the pill
 * window renders. Start wires the recorder, hotkey monitor, settings and pill callbacks, and
 * recorder levels and delayed actions are posted back to the UI thread, where the session's fields
 * are read and written. BeginRecording opens the microphone and streams audio slices,
 * FinishRecording stops it and queues the take in _inFlight, and DeliverRecording drops empty,
 * accidental or silent audio before handing the rest on for transcription. Coaching readings, pro
 * tips, celebrations and notices all compete for the same pill, so each path checks the phase and
 * what is showing before taking the floor. Items that arrive while the pill is busy are held until
 * PresentTipsIfReady finds the desk idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using NorneVik.Platform;
using NorneVik.Ui;

namespace NorneVik.Core;

/// <summary>
/// The dictate → delivery choreography. Holding the key (or tapping hands-free)
/// starts the microphone; letting go stops it, transcribes the take and pastes the
/// text at the cursor, while coaching readings, notices and retries share the pill.
/// Hands-free ends with another tap; Escape cancels the take being recorded.
/// </summary>
public sealed partial class DictationSession
{
    private readonly HotkeyMonitor _hotkey = new();
    private readonly AudioRecorder _recorder = new();
    private readonly PillState _pillState = new();
    private PillWindow? _pill;
    /// <summary>
    /// In the last 60 seconds before the cap, the duration watch publishes a whole-second countdown
    /// and polls every 200 ms instead of every second.
    /// </summary>
    private const double CountdownLeadSeconds = 60.0;
    /// <summary>
    /// Read once when the type initialises. With the 600 s cap and the 60 s lead, the countdown
    /// appears after 540 s of recording.
    /// </summary>
    private static readonly double MaxRecordingSeconds = ReadMaxRecordingSeconds();
    /// <summary>
    /// Cancels the duration watch loop of the current take. StartMaxDurationWatch replaces it for
    /// each take, and finishing or cancelling a take cancels it.
    /// </summary>
    private CancellationTokenSource? _maxDuration;

    /// <summary>The recording cap, in seconds.</summary>
    private static double ReadMaxRecordingSeconds() => 600.0;

    /// <summary>How much audio goes up per slice while the person is still speaking.</summary>
    private const double UploadSliceSeconds = 5.0;
    /// <summary>How long the coaching indicator may stay up before it is hidden.</summary>
    private const double CoachingIndicatorSeconds = 25.0;
    /// <summary>
    /// The pending wake-up that reruns RunTipCountdown at the countdown's next event. It is
    /// cancelled every time the countdown is rerun or the tip is dismissed.
    /// </summary>
    private CancellationTokenSource? _tipDismiss;
    private CancellationTokenSource? _coachingIndicator;
    /// <summary>
    /// Null means no deadline is running: either no card is shown, or the card was engaged and
    /// stays until the person leaves it.
    /// </summary>
    private TipCountdown? _tipCountdown;
    /// <summary>
    /// Bumped by each RunTipCountdown and DismissTip, so a wake-up scheduled earlier sees a newer
    /// generation and does nothing.
    /// </summary>
    private int _tipClockGeneration;
    /// <summary>
    /// The last pointer-over value handed to TipPointer, so the handler reacts only when it
    /// actually changes.
    /// </summary>
    private bool _tipPointerOver;
    private bool _tipEngagedValue;
    /// <summary>
    /// Seconds left on an after-read countdown when the card was engaged again. They seed the next
    /// after-read countdown, and clearing _tipEngaged forgets them.
    /// </summary>
    private double? _afterReadLeft;
    /// <summary>
    /// Evidence from the last TakeFinished event. PresentTipsIfReady consumes it to decide on a pro
    /// tip, and a gap-word reading for the same entry may add its gaps first.
    /// </summary>
    private TakeEvidence? _heldEvidence;
    /// <summary>
    /// Set by the bar's dictate button just before its hands-free toggle. BeginRecording consumes
    /// it, and a toggle refused as an echo clears it.
    /// </summary>
    private bool _nextTakeFromBar;
    private CancellationTokenSource? _barTipWait;
    private ProTip? _visibleProTip;
    private CancellationTokenSource? _proTipLeave;
    private CancellationTokenSource? _holdTipWait;
    private Shortcut? _holdShortcut;   // the binding pressed for the take in flight
    /// <summary>
    /// The celebration's own dwell clock. While it is non-null, PresentTipsIfReady holds everything
    /// back.
    /// </summary>
    private TipCountdown? _celebrationClock;
    private CancellationTokenSource? _celebrationWake;
    /// <summary>
    /// Bumped on each run and on cancellation, so a celebration wake-up scheduled before then does
    /// nothing.
    /// </summary>
    private int _celebrationGeneration;
    /// <summary>
    /// True only for the duration of EndCelebration(openCard: true), so the card presented behind
    /// the celebration opens expanded and engaged.
    /// </summary>
    private bool _openNextCard;
    public const double CelebrationSeconds = 2.5;
    /// <summary>
    /// The most recently started coaching stream. Starting another one cancels it, and readings
    /// with an early lead stop streaming once they are no longer the newest.
    /// </summary>
    private Guid? _newestCoachStream;
    /// <summary>
    /// A translation card that finished while its stream had no card to finish into; it waits for
    /// PresentTipsIfReady.
    /// </summary>
    private TranslationCard? _heldTranslation;
    /// <summary>Up to three tips read while something else had the floor may wait here.</summary>
    private const int MaxHeldTips = 3;
    /// <summary>
    /// The number of coaching readings still running. Any nonzero count blocks PresentTipsIfReady
    /// and keeps the coaching indicator up when the last take leaves.
    /// </summary>
    private int _coachInFlight;
    /// <summary>
    /// Bumped by DismissCoaching. Readings started under an older generation still write to history
    /// but are no longer shown, held or counted.
    /// </summary>
    private int _coachGeneration;
    /// <summary>
    /// Counted only for English readings with no typed text and no gap words. The all-clear needs
    /// at least one clean answer and zero failures.
    /// </summary>
    private int _coachCleanAnswers;
    private int _coachFailures;
    /// <summary>
    /// The coaching card on screen. Its StreamId stays set while its stream may still update it,
    /// and is cleared once the card holds a complete reading.
    /// </summary>
    private CoachBatchItem? _visibleBatch;
    /// <summary>
    /// The take that is starting or recording. It is null once that take is finished, cancelled or
    /// settled, which many guards rely on.
    /// </summary>
    private Take? _current;
    /// <summary>
    /// The newest cursor take, which MakeTake considers when deciding whether a new take continues
    /// the same sentence.
    /// </summary>
    private Take? _lastCursorTake;
    /// <summary>
    /// The stop task of the most recent capture. The next start awaits it, so two captures never
    /// overlap on the device.
    /// </summary>
    private Task<AudioRecorder.Stopped>? _lastStop;
    /// <summary>
    /// Non-null while a transform runs. It blocks new transforms, retries and early coaching
    /// presentation.
    /// </summary>
    private CancellationTokenSource? _transform;
    private Phase _phaseValue;
    /// <summary>
    /// Meaningful only while recording. A hold take can be promoted to hands-free, but a hands-free
    /// take is never turned back into a hold.
    /// </summary>
    private Trigger _trigger;
    public Action<MainTab>? OnRequestWindow;
    public Action? OnRequestEntitlement;
    public Action<DetailPlace>? OnOpenPlace;
    public Action<Guid?>? OnShowSuggestionsCard;
    /// <summary>
    /// A hands-free toggle that arrived while the microphone was still starting; it is applied when
    /// the take reaches Recording.
    /// </summary>
    private bool _promoteWhenReady;
    /// <summary>
    /// Remembers when a hands-free toggle ended a take, so a toggle that follows at once is refused
    /// as its echo rather than starting a new take.
    /// </summary>
    private RestartGuard _restartGuard;
    /// <summary>
    /// At most three asides are shown under the lead finding. Any beyond that are passed on only as
    /// a count of more.
    /// </summary>
    private const int MaxAsidesShown = 3;
    /// <summary>
    /// Per-take level watcher. It is null for composer takes and between takes, which turns
    /// UpdateMicSignal into a no-op.
    /// </summary>
    private AudioLevelMonitor? _levelMonitor;
    /// <summary>
    /// Keeps the dead-microphone notice to one per take. It is reset in StartMaxDurationWatch and
    /// set only when Raise actually showed the notice.
    /// </summary>
    private bool _micDeadRaised;
    /// <summary>
    /// The style words last announced. StyleTagRule compares against them, so the same style is not
    /// announced again take after take.
    /// </summary>
    private string? _lastAnnouncedStyle;
    private IDisposable? _styleTagCollapse, _styleTagDrop;
    /// <summary>
    /// A 200 ms ticker that exists only while the active notice has a timeout.
    /// </summary>
    private DispatcherTimer? _messageClock;
    /// <summary>
    /// The background loop that checks every 10 s whether the server answers again. It runs only
    /// while the active notice clears on ServerUp.
    /// </summary>
    private CancellationTokenSource? _serverProbe;
    /// <summary>
    /// True only while Raise writes the pill phase, so MessageReplaced can ignore the surface
    /// change the notice itself caused.
    /// </summary>
    private bool _placingMessage;
    /// <summary>
    /// The action behind the active notice's Retry button. It is kept only for notices whose action
    /// is Retry and dropped once no notice is shown.
    /// </summary>
    private Action? _messageRetry;
    private bool _updatePausedSaid;

    /// <summary>
    /// Words the coach says were said in English, waiting for a celebration. They are trimmed and
    /// deduplicated only when presented.
    /// </summary>
    private readonly List<string> _heldCelebration = new();
    private readonly LateCelebration _lateCelebration = new();
    /// <summary>
    /// One cancellation source per running reading, keyed by stream id and removed when the reading
    /// ends.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _coachStreams = new();
    /// <summary>
    /// Streams whose card was dismissed. StreamProgress stops them, and FinishStream treats their
    /// final result as handled and removes the marker.
    /// </summary>
    private readonly HashSet<Guid> _closedCoachStreams = new();
    /// <summary>
    /// Coaching cards waiting for the surface. HoldTip keeps at most MaxHeldTips and drops the
    /// oldest first.
    /// </summary>
    private readonly List<CoachBatchItem> _heldTips = new();
    /// <summary>
    /// Takes that have finished recording and are being delivered, in the order they finished. A
    /// take leaves the list only through Settle.
    /// </summary>
    private readonly List<Take> _inFlight = new();
    private readonly HoldKey _holdKey = new(null);
    private readonly MessageCoordinator _messages = new();

    public PillState PillState => _pillState;
    public bool IsHookInstalled => _hotkey.Core.IsInstalled;

    /// <summary>
    /// Clearing the flag also forgets _afterReadLeft, so the next card's after-read countdown
    /// starts fresh.
    /// </summary>
    private bool _tipEngaged
    {
        get => _tipEngagedValue;
        set
        {
            _tipEngagedValue = value;
            if (!value) _afterReadLeft = null;
        }
    }

    /// <summary>
    /// Leaving Recording for any phase restores ducked audio. This covers finishing, cancelling and
    /// any later reset of the phase.
    /// </summary>
    private Phase CurrentPhase { get => _phaseValue; set { var was = _phaseValue; _phaseValue = value; if (was == Phase.Recording && value != Phase.Recording) AudioDucking.Shared.Restore(); } }
    /// <summary>The microphone is starting or running.</summary>
    private bool MicBusy => CurrentPhase is Phase.Starting or Phase.Recording;
    /// <summary>
    /// The phase to fall back to when no microphone is active. For example, with two takes still
    /// being delivered it gives Transcribing, and with none it gives Idle.
    /// </summary>
    private Phase RestingPhase => _inFlight.Count > 0 ? Phase.Transcribing : Phase.Idle;
    /// <summary>
    /// All is true on an empty list, so with nothing in flight overlap is allowed. A composer or
    /// practice take in flight blocks a new take.
    /// </summary>
    private bool CanOverlap => _inFlight.All(t => t.Destination == Destination.Cursor);

    /// True when this take's pill is the one on screen — no capture has started since.
    private bool OwnsSurface(Take take) => !MicBusy && _inFlight.Count == 1 && _inFlight[0] == take;

    /// Cancellation is offered while every take in flight goes to the cursor.
    private void InFlightChanged()
    {
        // The explicit count check is needed because All is true on an empty list, and no ✕ should
        // appear when nothing is in flight.
        var cancellable = _inFlight.Count > 0
            && _inFlight.All(t => t.Destination == Destination.Cursor);
        // The property is written only when it changes, so its listeners hear only real changes.
        if (_pillState.CanCancelTakes != cancellable) _pillState.CanCancelTakes = cancellable;
    }

    /// <summary>
    /// Removes a take from the desk: it releases _current, drops the take from _inFlight and marks
    /// it finished. Once the last take has gone, Transcribing falls back to Idle.
    /// </summary>
    private void Settle(Take take)
    {
        if (_current == take) _current = null;
        // A take whose text never reaches the screen must not strip the sentence it was
        // hoping to join.
        if (take.Pasted == null && take.ContinuesPrevious && take.Previous is { } prev && !prev.IsDone)
            prev.StripFinalStop = false;
        // Remove returns false for a take that never finished recording, such as one whose start
        // failed, so only real changes recompute cancellability.
        if (_inFlight.Remove(take)) InFlightChanged();
        // Finish may wait for the previous take in a continued sentence before it reports done;
        // see Take.Finish.
        take.Finish();
        // Only Transcribing falls back here. A Starting or Recording phase belongs to a newer take
        // and is left alone.
        if (CurrentPhase == Phase.Transcribing && _inFlight.Count == 0) CurrentPhase = Phase.Idle;
    }

    /// The desk has gone idle, or the remaining takes in flight take the surface back.
    private void ReleaseSurface()
    {
        // While the microphone is starting or running, the recording pill owns the surface and
        // nothing here may replace it.
        if (MicBusy) return;
        if (_inFlight.Count == 0)
        {
            // A coaching reading still running keeps its indicator.
            if (_coachInFlight > 0)
            {
                // With no takes left but a reading still running, the desk is idle and the pill
                // switches to the coaching indicator instead of hiding.
                CurrentPhase = Phase.Idle;
                ShowCoachingIndicator();
            }
            else HidePillAndIdle();
        }
        else
        {
            // Remaining takes keep the pill in its processing state until they settle too.
            CurrentPhase = Phase.Transcribing;
            _pillState.Phase = PillState.PillPhase.Processing;
            _pill?.ShowPill();
        }
    }

    /// <summary>
    /// Cancel the takes in flight that have not started pasting: the ✕ beside the ring.
    /// Does nothing while the microphone is busy.
    /// </summary>
    private void CancelTakes()
    {
        // The recording pill owns the surface while the microphone is busy, so the ✕ for delivered
        // takes does nothing then.
        if (MicBusy) return;
        // A take whose paste has begun is left to finish, and one already cancelled is not counted
        // twice.
        var cancellable = _inFlight.Where(t => t.Destination == Destination.Cursor
            && !t.PasteStarted && !t.Cancelled).ToArray();
        if (cancellable.Length == 0) return;
        Log.Notice("Session", $"cancelling {cancellable.Length} take(s) in flight (status ✕)");
        foreach (var take in cancellable)
        {
            // Cancelled is set before Settle, so DeliverRecording, when it later runs for this
            // take, sees the flag and discards the audio instead of delivering it.
            take.Cancelled = true;
            take.Delivery.Cancel();        // a streamed paste already underway stops
            take.UploadLoop?.Cancel();
            take.UploadLoop = null;
            Settle(take);
        }
        // A discarded link is no longer the one to join: the next take starts on its own.
        if (_lastCursorTake is { Cancelled: true }) _lastCursorTake = null;
        // After the cancelled takes settle, the pill either hides, shows the coaching indicator,
        // or stays in processing for any takes still pasting.
        ReleaseSurface();
    }

    /// Make a take for the given destination, joined to the previous cursor take
    /// when the continuation rule says the sentence continues.
    private Take MakeTake(Destination destination, OnboardingFlow.Step? practiceStep,
        ForegroundApp.Snapshot? targetApp, bool formatting)
    {
        // Only cursor takes are chained. Composer and practice takes never join or become the
        // previous take.
        var take = new Take(destination, practiceStep, targetApp, formatting);
        if (destination != Destination.Cursor) return take;
        var prev = _lastCursorTake;
        if (prev != null)
        {
            // A previous take that is already done needs no ordering, so only one still in flight
            // is kept as Previous by default.
            take.Previous = prev.IsDone ? null : prev;
            // The rule sees this take's key down and app, the previous key up and app, whether the
            // previous take is still in flight, and both formatting flags.
            take.ContinuesPrevious = ContinuationRule.Continues(
                take.KeyDown, take.App, formatting, prev.KeyUp, !prev.IsDone, prev.App, prev.Formatting);
            if (take.ContinuesPrevious)
            {
                // A continuing take always points at its predecessor, done or not; Take.Finish
                // only waits when that predecessor is not yet done.
                take.Previous = prev;
                // If the previous take has not been pasted yet, it loses its final stop.
                if (!prev.IsDone && prev.Pasted == null) prev.StripFinalStop = true;
                Log.Notice("Session", "take continues the previous one ("
                    + (prev.IsDone ? "pasted" : "in flight") + ")");
            }
        }
        // Every cursor take becomes the next link, whether it continues or not, so continuation is
        // judged only against the immediately previous take.
        _lastCursorTake = take;
        return take;
    }

    /// <summary>
    /// Quiet means no phase, no session surface on the pill and no open bar stage.
    /// </summary>
    public bool IsQuiet => CurrentPhase == Phase.Idle && !_pillState.IsSessionShown && !_pillState.Bar.Stage.IsOpen;
    public bool IsIdle => CurrentPhase == Phase.Idle;
    /// <summary>Read as the pill takes the take's mode, at the press: the microphone may still be starting.</summary>
    public bool IsRecordingHandsFree => MicBusy && _pillState.IsHandsFree;

    /// <summary>
    /// Entry point for callers outside the hook; there is no pressed shortcut, so hold tips fall
    /// back to the first dictation binding.
    /// </summary>
    public void Perform(HotkeyEvent e) => Handle(e, null);

    /// <summary>
    /// Call once before anything else. The pill window is created here, so before Start every
    /// _pill?. call elsewhere does nothing.
    /// </summary>
    public void Start()
    {
        // Warm the voice detector before the first hold.
        ReadyVoiceDetector.Shared.Prepare();
        // PillState exists from construction, so the window binds to state that other members may
        // already have written.
        _pill = new PillWindow(_pillState);
        new PointerMic(_pillState).Start();
        // Levels arrive off the UI thread and are posted at Background priority, so drawing the
        // ring yields to input.
        _recorder.OnLevel = level => Dispatcher.UIThread.Post(() => _pillState.PushLevel(level), DispatcherPriority.Background);
        // The take and the clock reading are captured where the level arrives, and a level that
        // reaches the UI thread after the take changed is dropped.
        _recorder.OnRawLevel = rms =>
        {
            // Stamped where the level arrives, applied on the UI thread to the take it belongs to.
            var take = _current;
            var at = PillState.Clock.Now;
            Dispatcher.UIThread.Post(() =>
            {
                if (take == null || _current != take || _levelMonitor == null) return;
                _levelMonitor.Frame(rms, at);
                UpdateMicSignal();
            }, DispatcherPriority.Background);
        };
        // Hook events go straight to Handle together with the shortcut that produced them.
        _hotkey.OnEvent = Handle;
        // The pill's ✓ and ✕ use the same finish and cancel paths as the keys, each with its own
        // log reason.
        _pillState.OnConfirm = () => FinishRecording("pill ✓");
        _pillState.OnCancel = () => CancelRecording("pill ✕");
        _pillState.OnPickMicrophone = OpenMicrophoneMenu;
        _pillState.OnChooseMicrophone = ChooseMicrophone;
        _pillState.OnDismissMicMenu = DismissMicrophoneMenu;
        _pillState.TranslateOn = Settings.Shared.TranslateEnabled;
        _pillState.TranslateAvailable = Settings.Shared.TranslateAvailable;
        // When translation is unavailable, the button opens the spoken-languages place instead of
        // toggling, and no tip event is emitted.
        _pillState.OnToggleTranslate = () =>
        {
            if (!Settings.Shared.TranslateAvailable)
            {
                OnOpenPlace?.Invoke(DetailPlace.SpokenLanguages);
                return;
            }
            Settings.Shared.TranslateEnabled = !Settings.Shared.TranslateEnabled;
            EmitTip(new TipEvent.TranslateSwitched(Settings.Shared.TranslateEnabled, false));
        };
        // Keeps the pill's translate flags in step with the settings, however they were changed.
        Settings.Shared.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Settings.TranslateEnabled)) _pillState.TranslateOn = Settings.Shared.TranslateEnabled;
            if (e.PropertyName == nameof(Settings.TranslateAvailable)) _pillState.TranslateAvailable = Settings.Shared.TranslateAvailable;
        };
        MicrophoneSelection.Shared.OnSwitch = AnnounceMicrophoneSwitch;
        MicrophoneSelection.Shared.OnConnected = () => Signal(MessageSignal.MicReconnected);
        MicrophoneSelection.Shared.StartListening();
        _pillState.OnMessageAction = PerformMessageAction;
        _pillState.OnMessageDismiss = DismissMessage;
        _pillState.OnSurfaceTaken = MessageReplaced;
        _pillState.OnDetailAction = PerformDetailAction;
        // Account changes end the notices that were waiting for them.
        var account = (SessionStore.Shared.State.IsSignedIn, SessionStore.Shared.State.CanDictate);
        SessionStore.Shared.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(SessionStore.State)) return;
            var now = (SessionStore.Shared.State.IsSignedIn, SessionStore.Shared.State.CanDictate);
            if (now == account) return;
            account = now;
            // Signals are posted to the UI thread, because the store may raise its change from
            // elsewhere.
            Dispatcher.UIThread.Post(() =>
            {
                if (now.IsSignedIn) Signal(MessageSignal.SignedIn);
                if (now.CanDictate) Signal(MessageSignal.PlanChosen);
            });
        };
        // Said once when an automatic install is refused, unless it would displace a card or status.
        Updater.AutomaticInstallRefused += () => Dispatcher.UIThread.Post(() =>
        {
            if (_updatePausedSaid) return;
            // Stays silent while recording, or when a card, status or all-clear is shown. In those
            // cases the flag stays false, so a later refusal can still say it.
            if (MicBusy || (_pillState.IsSessionShown && NoticeWouldDisplace(_pillState.Phase))) return;
            _updatePausedSaid = Raise(PillMessage.UpdatePaused);
        });
        // The flag is set only when not recording, so a bar press that ends a hands-free take does
        // not mark the next take as coming from the bar.
        _pillState.OnBarDictate = () =>
        {
            if (CurrentPhase != Phase.Recording) _nextTakeFromBar = true;
            Perform(HotkeyEvent.HandsFreeToggle);
        };
        _pillState.OnBarOpened = () => EmitTip(new TipEvent.BarOpened());
        // The sheet closes first, and a transform from the bar starts only when the desk is idle.
        _pillState.OnBarTransform = kind =>
        {
            _pillState.CloseBarSheet();
            if (CurrentPhase == Phase.Idle) BeginTransform(kind);
        };
        // Tip events raised elsewhere in the app reach EmitTip through this sink.
        TipEvents.Sink = e => EmitTip(e);
        _pillState.OnBarMark = () => OnRequestWindow?.Invoke(MainTab.Home);
        // The hide menu puts the bar away for the time chosen.
        _pillState.OnHideBar = seconds =>
        {
            _pillState.CloseBarSheet();
            Settings.Shared.BarHiddenUntil = DateTimeOffset.Now.AddSeconds(seconds);
        };
        // The settings sheet speaks for the app the bar was opened over.
        _pillState.OnBarAppSheet = () => _pillState.BarApp = _pill?.LastOtherApp is { Exe: { } exe } app
            ? new FloatBarApp(System.IO.Path.GetFileNameWithoutExtension(exe), AppIds.DisplayName(AppIds.ForExe(exe) ?? exe),
                AppStyleTable.Category(exe, ForegroundApp.Title(app.Window), Settings.Shared.StyleApps))
            : null;
        // The recent text is read first, only to report whether anything was available.
        // PasteRecent reads it again and raises its own notice when there is nothing.
        _pillState.OnBarPaste = (count, offset) =>
        {
            var text = FloatBar.PasteText(FloatBarSheets.RecentItems(), count, offset);
            var ok = text != null;
            PasteRecent(count, offset);
            return ok;
        };
        // Engaging a tip also marks the matching get-started step.
        _pillState.OnTipEngaged = () =>
        {
            GetStarted.Shared.Mark(GetStarted.Step.OpenTip);
            EngageTip();
        };
        // Only the transitions into or out of pointing at a shown tip reach TipPointer.
        _pillState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is not (nameof(PillState.IsPointerOver) or nameof(PillState.Phase))) return;
            var over = _pillState.IsShowingTip && _pillState.IsPointerOver;
            if (over == _tipPointerOver) return;
            _tipPointerOver = over;
            TipPointer(over);
        };
        _pillState.OnDismissTip = () => { DismissTip(); PresentTipsIfReady(); }; // the next card behind it appears at once
        _pillState.OnDismissCoaching = DismissCoaching;
        _pillState.OnCancelTakes = CancelTakes;
        _pillState.OnProTipNotNow = DeclineProTip;
        _pillState.OnProTipAct = ActOnProTip;
        _pillState.OnOpenCelebration = () => EndCelebration(openCard: true);
        // Local state for the second pointer handler: only changes in pointing at a celebration
        // reach CelebrationPointer.
        var celebrationPointer = false;
        _pillState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is not (nameof(PillState.IsPointerOver) or nameof(PillState.Phase))) return;
            var over = _pillState.Phase.Kind == PillState.Kind.Celebrating && _pillState.IsPointerOver;
            if (over == celebrationPointer) return;
            celebrationPointer = over;
            CelebrationPointer(over);
        };
        _pillState.OnOpenChat = OpenChat;
        _pillState.OnCloseChat = CloseChat;
        _pillState.OnAskFollowUp = Ask;
        _pillState.OnDictateFollowUp = ToggleComposerDictation;
        // The entry id is read before DismissTip clears _visibleBatch; the suggestions card is
        // then opened for it.
        _pillState.OnSeeMore = () => { var entry = _visibleBatch?.EntryId; DismissTip(); OnShowSuggestionsCard?.Invoke(entry); };
        _pillState.OnSeeTranslation = entry => { DismissTip(); OnShowSuggestionsCard?.Invoke(entry); };
        // While a card invites engagement the arrows drive the card, not the field.
        _pillState.PropertyChanged += (_, _) =>
        {
            // Arrow keys are taken over only over an expanded-capable card that is not a pro tip,
            // while no chat or composer is using the keyboard.
            var intercept = _pillState.IsShowingTip && _pillState.Phase.Kind != PillState.Kind.ProTip
                && _pillState.IsPointerOver && !_pillState.IsChatting && !_pillState.ComposerFocused;
            if (_hotkey.ShouldInterceptArrows != intercept) _hotkey.ShouldInterceptArrows = intercept;
        };

        // Bindings are rebuilt on every settings change, so new keys apply without a restart.
        ApplyBindings();
        Settings.Shared.AnyChanged += ApplyBindings;
        _pill.StartResidency();
        // If the hook fails, the session keeps running without dictation keys; IsHookInstalled
        // reports the failure to callers.
        if (!_hotkey.Start())
        {
            Log.Error("Session", "The keyboard hook could not be installed; dictation keys will not work");
        }
    }

    public void ReleaseSystemSurfaces() => _hotkey.Stop();

    /// <summary>
    /// A transform with no keys assigned is left out of the bindings map entirely.
    /// </summary>
    private void ApplyBindings()
    {
        _hotkey.Bindings = new HotkeyBindings
        {
            Dictate = Settings.Shared.Dictation,
            PasteAgain = Settings.Shared.PasteAgain,
            HandsFree = Settings.Shared.HandsFree,
            ToggleTranslate = Settings.Shared.ToggleTranslate,
            Transforms = TransformInfo.All.Where(k => Settings.Shared.TransformKeys(k).Count > 0)
                .ToDictionary(k => k, k => Settings.Shared.TransformKeys(k)),
        };
    }

    /// The hold and grace rules live in `HoldKey`; this maps the session's phase onto it.
    private HoldKey.Phase HoldPhase => CurrentPhase switch
    {
        Phase.Idle => HoldKey.Phase.Idle,
        Phase.Starting => HoldKey.Phase.Starting,
        Phase.Recording => _trigger == Trigger.HandsFree ? HoldKey.Phase.RecordingHandsFree : HoldKey.Phase.RecordingHold,
        _ => HoldKey.Phase.Transcribing,
    };

    private void HandleDictateKey(HotkeyEvent e, Shortcut? shortcut)
    {
        // HoldKey turns the raw event into an action from the mapped phase, the current time and
        // the pressed shortcut; the switch below only carries that action out.
        var action = _holdKey.OnDictate(e, HoldPhase, DateTimeOffset.UtcNow, shortcut);
        LogPress(action);
        switch (action)
        {
            case HoldKey.Action.StartHold:
                // Starting a hold while earlier takes are delivered is allowed only when every one
                // of them goes to the cursor.
                if (CurrentPhase == Phase.Transcribing)
                {
                    if (!CanOverlap)
                    {
                        Log.Notice("Session", "dictate key pressed while a composer or walkthrough take is delivered — ignored");
                        break;
                    }
                    Log.Notice("Session", $"take started while {_inFlight.Count} earlier take(s) are delivered");
                }
                // The pressed shortcut is kept so hold tips can name the key actually being held.
                _holdShortcut = shortcut;
                BeginRecording(Trigger.Hold);
                break;

            case HoldKey.Action.FinishHandsFree:
                FinishRecording("dictate key pressed during a hands-free take");
                break;

            case HoldKey.Action.BeginGrace:
            case HoldKey.Action.FinishNow:
                Log.Info("Session", $"dictate key released (menu open: {_pillState.MicMenu != null})");
                // Releasing the key while the microphone menu is open also commits the hovered
                // row. An empty id means the system default, so null is passed.
                if (_pillState.MicMenu != null)
                {
                    // Releasing on a row commits it: an item to that device, the header for the
                    // system default.
                    if (_pillState.MicMenuHovered is { } id) MicrophoneSelection.Shared.Choose(id.Length == 0 ? null : id);
                }
                if (action == HoldKey.Action.FinishNow) { FinishRecording("dictate key released"); break; }
                // The generation is captured now, and the delayed check finishes the take only if
                // GraceExpired still reports true for it after the grace wait.
                int generation = _holdKey.GraceGeneration;
                var wait = TimeSpan.FromMilliseconds(_holdKey.GraceWaitMs);
                RunAsync(async () =>
                {
                    await Task.Delay(wait);
                    if (_holdKey.GraceExpired(generation)) FinishRecording("dictate key released");
                });
                break;

            case HoldKey.Action.AbandonStart:
                AbandonStart();
                break;

            // When overlap is not allowed, no case matches and the resync is ignored without a log
            // line.
            case HoldKey.Action.ResyncStart when CanOverlap:
                Log.Notice("Session", "resync with the microphone free — starting the take the press asked for");
                // A resync carries no known shortcut, so hold tips fall back to the first
                // dictation binding.
                _holdShortcut = null;
                BeginRecording(Trigger.Hold);
                break;
            case HoldKey.Action.ResyncIgnored:
                Log.Notice("Session", "resync mid-take — ignored; the take continues");
                break;
        }
    }

    private void LogPress(HoldKey.Action action)
    {
        // Only starts and phantom releases are logged; the last press's kind then picks the
        // message.
        if (action is not (HoldKey.Action.StartHold or HoldKey.Action.PhantomRelease)) return;
        var last = _holdKey.LastPress;
        switch (last.Kind)
        {
            case ReleaseGrace.PressKind.Caught:
                Log.Notice("Session", $"phantom release: dictate key back down {last.GapMs} ms after its release — the take continues");
                break;
            case ReleaseGrace.PressKind.Cut:
                Log.Notice("Session", $"phantom release after the take ended: dictate key back down {last.GapMs} ms after its release — the sentence was split; release grace on for {_holdKey.LastPressedKey}");
                break;
            case ReleaseGrace.PressKind.NearMiss:
                Log.Notice("Session", $"dictate key re-pressed {last.GapMs} ms after its release — a new take");
                break;
        }
    }

    private void Handle(HotkeyEvent e, Shortcut? shortcut)
    {
        // Marks when the press reached the UI thread, for the latency report made once the take is
        // running.
        if (e == HotkeyEvent.DictateDown) PressLatency.Mark("ui thread");
        if (e == HotkeyEvent.DictateDown && OnboardingFlow.Shared.IsActive)
        {
            var flow = OnboardingFlow.Shared;
            Log.Info("Onboarding", $"dictate key on {flow.CurrentStep}: phase {CurrentPhase}, window in front {flow.IsWindowInFront}, "
                + $"finishing {flow.IsFinishing} → key test {flow.IsTestingKey}, practice {flow.IsPracticing}, held {flow.IsTestingMicrophone}");
        }
        // Walkthrough tests take the keys only while idle; during a take, the keys act on that
        // take as usual.
        if (CurrentPhase == Phase.Idle)
        {
            // The walkthrough's key test takes the dictation keys; nothing is recorded.
            if (OnboardingFlow.Shared.IsTestingKey)
            {
                switch (e)
                {
                    case HotkeyEvent.DictateDown:
                    case HotkeyEvent.DictateResync:
                        // DictateDown and DictateResync both count as the key going down for the
                        // key test.
                        OnboardingFlow.Shared.KeyTest(true); return;
                    case HotkeyEvent.DictateUp:
                        OnboardingFlow.Shared.KeyTest(false); return;
                }
            }
            // The walkthrough's microphone test swallows the dictation keys.
            if (OnboardingFlow.Shared.IsTestingMicrophone
                && e is HotkeyEvent.DictateDown or HotkeyEvent.DictateUp or HotkeyEvent.HandsFreeToggle or HotkeyEvent.DictateResync)
                return;
        }
        // Transform keys never reach the dictation switch. Outside Idle they are swallowed without
        // effect.
        if (HotkeyEventInfo.Transform(e) is { } transformKind)
        {
            if (CurrentPhase == Phase.Idle) BeginTransform(transformKind);
            return;
        }
        switch (e)
        {
            case HotkeyEvent.DictateDown:
            case HotkeyEvent.DictateUp:
            case HotkeyEvent.DictateResync:
                HandleDictateKey(e, shortcut);
                break;

            case HotkeyEvent.HandsFreeToggle:
                // From Idle or Transcribing a toggle may start a take. If overlap is not allowed,
                // it falls through to the final break and is ignored.
                if (CurrentPhase is Phase.Idle or Phase.Transcribing)
                {
                    // A toggle arriving right after the one that ended a take is its echo.
                    var echo = _restartGuard.RefuseStart(MonotonicMs.Now);
                    if (echo is { } sinceMs)
                    {
                        _nextTakeFromBar = false;
                        Log.Notice("Session", $"hands-free toggle {sinceMs} ms after the one that ended a take — ignored as its echo (phase {CurrentPhase})");
                        break;
                    }
                    if (CanOverlap)
                    {
                        Log.Notice("Session", $"hands-free toggle t={MonotonicMs.Now} — starting a take (phase {CurrentPhase})");
                        BeginRecording(Trigger.HandsFree);
                        break;
                    }
                }
                else if (CurrentPhase == Phase.Starting)
                {
                    // The microphone is still starting, so the promotion is recorded and applied
                    // once the take reaches Recording.
                    _promoteWhenReady = true;
                    break;
                }
                else if (CurrentPhase == Phase.Recording && _trigger == Trigger.Hold)
                {
                    // A held take becomes hands-free: HoldKey stops expecting a release, and the
                    // pill switches to its hands-free look.
                    Log.Notice("Session", "promoted a hold take to hands-free");
                    _holdKey.PromotedToHandsFree();
                    _trigger = Trigger.HandsFree;
                    // A hold take that is already uploading joins the hands-free speech gate.
                    if (_current is { Uploader: not null })
                        StartGate(_current, speaking: true);
                    _pillState.IsHandsFree = true;
                    EndHoldTip();
                    EmitTip(new TipEvent.HandsFreeUsed(true));
                    break;
                }
                else if (CurrentPhase == Phase.Recording)
                {
                    // The press time is taken before finishing, and the guard learns of it
                    // afterwards, so an echo of this toggle is measured from the press.
                    var pressed = MonotonicMs.Now;
                    Log.Notice("Session", $"hands-free toggle t={pressed} — ending the take");
                    FinishRecording("hands-free key pressed again");
                    _restartGuard.Ended(pressed);
                    break;
                }
                break;

            case HotkeyEvent.Cancel:
                if (CurrentPhase == Phase.Recording)
                {
                    // The first Escape closes the microphone menu and the take continues; a second
                    // Escape cancels the take.
                    if (_pillState.MicMenu != null) { DismissMicrophoneMenu(); return; }   // the first Escape closes the menu
                    CancelRecording("Escape");
                }
                break;

            case HotkeyEvent.PasteAgain:
                PasteRecent(1, 0);
                break;

            case HotkeyEvent.TranslateToggle:
                if (!Settings.Shared.TranslateAvailable)
                {
                    // Outside an active recording pill, the unavailable notice is skipped when it
                    // would cover a card, a status or the all-clear.
                    if (!(MicBusy && _pillState.Phase.Kind == PillState.Kind.Recording) && _pillState.IsSessionShown
                        && NoticeWouldDisplace(_pillState.Phase)) break;
                    Raise(PillMessage.TranslateUnavailable);
                    break;
                }
                Settings.Shared.TranslateEnabled = !Settings.Shared.TranslateEnabled;
                EmitTip(new TipEvent.TranslateSwitched(Settings.Shared.TranslateEnabled, false));
                break;

            case HotkeyEvent.ArrowUp:
                // Arrow events arrive only while the hook intercepts them, which the pill state
                // handler allows only over a card.
                NavigateFindings(-1);
                break;

            case HotkeyEvent.ArrowDown:
                NavigateFindings(1);
                break;
        }
    }

    /// <summary>
    /// ↑ / ↓ move between the findings already on the card.
    /// </summary>
    private void NavigateFindings(int delta)
    {
        if (!_pillState.IsShowingTip) return;
        // Example: a card with a lead and two asides has a count of 3, so the index is clamped to
        // 0 through 2 and a step past either end returns without engaging.
        var count = 1 + (_pillState.Phase.Also?.Count ?? 0);
        var next = Math.Clamp(_pillState.OpenedFinding + delta, 0, count - 1);
        if (next == _pillState.OpenedFinding) return;
        // Moving between findings counts as engaging the card, which stops its countdown.
        _pillState.OnTipEngaged?.Invoke();
        _pillState.IsExpanded = true;
        _pillState.OpenedFinding = next;
    }

    /// <summary>An autonomous notice must never land over a card, a status, or the
    /// all-clear.</summary>
    internal static bool NoticeWouldDisplace(PillState.PillPhase phase)
        => phase.IsCard || phase.IsStatus || phase.Kind == PillState.Kind.CoachClear;

    private void PasteRecent(int count, int offset)
    {
        // Null means there is no recent dictation to paste.
        var text = FloatBar.PasteText(FloatBarSheets.RecentItems(), count, offset);
        if (text == null)
        {
            if (_pillState.IsSessionShown && NoticeWouldDisplace(_pillState.Phase)) return;
            Raise(PillMessage.NothingDictatedYet);
            return;
        }
        EmitTip(new TipEvent.PasteUsed());
        // The target is read now, before the asynchronous paste begins.
        var target = PasteTargetFromOurUi();
        RunAsync(async () =>
        {
            // NeedsNotice means the text could not be typed and was left on the clipboard.
            var delivery = await CursorPaster.PasteAsync(text, target, "recent");
            // Copied rather than typed: tell the person, unless a card or status has the floor.
            if (!delivery.NeedsNotice) return;
            if (_pillState.IsSessionShown && NoticeWouldDisplace(_pillState.Phase)) return;
            Raise(PillMessage.PasteCopied);
        });
    }

    /// <summary>The app a paste started from our own UI goes to: the last other app the
    /// pill saw, when the paste route accepts it.</summary>
    private ForegroundApp.Snapshot? PasteTargetFromOurUi()
    {
        // The route is asked with no current app, the last other app the pill saw, and this
        // process's id. The snapshot is returned only when the route accepts a target.
        var ourApp = (uint)Environment.ProcessId;
        var lastOther = _pill?.LastOtherApp;
        var otherApp = lastOther is { } o ? new PasteRoute.App(o.ProcessId, o.Exe) : default(PasteRoute.App?);
        return PasteRoute.Target(null, otherApp, ourApp) is null ? null : lastOther;
    }

    private void OpenChat()
    {
        // Chat opens only over a shown card.
        if (!_pillState.IsShowingTip) return;
        _tipEngaged = true;                      // the deadline no longer runs
        // The countdown is cleared and rerun, which clears the pill's clock display.
        _tipCountdown = null;
        RunTipCountdown();
        _pillState.IsExpanded = true;
        _pillState.IsChatting = true;
        _pill?.BeginTyping();
        _pillState.ComposerFocused = true;
    }

    private void CloseChat()
    {
        _pill?.EndTyping();
        // Chat mode stays on while there is conversation or a draft; closing only ends typing
        // then.
        if (_pillState.Chat.Count == 0 && _pillState.Draft.Length == 0)
            _pillState.IsChatting = false;
    }

    /// <summary>
    /// The mic in the composer starts hands-free dictation that goes into the draft;
    /// tapping it again ends it.
    /// </summary>
    private void ToggleComposerDictation()
    {
        // From Idle with a card shown, this opens chat and records hands-free into the composer. A
        // composer take in progress is finished, and every other phase is ignored.
        switch (CurrentPhase)
        {
            case Phase.Idle:
                if (!_pillState.IsShowingTip) break;
                if (!_pillState.IsChatting) OpenChat();
                BeginRecording(Trigger.HandsFree, Destination.Composer);
                break;
            case Phase.Recording when _current?.Destination == Destination.Composer:
                FinishRecording("composer microphone tapped");
                break;
        }
    }

    private void Ask(string question)
    {
        // A question needs the tip on screen as its subject.
        if (_pillState.Phase.Tip is not { } tip) return;
        var utterance = _pillState.Utterance;
        // History is taken before the new turns are added, and it leaves out any answer still
        // pending.
        var history = _pillState.Chat.Where(t => !t.Pending).ToArray();
        _pillState.Chat.Add(new CoachChatTurn { Role = ChatRole.User, Content = question });
        // A placeholder answer shows at once. SettleChatTurn fills it with the reply, or with the
        // unreachable message when the request fails.
        var awaiting = new CoachChatTurn { Role = ChatRole.Assistant, Content = "", Pending = true };
        _pillState.Chat.Add(awaiting);
        _pillState.Draft = "";
        _pillState.IsChatting = true;
        RunAsync(async () =>
        {
            try
            {
                var answer = await ServerClient.Shared.FollowUpAsync(question, tip, utterance, history);
                SettleChatTurn(awaiting, answer);
            }
            catch (Exception ex)
            {
                Log.Info("Session", "Follow-up failed: " + ex.Message);
                SettleChatTurn(awaiting, L.T("dictation.coach.unreachable"));
            }
        });
    }

    /// Replace a pending turn's body in whatever slot it still occupies.
    private void SettleChatTurn(CoachChatTurn turn, string text)
    {
        // The turn object is updated, then written back to its slot so the list sees a
        // replacement. If the chat was cleared meanwhile, IndexOf gives -1 and nothing is written.
        turn.Content = text;
        turn.Pending = false;
        var index = _pillState.Chat.IndexOf(turn);
        if (index >= 0) _pillState.Chat[index] = turn;
    }

    /// <summary>
    /// Ask the coach about a take: streamed when the server gave a coach id, the whole
    /// reading otherwise. The result is shown, held for later, or counted as clean.
    /// </summary>
    private void RequestCoaching(string text, string? coachId, string? recordId, Guid entryId,
        bool translate = false, string? typed = null, bool wantsGaps = false, string? otherLanguage = null)
    {
        // With coaching off there is no reading at all, and the in-flight count is untouched.
        if (!Settings.Shared.Coaching) return;
        // Gap words are asked for only when wanted, when not translating, and when another spoken
        // language is set.
        var gloss = wantsGaps && !translate && otherLanguage != null;
        // Captured now: if DismissCoaching runs before the result arrives, the mismatch stops the
        // result from being shown, held or counted.
        var generation = _coachGeneration;
        var streamId = Guid.NewGuid();
        // Only the newest stream keeps polling; starting this reading cancels the previous one's
        // token.
        if (_newestCoachStream is { } previous
            && _coachStreams.TryGetValue(previous, out var stale)) stale.Cancel();
        _newestCoachStream = streamId;
        var stop = new CancellationTokenSource();
        _coachStreams[streamId] = stop;
        // The count rises before the work starts and falls at the end of both the success and the
        // failure path.
        _coachInFlight++;
        _ = RunAsync(async () =>
        {
            try
            {
                var started = DateTime.UtcNow;
                CoachStream.Outcome outcome = new(null, null);
                // With a coach id the reading is polled as a stream, and StreamProgress decides
                // after each state whether polling continues.
                if (coachId != null)
                {
                    outcome = await CoachStream.RunAsync(
                        (after, fresh, cancel) => ServerClient.Shared.CoachPollAsync(
                            coachId, text, recordId, translate, after, fresh, cancel, gloss),
                        state => StreamProgress(streamId, generation, state, text, entryId, typed == null && !gloss),
                        () => DateTime.UtcNow, stop.Token);
                }
                // A stream that ended without a result stops its visible card from waiting for
                // more findings.
                if (outcome.Result == null && _visibleBatch is { } shown
                    && shown.StreamId == streamId) _pillState.FindingsPending = false;
                // With no streamed result, including when there was no coach id, the whole reading
                // is fetched in one call.
                var result = outcome.Result ?? await ServerClient.Shared.CoachAsync(
                    coachId, text, recordId, translate, gloss);
                IReadOnlyList<GapWord> gapWords = Array.Empty<GapWord>();
                if (!translate)
                {
                    (result, gapWords) = result.SplittingGaps();
                    if (gloss && generation == _coachGeneration
                        && _heldEvidence is { } held && held.EntryId == entryId)
                        _heldEvidence = held with { Gaps = gapWords };
                }
                var coachWaitMs = (int)(DateTime.UtcNow - started).TotalMilliseconds;
                var leadMs = outcome.LeadMs;
                // Timing is reported off the UI thread, and any failure of the report is
                // swallowed.
                _ = Fire(() => ServerClient.Shared.ReportTimingAsync(
                    "coach", coachWaitMs, null, null, leadMs, coachWaitMs));
                // Notes reach history whatever the generation, so a dismissed reading is still
                // stored.
                HistoryStore.Shared.AttachTranslationNotes(result.TryNext, result.SaidInEnglish, entryId);
                // Said-in-English words wait for a celebration, unless this reading's own card is
                // showing; DismissTip moves the late words back when that card goes.
                if (generation == _coachGeneration
                    && (_visibleBatch is not { } visibleNow || visibleNow.StreamId != streamId
                        || !_pillState.IsShowingTip))
                    _heldCelebration.AddRange(result.SaidInEnglish);
                // The server signalled that celebration words may follow, so a recheck runs with
                // the seconds already spent on this reading.
                if (result.CelebrationPending && coachId != null)
                    RecheckCelebration(coachId, recordId, entryId, result, generation,
                        (DateTime.UtcNow - started).TotalSeconds);
                // Typed text read as another language becomes a translation card. It is held only
                // if no visible, held or closed stream claimed it.
                if (typed != null && result.IsOtherLanguage)
                {
                    if (result.Tip is { } cardTip) HistoryStore.Shared.AttachCoaching(cardTip, result.Also, entryId);
                    if (generation == _coachGeneration && !FinishStream(streamId, null))
                        _heldTranslation = new TranslationCard(text, typed, result.TryNext, entryId)
                            { SaidInEnglish = result.SaidInEnglish };
                }
                else if (result.Tip is { } tip)
                {
                    HistoryStore.Shared.AttachCoaching(tip, result.Also, entryId);
                    if (generation == _coachGeneration)
                    {
                        var item = new CoachBatchItem(tip, result.Also, text, entryId)
                            { SaidInEnglish = result.SaidInEnglish, StreamId = streamId };
                        // FinishStream returns true when it updated a visible or held card, or
                        // when the stream had been closed; otherwise the card waits among the held
                        // tips.
                        if (!FinishStream(streamId, item)) HoldTip(item);
                    }
                }
                // No finding: a reading that is still this generation's and ends no shown line
                // counts as a clean sentence.
                else if (generation != _coachGeneration || !FinishStream(streamId, null))
                {
                    // Example: an English reading with no typed text and no gap words adds one
                    // clean answer; a reading in another language adds nothing.
                    if (generation == _coachGeneration
                        && result.Language.StartsWith("en", StringComparison.Ordinal)
                        && typed == null && gapWords.Count == 0)
                        _coachCleanAnswers++;
                }
            }
            catch (Exception ex)
            {
                // A failed reading counts against the all-clear only in the current generation.
                Log.Info("Session", "No coaching this time: " + ex.Message);
                if (generation == _coachGeneration) _coachFailures++;
                if (_visibleBatch is { } visibleNow && visibleNow.StreamId == streamId)
                {
                    // A card this stream was feeding keeps its findings but no longer waits for
                    // more or belongs to the stream.
                    _pillState.FindingsPending = false;
                    _visibleBatch = visibleNow with { StreamId = null };
                }
                _closedCoachStreams.Remove(streamId);
            }
            // These run after either path, and PresentTipsIfReady then sees the lower in-flight
            // count.
            _coachStreams.Remove(streamId);
            stop.Dispose();
            _coachInFlight--;
            PresentTipsIfReady();
        });
    }

    /// True while this reading still owns the card it streams into and can keep streaming.
    private bool StreamProgress(Guid streamId, int generation, CoachStreamState state,
        string utterance, Guid entryId, bool earlyLead)
    {
        // Readings that may present an early lead stop as soon as they are superseded or coaching
        // is dismissed.
        if (earlyLead
            && (_newestCoachStream != streamId || generation != _coachGeneration)) return false;
        // A stream whose card was dismissed stops polling.
        if (_closedCoachStreams.Contains(streamId)) return false;
        var visible = _visibleBatch is { } shown
            && shown.StreamId == streamId && _pillState.IsShowingTip;
        var lead = state.Lead;
        if (lead is null)
        {
            // The stream has no finding after all: a card it had shown is withdrawn back to the
            // coaching indicator, and polling stops.
            if (visible)
            {
                DismissTip(closesStream: false);
                ShowCoachingIndicator();
            }
            return false;
        }
        // A visible card is updated in place and still waits for more; otherwise the lead is shown
        // early when the desk allows it.
        var item = new CoachBatchItem(lead, state.Also, utterance, entryId) { StreamId = streamId };
        if (visible) UpdateVisibleTip(item, pending: true);
        else if (CanPresentEarly(streamId))
        {
            var shownAlso = item.Also.Take(MaxAsidesShown).ToArray();
            ShowTip(item, item.Also.Count - shownAlso.Length, shownAlso);
            // With fewer than three asides shown, the card waits for more findings.
            _pillState.FindingsPending = shownAlso.Length < MaxAsidesShown;
        }
        // Polling continues only while this stream's card is on screen.
        return _visibleBatch is { } visibleNow && visibleNow.StreamId == streamId && _pillState.IsShowingTip;
    }

    /// <summary>
    /// Early presentation needs an idle desk with no transform, no card shown, engaged or held, and
    /// this reading as the only one running and the newest.
    /// </summary>
    private bool CanPresentEarly(Guid streamId) =>
        CurrentPhase == Phase.Idle && _transform is null && _visibleBatch is null
        && !_pillState.IsShowingTip && !_tipEngaged && _heldTips.Count == 0
        && _heldTranslation is null && _coachInFlight == 1 && _newestCoachStream == streamId;

    /// <summary>Move the shown card to a fuller reading in place, keeping the opened finding.</summary>
    private void UpdateVisibleTip(CoachBatchItem item, bool pending)
    {
        var phase = _pillState.Phase;
        // Only a coaching tip can be updated in place; any other phase is left alone.
        if (phase is not { Kind: PillState.Kind.Tip, Tip: { } tip }) return;
        // The ids of the findings shown now and of those about to be shown let Reopened keep the
        // person on the same finding when its position shifts.
        var ids = new[] { CoachStreamState.KeyOf(tip) }.Concat((phase.Also ?? Array.Empty<CoachAside>()).Select(a => a.Id)).ToArray();
        var also = item.Also.Take(MaxAsidesShown).ToArray();
        var nextIds = new[] { CoachStreamState.KeyOf(item.Tip) }.Concat(also.Select(a => a.Id)).ToArray();
        var opened = CoachStreamState.Reopened(ids, _pillState.OpenedFinding, nextIds);
        _visibleBatch = item;
        _pillState.SaidInEnglish = item.SaidInEnglish;
        // A final update passes pending false, so the card stops waiting; a partial one waits only
        // while fewer than three asides are shown.
        _pillState.FindingsPending = pending && also.Length < MaxAsidesShown;
        _pillState.Phase = PillState.PillPhase.ShowTip(item.Tip, also, item.Also.Count - also.Length);
        _pillState.OpenedFinding = opened;
    }

    /// <summary>A visible stream ends by revealing the complete reading, or by closing its
    /// card; a held one is replaced or dropped.</summary>
    private bool FinishStream(Guid streamId, CoachBatchItem? item)
    {
        // A visible card either takes the complete reading and forgets its stream, or closes
        // without cancelling the stream, which is already finishing.
        if (_visibleBatch is { } visible && visible.StreamId == streamId && _pillState.IsShowingTip)
        {
            // The stream id is cleared after the update, so a later DismissTip does not try to
            // cancel a finished stream.
            if (item is { } completed) { UpdateVisibleTip(completed, false); _visibleBatch = _visibleBatch with { StreamId = null }; }
            else DismissTip(closesStream: false);
            _closedCoachStreams.Remove(streamId);
            return true;
        }
        int held = _heldTips.FindIndex(t => t.StreamId == streamId);
        // A held card is replaced by the completed reading without its stream id, or removed when
        // the reading found nothing.
        if (held >= 0) { if (item != null) _heldTips[held] = item with { StreamId = null }; else _heldTips.RemoveAt(held); _closedCoachStreams.Remove(streamId); return true; }
        // Otherwise the result counts as handled only if the card had been closed, and the closed
        // marker is consumed.
        return _closedCoachStreams.Remove(streamId);
    }

    private void RequestScore(string text, double duration, Guid entryId)
    {
        // Scores are requested only when the setting is on.
        if (!Settings.Shared.ProgressScores) return;
        var words = HistoryStore.WordCount(text);
        // Texts under 20 words get no score.
        if (words < 20) return;
        // Only redacted text is sent for scoring.
        var body = Redactor.Redact(text);
        // Example: 12.5 seconds of audio is sent as 12500 ms.
        var audioMs = (int)(duration * 1000);
        RunAsync(async () =>
        {
            try
            {
                var score = await ServerClient.Shared.ScoreDictationAsync(body, words, audioMs);
                if (score is not null) HistoryStore.Shared.AttachScore(score, entryId);
            }
            catch (Exception ex)
            {
                Log.Info("Session", "No score this time: " + ex.Message);
            }
        });
    }

    private void HoldTip(CoachBatchItem item)
    {
        // Example: a fourth held tip drops the oldest, so the three newest remain.
        _heldTips.Add(item);
        if (_heldTips.Count > MaxHeldTips) _heldTips.RemoveRange(0, _heldTips.Count - MaxHeldTips);
    }

    /// <summary>Present what waited while the desk was busy, once the surface is clear.</summary>
    private void PresentTipsIfReady()
    {
        // Nothing is presented while a take or transcription is active, while a reading runs, or
        // while the person engages a card.
        if (CurrentPhase != Phase.Idle || _coachInFlight > 0 || _tipEngaged) return;
        // A pro tip on screen keeps the floor until it is dismissed, acted on or runs out.
        if (_pillState.Phase.Kind == PillState.Kind.ProTip) return;
        // A running celebration keeps the floor; EndCelebration clears its clock before calling
        // back here.
        if (_celebrationClock != null) return;
        // With the pill's chrome hidden, everything held is discarded instead of waiting.
        if (_pill is { ShowsChrome: false })
        {
            _heldTips.Clear();
            _heldTranslation = null;
            _heldEvidence = null;
            _heldCelebration.Clear();
            _lateCelebration.Clear();
            _coachCleanAnswers = 0;
            _coachFailures = 0;
            return;
        }
        // A pro tip is considered only when a finished take left evidence.
        var proOffer = _heldEvidence is { } evidence
            ? TipCoordinator.Decide(new TipEvent.TakeFinished(evidence),
                TipContextNow(), Settings.Shared.TipLedger, TipNow.At(DateTimeOffset.Now))
            : null;
        // The policy weighs an active notice, a held translation, held coaching tips and the pro
        // offer, and may decide to present nothing.
        var after = TipPolicy.ResolveAfterTake(_messages.Active != null,
            hasTranslation: _heldTips.Count == 0 && _heldTranslation != null,
            hasCoachTip: _heldTips.Count > 0, proOffer);
        if (after.Kind == TipPolicy.AfterTakeKind.Nothing) return;

        // Celebration words come first. They are cleared even when a celebration cannot show now,
        // so they are never shown late.
        if (_heldCelebration.Count > 0)
        {
            var celebration = CelebrationWords(_heldCelebration);
            _heldCelebration.Clear();
            if (CanCelebrate) { ShowCelebration(celebration); return; }
        }
        // Whether evidence was taken is remembered for the idle tip below; the evidence itself is
        // spent either way.
        var tookEvidence = _heldEvidence != null;
        _heldEvidence = null;
        var barOffered = false;
        // A pro tip anchored on the bar is shown there and presentation continues. A card pro tip
        // takes the pill and drops the held coaching.
        if (after is { Kind: TipPolicy.AfterTakeKind.ProTip, Tip: { } offer }
            && ProTipAnchors.IsOnBar(offer.Anchor))
        { ShowBarTip(offer); barOffered = true; }
        else if (after is { Kind: TipPolicy.AfterTakeKind.ProTip, Tip: { } card })
        {
            _heldTips.Clear();
            _heldTranslation = null;
            _coachCleanAnswers = 0; _coachFailures = 0;
            ShowProTip(card);
            return;
        }

        // A held translation is shown only when no coaching tips wait.
        if (_heldTips.Count == 0 && _heldTranslation is { } translation)
        {
            _heldTranslation = null;
            _coachCleanAnswers = 0; _coachFailures = 0;
            ShowTranslation(translation);
            return;
        }
        // Nothing held: a clean reading shows the all-clear over the coaching indicator.
        if (_heldTips.Count == 0)
        {
            // The all-clear replaces the coaching indicator only when every reading answered
            // cleanly; otherwise the indicator is hidden.
            var allClear = false;
            if (_pillState.Phase.Kind == PillState.Kind.Coaching)
            {
                if (_coachFailures == 0 && _coachCleanAnswers > 0) { ShowAllClear(); allClear = true; }
                else _pill?.HidePill();
            }
            _coachCleanAnswers = 0; _coachFailures = 0;
            // The idle tip follows a finished take only when nothing else was shown, and the pill
            // is free.
            if (tookEvidence && !barOffered && !allClear && !_pillState.IsSessionShown)
                EmitTip(new TipEvent.Idle());
            return;
        }
        _coachCleanAnswers = 0; _coachFailures = 0;
        // Several held tips become one card led by the best one; see Merge.
        var (tip, utterance, entryId, more) = Merge(_heldTips);
        // Said-in-English words come from the latest held item for the lead's entry, or none.
        var saidInEnglish = _heldTips.LastOrDefault(t => t.EntryId == entryId)?.SaidInEnglish
            ?? Array.Empty<string>();
        _heldTips.Clear();
        _heldTranslation = null;
        // The first three asides are shown, and the rest are counted as more.
        var shownAlso = more.Take(MaxAsidesShown).ToArray();
        ShowTip(new CoachBatchItem(tip, shownAlso, utterance, entryId) { SaidInEnglish = saidInEnglish },
            more.Count - shownAlso.Length);
    }

    /// <summary>The held tips as one card: the best-scored tip leads, the others and every
    /// aside follow by score, newest first on ties, without repeats.</summary>
    private static (CoachTip Tip, string Utterance, Guid? EntryId, IReadOnlyList<CoachAside> More) Merge(IReadOnlyList<CoachBatchItem> held)
    {
        // The loop uses >=, so ties go to the later item. Example: scores 5, 7, 7 make index 2 the
        // lead.
        var lead = 0;
        for (var i = 0; i < held.Count; i++)
            if (held[i].Tip.Score >= held[lead].Tip.Score) lead = i;
        var tip = held[lead].Tip;
        var asides = new List<(CoachAside Aside, int Order)>();
        for (var i = 0; i < held.Count; i++)
        {
            // Non-lead tips are demoted to asides, and each aside is tagged with its item's index
            // for tie-breaking.
            if (i != lead) asides.Add((CoachAside.Demoting(held[i].Tip), i));
            foreach (var aside in held[i].Also) asides.Add((aside, i));
        }
        // The lead's own id is seeded, so the lead never repeats as an aside, and later duplicates
        // by id are dropped.
        var seen = new HashSet<string> { CoachAside.Demoting(tip).Id };
        // Example: asides scored 3 from item 0 and 3 from item 2 list the item 2 aside first,
        // because equal scores go newest first.
        var more = asides.OrderByDescending(c => c.Aside.Score).ThenByDescending(c => c.Order)
            .Select(c => c.Aside).Where(a => seen.Add(a.Id)).ToArray();
        return (tip, held[lead].Utterance, held[lead].EntryId, more);
    }

    private void ShowTip(CoachBatchItem item, int more = 0, IReadOnlyList<CoachAside>? shownAlso = null)
    {
        var display = Settings.Shared.CoachDisplay;
        var dwell = Settings.Shared.CoachDwell;
        _visibleBatch = item;
        _tipEngaged = false;
        _visibleProTip = null;
        // A card starts expanded when the display setting is Full, or when the celebration's open
        // button asked for it.
        _pillState.IsExpanded = display == CoachDisplay.Full || _openNextCard;
        _pillState.LineTip = null;
        _pillState.EndChat();
        _pillState.Utterance = item.Utterance;
        _pillState.SaidInEnglish = item.SaidInEnglish;
        // A new card always opens on its lead finding.
        _pillState.OpenedFinding = 0;
        _tipCountdown = null;
        _pillState.FindingsPending = false;
        _pillState.Phase = PillState.PillPhase.ShowTip(item.Tip, shownAlso ?? item.Also, more);
        _pill?.ShowPill();
        if (!_tipEngaged)
        {
            var now = PillState.Clock.Now;
            // The dwell seconds come from the dwell and display settings; a pointer already over
            // the pill holds the countdown from the start.
            var countdown = new TipCountdown(CoachDwellInfo.Seconds(dwell, display), now, null);
            if (_pillState.IsPointerOver) countdown.Hold(now);
            _tipCountdown = countdown;
        }
        RunTipCountdown();
        // EngageTip clears the countdown just started, so a card opened from the celebration stays
        // until it is left.
        if (_openNextCard) EngageTip();
    }

    private void ShowTranslation(TranslationCard card)
    {
        var display = Settings.Shared.CoachDisplay;
        var dwell = Settings.Shared.CoachDwell;
        _visibleBatch = null;
        _visibleProTip = null;
        _tipEngaged = false;
        // Translation cards always open expanded.
        _pillState.IsExpanded = true;
        _pillState.LineTip = null;
        _pillState.EndChat();
        _pillState.Utterance = card.Said;
        _pillState.SaidInEnglish = card.SaidInEnglish;
        _tipCountdown = null;
        _pillState.Phase = PillState.PillPhase.ShowTranslation(card);
        _pill?.ShowPill();
        var now = PillState.Clock.Now;
        var countdown = new TipCountdown(CoachDwellInfo.Seconds(dwell, display), now, null);
        if (_pillState.IsPointerOver) countdown.Hold(now);
        _tipCountdown = countdown;
        RunTipCountdown();
        if (_openNextCard) EngageTip();
    }

    private void ShowProTip(ProTip tip)
    {
        var display = Settings.Shared.CoachDisplay;
        var dwell = Settings.Shared.CoachDwell;
        _visibleBatch = null;
        _visibleProTip = tip;
        _tipEngaged = false;
        // Pro tips open collapsed, and showing one is recorded in the tip ledger.
        _pillState.IsExpanded = false;
        _pillState.LineTip = null;
        _pillState.EndChat();
        _tipCountdown = null;
        _pillState.Phase = PillState.PillPhase.ShowProTip(tip);
        _pill?.ShowPill();
        RecordTip(TipLedger.Outcome.Shown, tip.Id);
        var now = PillState.Clock.Now;
        var countdown = new TipCountdown(CoachDwellInfo.Seconds(dwell, display), now, null);
        if (_pillState.IsPointerOver) countdown.Hold(now);
        _tipCountdown = countdown;
        RunTipCountdown();
    }

    private void DeclineProTip()
    {
        // Declining is recorded only while a pro tip is shown.
        if (_visibleProTip is not { } tip) return;
        RecordTip(TipLedger.Outcome.Dismissed, tip.Id);
        DismissTip();
        PresentTipsIfReady();
    }

    private void ActOnProTip()
    {
        if (_visibleProTip is not { } tip) return;
        // Acting on the translate-button tip switches translation on if it is off, with the same
        // tip event a manual switch emits.
        if (tip.Anchor == ProTipAnchor.PillTranslateButton && !Settings.Shared.TranslateEnabled)
        {
            Settings.Shared.TranslateEnabled = true;
            EmitTip(new TipEvent.TranslateSwitched(true, false));
        }
        RecordTip(TipLedger.Outcome.Acted, tip.Id);
        // The tip is forgotten and its countdown stopped, so nothing records it twice while it
        // stays up for the moment below.
        _visibleProTip = null;
        _tipCountdown = null;
        RunTipCountdown();
        _proTipLeave?.Cancel();
        // The tip leaves 700 ms after acting, unless something has already replaced it.
        _proTipLeave = Delay(TimeSpan.FromMilliseconds(700), () =>
        {
            if (_pillState.Phase.Kind != PillState.Kind.ProTip) return;
            DismissTip();
            PresentTipsIfReady();
        });
    }

    private void ScheduleHoldTip()
    {
        _holdTipWait?.Cancel();
        var take = _current;
        // Only cursor takes can show the long-hold tip.
        if (take == null || take.Destination != Destination.Cursor) return;
        _holdTipWait = Delay(TipPolicy.LongHold, () =>
        {
            // The tip fires only if the same take is still recording as a hold when the delay
            // ends.
            if (CurrentPhase != Phase.Recording || _trigger != Trigger.Hold || _current != take) return;
            EmitTip(new TipEvent.KeyHeld());
        });
    }

    private void EndHoldTip()
    {
        _holdTipWait?.Cancel();
        _holdTipWait = null;
        _pillState.HoldTip = null;
    }

    private void EmitTip(TipEvent e)
    {
        var settings = Settings.Shared;
        var now = TipNow.At(DateTimeOffset.Now);
        // Retirement is applied to the ledger before deciding, and a bar tip that just retired is
        // taken down.
        var retired = TipCoordinator.Retiring(e, settings.TipLedger, now);
        settings.UpdateTipLedger(_ => retired);
        if (_pillState.BarTip is { } barTip && retired.IsRetired(barTip.Id)) ClearBarTip();
        if (e is TipEvent.TakeFinished finished)
        {
            // A finished take only leaves its evidence; PresentTipsIfReady decides on it later.
            _heldEvidence = finished.Evidence;
            return;
        }
        var tip = TipCoordinator.Decide(e, TipContextNow(), settings.TipLedger, now);
        if (tip == null) return;
        switch (e)
        {
            // Hold and take-start tips appear on the recording pill and are marked on the take, so
            // the same take is not offered another.
            case TipEvent.KeyHeld or TipEvent.TakeStarted:
                if (_current is { } take) take.HoldTipShown = true;
                _pillState.HoldTip = tip;
                break;
            case TipEvent.PointerRestedOnCoachLine:
                _pillState.LineTip = tip;
                break;
            // Bar tips record themselves in ShowBarTip, so the method returns before recording the
            // tip again.
            case TipEvent.BarOpened or TipEvent.Idle:
                ShowBarTip(tip);
                return;
            // Other events only retire tips; any tip decided for them is not shown.
            default:
                return;
        }
        RecordTip(TipLedger.Outcome.Shown, tip.Id);
    }

    private TipContext TipContextNow()
    {
        var settings = Settings.Shared;
        // The held key is the shortcut actually pressed for this take, or else the first dictation
        // binding.
        var held = _holdShortcut ?? settings.Dictation.FirstOrDefault();
        var recording = CurrentPhase == Phase.Recording;
        var handsFree = settings.HandsFree.FirstOrDefault();
        return new TipContext
        {
            TipsEnabled = settings.ShowTips,
            Recording = recording,
            ShownThisTake = recording && (_current?.HoldTipShown ?? false),
            AtCursor = _current == null || _current.Destination == Destination.Cursor,
            TranslateAvailable = settings.TranslateAvailable,
            TranslateOn = settings.TranslateEnabled,
            HeldKey = held?.DisplayString,
            HandsFreePress = held == null ? null : HandsFreePress(held, handsFree),
            HandsFreeBinding = handsFree?.DisplayString,
            BarResident = _pillState.BarResident,
            SurfaceBusy = _pillState.IsSessionShown,
        };
    }

    private static void RecordTip(TipLedger.Outcome outcome, ProTipId id)
        => Settings.Shared.UpdateTipLedger(l => l.Applying(outcome, id, TipNow.At(DateTimeOffset.Now)));

    private void ShowBarTip(ProTip tip)
    {
        // With the pill's chrome hidden, no bar tip is shown or recorded.
        if (_pill is { ShowsChrome: false }) return;
        _pillState.BarTip = tip;
        RecordTip(TipLedger.Outcome.Shown, tip.Id);
        _barTipWait?.Cancel();
        // The bar tip clears after TipPolicy.BarTip, unless another tip replaced it or the bar is
        // open and the tip belongs on the open bar.
        _barTipWait = Delay(TipPolicy.BarTip, () =>
        {
            if (!Equals(_pillState.BarTip, tip)) return;
            if (_pillState.Bar.Stage.IsOpen && tip.Def.Surface == TipSurface.BarOpen) return;
            _pillState.BarTip = null;
        });
    }

    private void ClearBarTip()
    {
        _barTipWait?.Cancel();
        _barTipWait = null;
        _pillState.BarTip = null;
    }

    /// <summary>How the hands-free press reads to someone holding the dictation binding: a
    /// key added to the same mouse button names just that key.</summary>
    internal static string? HandsFreePress(Shortcut held, Shortcut? handsFree)
    {
        // Example: dictation on a mouse button, and hands-free on that same button plus one key
        // with no modifiers, reads as just that key's label.
        if (handsFree == null) return null;
        if (handsFree is Shortcut.MouseChord chord && chord.Code is { } code && chord.Modifiers == 0
            && held is Shortcut.MouseButton button && button.Button == chord.Button)
            return KeyLabel.Label(code);
        return handsFree.DisplayString;
    }

    private void EngageTip()
    {
        _pillState.LineTip = null;
        // Engaging again while an after-read countdown runs keeps its remaining seconds, so
        // leaving again resumes from there.
        if (_tipEngaged && _tipCountdown is { } countdown)
            _afterReadLeft = countdown.Remaining(PillState.Clock.Now);
        _tipEngaged = true;
        // Without a running countdown there is nothing to stop.
        if (_tipCountdown == null) return;
        _tipCountdown = null;
        RunTipCountdown();
    }

    private void TipPointer(bool over)
    {
        if (over)
        {
            // Pointing at a collapsed coaching line pauses its countdown and may offer the line
            // tip; pointing at anything else engages the card.
            if (_pillState.Phase.Kind == PillState.Kind.Tip && !_pillState.IsExpanded)
            {
                if (_tipCountdown is { } held)
                {
                    held.Hold(PillState.Clock.Now);
                    _tipCountdown = held;
                    RunTipCountdown();
                }
                EmitTip(new TipEvent.PointerRestedOnCoachLine());
                return;
            }
            EngageTip();
            return;
        }
        _pillState.LineTip = null;
        // Leaving a card that was read starts a short countdown of its own.
        if (_tipEngaged && _tipCountdown == null && _pillState.IsShowingTip
            && !_pillState.IsChatting && _pillState.Chat.Count == 0)
        {
            _tipCountdown = new TipCountdown(TipCountdown.AfterReadSeconds, PillState.Clock.Now, _afterReadLeft);
            RunTipCountdown();
            return;
        }
        // Otherwise a paused countdown resumes from where it stopped.
        if (_tipCountdown is not { } running) return;
        running.Release(PillState.Clock.Now);
        _tipCountdown = running;
        RunTipCountdown();
    }

    private void RunTipCountdown()
    {
        _tipDismiss?.Cancel();
        _tipDismiss = null;
        // A new generation makes any wake-up scheduled before this call do nothing.
        var generation = ++_tipClockGeneration;
        if (_tipCountdown is not { } countdown)
        {
            _pillState.TipClock = null;
            return;
        }
        var now = PillState.Clock.Now;
        // Advancing first lets an expired countdown dismiss the card and present what waited.
        countdown.Advance(now);
        _tipCountdown = countdown;
        if (countdown.Expired(now))
        {
            DismissTip();
            PresentTipsIfReady();
            return;
        }
        var clock = new PillState.TipClockState(countdown.Fraction(now), countdown.Remaining(now), countdown.IsRunning);
        // The pill clock is written only when its fraction, remaining time or running state
        // changed.
        if (_pillState.TipClock != clock) _pillState.TipClock = clock;
        if (countdown.NextEvent(now) is not { } next) return;
        // The wake-up lands 10 ms after the next event. Example: an event 3.2 s away wakes in 3.21
        // s, and a past event wakes after 10 ms.
        _tipDismiss = Delay(TimeSpan.FromSeconds(Math.Max(0, next - now) + 0.01), () =>
        { if (generation == _tipClockGeneration) RunTipCountdown(); });
    }

    private void DismissTip(bool unread = false, bool closesStream = true)
    {
        _tipDismiss?.Cancel();
        _tipDismiss = null;
        _tipCountdown = null;
        // The clock is cleared and the generation bumped even when no card is shown, so a stale
        // countdown can never act.
        _tipClockGeneration++;
        _pillState.TipClock = null;
        var engaged = _tipEngaged;
        _tipEngaged = false;
        if (!_pillState.IsShowingTip) return;
        // Celebration words deferred while the card was up go back to the held words.
        _heldCelebration.AddRange(_lateCelebration.TakeDeferred());
        // An unread card goes back to the held tips; otherwise its stream is closed.
        if (unread && !engaged && _visibleBatch is { } batch) HoldTip(batch);
        else if (closesStream && _visibleBatch?.StreamId is { } streamId)
        {
            _closedCoachStreams.Add(streamId);
            if (_coachStreams.TryGetValue(streamId, out var stream)) stream.Cancel();
        }
        _pillState.FindingsPending = false;
        _visibleBatch = null;
        _visibleProTip = null;
        _proTipLeave?.Cancel();
        _proTipLeave = null;
        _pillState.LineTip = null;
        _pill?.HidePill();
        _pillState.IsExpanded = false;
        _pillState.Phase = PillState.PillPhase.Recording;
    }

    private void DismissTip() => DismissTip(false, true);

    private void RecheckCelebration(string coachId, string? recordId, Guid entryId, CoachResult first, int generation, double sinceTranscript)
    {
        // The recheck compares against the current generation and card state. Its words are stored
        // in history, then held, with presentation tried at once.
        RunAsync(() => _lateCelebration.RecheckAsync(first, coachId, recordId, sinceTranscript, generation,
            () => _coachGeneration,
            () => _pillState.IsShowingTip,
            ServerClient.Shared.CoachRecheckAsync,
            words => HistoryStore.Shared.AttachTranslationNotes(first.TryNext, words, entryId),
            words =>
            {
                _heldCelebration.AddRange(words);
                PresentTipsIfReady();
            },
            null));
    }

    private void ShowCoachingIndicator(bool rewriting = false)
    {
        _pillState.Phase = rewriting ? PillState.PillPhase.Rewriting : PillState.PillPhase.Coaching;
        _pill?.ShowPill();
        _coachingIndicator?.Cancel();
        // The indicator hides itself after 25 s if the pill still shows coaching or rewriting.
        _coachingIndicator = Delay(TimeSpan.FromSeconds(CoachingIndicatorSeconds), () =>
        {
            if (_pillState.Phase.Kind is PillState.Kind.Coaching or PillState.Kind.Rewriting) _pill?.HidePill();
        });
    }

    /// "Nothing to fix": the green check, left to fade on its own.
    private void ShowAllClear()
    {
        _pillState.Phase = PillState.PillPhase.CoachClear;
        _coachingIndicator?.Cancel();
        // The check fades after 1.4 s unless something else has taken the pill.
        _coachingIndicator = Delay(TimeSpan.FromMilliseconds(1400), () =>
        {
            if (_pillState.Phase.Kind == PillState.Kind.CoachClear) _pill?.FadeOut();
        });
    }

    /// <summary>The held words, trimmed, empty ones dropped, each once regardless of case.</summary>
    internal static IReadOnlyList<string> CelebrationWords(IEnumerable<string> held)
    {
        // Example: " Hello", "hello ", "" and "World" give "Hello" and "World". The first spelling
        // is kept, and comparison is on the lowercased word.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return held.Select(w => w.Trim()).Where(w => w.Length > 0 && seen.Add(w.ToLowerInvariant())).ToArray();
    }

    /// <summary>
    /// A celebration needs the pill free of cards and the bar closed with no sheet open.
    /// </summary>
    private bool CanCelebrate =>
        !_pillState.IsShowingTip && !_pillState.BarModel.Stage.IsOpen && !_pillState.BarModel.Sheet.HasValue;

    private void ShowCelebration(IReadOnlyList<string> words)
    {
        // An empty word list shows nothing and leaves the coaching indicator as it is.
        if (words.Count == 0) return;
        _coachingIndicator?.Cancel();
        _coachingIndicator = null;
        _pillState.Phase = PillState.PillPhase.Celebrate(words);
        _pill?.ShowPill();
        var now = PillState.Clock.Now;
        // The celebration lasts 2.5 s, and pointing at it holds the clock.
        var clock = new TipCountdown(CelebrationSeconds, now, null);
        if (_pillState.IsPointerOver) clock.Hold(now);
        _celebrationClock = clock;
        RunCelebrationClock();
    }

    private void CelebrationPointer(bool over)
    {
        // Only a running celebration reacts to the pointer.
        if (_celebrationClock is not { } clock) return;
        var now = PillState.Clock.Now;
        if (over) clock.Hold(now); else clock.Release(now);
        _celebrationClock = clock;
        RunCelebrationClock();
    }

    private void RunCelebrationClock()
    {
        _celebrationWake?.Cancel();
        _celebrationWake = null;
        if (_celebrationClock is not { } clock) return;
        // As with the tip clock, the generation stops a superseded wake-up.
        var generation = ++_celebrationGeneration;
        var now = PillState.Clock.Now;
        clock.Advance(now);
        _celebrationClock = clock;
        if (clock.Expired(now)) { EndCelebration(); return; }
        if (clock.NextEvent(now) is not { } next) return;
        _celebrationWake = Delay(TimeSpan.FromSeconds(Math.Max(0, next - now) + 0.01), () =>
        { if (generation == _celebrationGeneration) RunCelebrationClock(); });
    }

    /// <summary>The celebration ends: whatever waited behind it is presented, opened when asked.</summary>
    private void EndCelebration(bool openCard = false)
    {
        // The clock is cleared first, because PresentTipsIfReady returns early while a celebration
        // clock exists.
        CancelCelebration();
        if (_pillState.Phase.Kind != PillState.Kind.Celebrating) return;
        // The flag is on only during this presentation, so just the card shown behind the
        // celebration opens expanded.
        _openNextCard = openCard;
        PresentTipsIfReady();
        _openNextCard = false;
        // If nothing replaced the celebration, the pill hides.
        if (_pillState.Phase.Kind == PillState.Kind.Celebrating) _pill?.HidePill();
    }

    private void CancelCelebration()
    {
        _celebrationWake?.Cancel();
        _celebrationWake = null;
        _celebrationGeneration++;
        _celebrationClock = null;
    }

    private void DismissCoaching()
    {
        _transform?.Cancel();
        _transform = null;
        // Bumping the generation makes every reading still running write only to history; their
        // streams are cancelled too.
        _coachGeneration++;
        foreach (var stream in _coachStreams.Values) stream.Cancel();
        _heldTips.Clear();
        _heldCelebration.Clear();
        _lateCelebration.Clear();
        _heldTranslation = null;
        _heldEvidence = null;
        _coachCleanAnswers = 0;
        _coachFailures = 0;
        _coachingIndicator?.Cancel();
        _coachingIndicator = null;
        if (_pillState.Phase.Kind is PillState.Kind.Coaching or PillState.Kind.Rewriting) _pill?.HidePill();
    }

    private void BeginRecording(Trigger trigger, Destination? forced = null)
    {
        // A forced destination wins. Otherwise a practising walkthrough gets the take, then a
        // focused composer under a shown card, then the cursor.
        var destination = forced ?? (OnboardingFlow.Shared.IsPracticing ? Destination.Practice
            : _pillState.IsShowingTip && _pillState.ComposerFocused ? Destination.Composer
            : Destination.Cursor);
        // A composer take keeps the card it belongs to; any other take clears cards, indicators,
        // celebrations and bar tips.
        if (destination != Destination.Composer)
        {
            // A new take takes the place of the card and indicators.
            DismissTip(unread: true);
            _coachingIndicator?.Cancel();
            _coachingIndicator = null;
            CancelCelebration();
            ClearBarTip();
        }
        // Without dictation rights the take never starts, and the notice names the missing step:
        // sign in, the entitlement gap, or choosing a plan.
        if (!SessionStore.Shared.State.CanDictate)
        {
            var notice = SessionStore.Shared.State.User == null ? PillMessage.SignInToDictate
                : SessionStore.Shared.Gap is { } gap ? EntitlementGapCopy.PillMessage(gap)
                : PillMessage.ChoosePlanToKeepDictating;
            Raise(notice);
            return;
        }
        // An active daily limit blocks the take; an expired one is cleared and the take goes on.
        if (_dailyLimit is { } limit)
        {
            if (limit.IsActive(DateTimeOffset.UtcNow))
            {
                Log.Notice("Session", "daily limit holds; not recording");
                RaiseDailyLimit(limit);
                return;
            }
            _dailyLimit = null;
        }
        _promoteWhenReady = false;
        _holdKey.CancelGrace();
        _holdKey.BeginTake(trigger == Trigger.Hold);
        // A practice step is passed only for walkthrough takes. The foreground app and the
        // formatting flag are read at the press.
        var take = MakeTake(destination, destination == Destination.Practice ? OnboardingFlow.Shared.CurrentStep : null,
            ForegroundApp.Current(), Settings.Shared.Formatting != FormattingLevel.Off);
        // Only a hands-free take can come from the bar, and the flag is spent by every start.
        take.FromBar = _nextTakeFromBar && trigger == Trigger.HandsFree;
        _nextTakeFromBar = false;
        _current = take;
        CurrentPhase = Phase.Starting;
        // The device ladder is read at the press, not while the start is under way.
        var ladder = MicrophoneSelection.Shared.Ladder;
        // The previous capture's stop, if it has not finished; the new start waits on it.
        var previousStop = _lastStop;
        // The pill shows at the press only when the microphone permission is already granted,
        // since a denied start must not flash a recording pill.
        take.EarlyPill = destination != Destination.Composer && MicrophonePermission.Shared.IsGranted;
        if (take.EarlyPill)
        {
            _pillState.Reset(trigger == Trigger.HandsFree);
            _pill?.ShowPill();
            PressLatency.Mark("pill shown");
        }
        CorrectionWatcher.Shared.Cancel(closing: true);
        // The context read stays off the UI thread; only the paste waits on it.
        var contextAccuracy = Settings.Shared.ContextAccuracy
            && destination == Destination.Cursor;
        var keyDownRead = contextAccuracy
            ? Task.Run(ContextSnapshot.Read)
            : null;
        // The selected word count is read only when the tip policy wants it, and only for cursor
        // takes.
        var selectionRead = destination == Destination.Cursor
            && TipPolicy.WantsSelection(Settings.Shared.TipLedger, Settings.Shared.ShowTips)
            ? Task.Run(ContextSnapshot.SelectedWordCount) : null;
        take.Meta = DictationMeta.Now();
        _ = RunAsync(async () =>
        {
            // A cancel, abandon or newer take before this runs means the desk moved on, and
            // nothing starts.
            if (CurrentPhase != Phase.Starting || _current != take) return;   // the desk moved on before the start
            if (!MicrophonePermission.Shared.IsGranted)
            {
                // The permission is refreshed once, so a grant given since the last check is seen.
                MicrophonePermission.Shared.Refresh();
                if (!MicrophonePermission.Shared.IsGranted)
                {
                    take.EarlyPill = false;
                    // Settle releases the take without it ever entering _inFlight, and the denied
                    // notice then takes the pill.
                    Settle(take);
                    Raise(PillMessage.MicDenied);
                    return;
                }
            }
            UiThreadWatchdog.Shared.Note("recording", "starting");
            try
            {
                // The start waits for the previous capture to have really stopped.
                if (previousStop != null) await previousStop;
                // The device ladder read at the press is passed to the recorder.
                await _recorder.StartAsync(ladder);
            }
            catch (RecorderException error)
            {
                UiThreadWatchdog.Shared.Note("recording", "start failed");
                // If another take became current meanwhile, the failure is not reported for this
                // one.
                if (_current != take) return;
                take.EarlyPill = false;
                PressLatency.Forget();
                Settle(take);
                Raise(PillMessageFor(error));
                return;
            }
            UiThreadWatchdog.Shared.Note("recording", "on");
            PressLatency.Mark("capture running");
            // Awaiting the context keeps the phase at Starting until it is known, so the take
            // records with its terms.
            if (keyDownRead is { } contextRead)
            {
                take.Context = await contextRead;
                PressLatency.Mark("context snapshot");
            }
            if (selectionRead is { } wordsRead) take.SelectedWords = await wordsRead;
            if (CurrentPhase != Phase.Starting || _current != take)
            {
                // The desk moved on during the start. The freshly started recorder is cancelled
                // only when no other take has become current.
                if (_current == null) _recorder.Cancel();
                return;
            }
            var turnedEarly = take.EarlyPill; take.EarlyPill = false;
            // A toggle received while starting turns the take hands-free now, and HoldKey stops
            // expecting a release.
            _trigger = _promoteWhenReady ? Trigger.HandsFree : trigger;
            _promoteWhenReady = false;
            if (_trigger == Trigger.HandsFree)
                _holdKey.PromotedToHandsFree();
            CurrentPhase = Phase.Recording;
            Log.Notice("Session", "take started — " + (_trigger == Trigger.HandsFree ? "hands-free" : "hold"));
            // Escape is intercepted only while recording, and released again when the take
            // finishes or is cancelled.
            _hotkey.ShouldInterceptEscape = true;
            if (Settings.Shared.QuietOtherAudio)
                AudioDucking.Shared.Duck(TimeSpan.FromSeconds(MaxRecordingSeconds + 30));
            if (destination == Destination.Composer)
            {
                _pillState.ComposerNotice = null;
                _pillState.IsDictatingFollowUp = true;
            }
            else
            {
                // An early pill only switches to the final mode, since the press may have been
                // promoted meanwhile; a pill not yet shown is reset first.
                if (turnedEarly) _pillState.IsHandsFree = _trigger == Trigger.HandsFree;
                else _pillState.Reset(_trigger == Trigger.HandsFree);
                _pillState.MicKind = MicrophoneSelection.Shared.KindOf(_recorder.ActiveUid);
                AnnounceStyleIfSwitched();
                if (_trigger == Trigger.HandsFree)
                {
                    GetStarted.Shared.Mark(GetStarted.Step.HandsFree);
                    EmitTip(new TipEvent.HandsFreeUsed(!take.FromBar));
                }
                if (!turnedEarly) { _pill?.ShowPill(); PressLatency.Mark("pill shown"); }
                if (_trigger == Trigger.Hold) ScheduleHoldTip();
                EmitTip(new TipEvent.TakeStarted(take.FromBar && _trigger == Trigger.HandsFree));
            }
            PressLatency.Report();
            if (destination == Destination.Practice)
                OnboardingFlow.Shared.PracticeDidStart(take.PracticeStep, _trigger == Trigger.HandsFree);
            // The upload, the countdown lead and the duration watch start only once the take is
            // recording.
            StartStreamingUpload(take);
            _pillState.CountdownLead = 60;
            StartMaxDurationWatch(take);
        });
    }

    /// <summary>
    /// Watches the take against the recording cap: counts down the last minute, feeds the
    /// microphone signal, finishes a hold whose release event was lost, and ends the take
    /// at the cap.
    /// </summary>
    private void StartMaxDurationWatch(Take take)
    {
        _maxDuration?.Cancel();
        var cts = new CancellationTokenSource();
        _maxDuration = cts;
        var started = PillState.Clock.Now;
        // Composer dictation gets no level monitoring.
        _levelMonitor = take.Destination == Destination.Composer
            ? null : new AudioLevelMonitor(started, _recorder.ActiveDeviceName);
        _micDeadRaised = false;
        _ = RunAsync(async () =>
        {
            // Counts consecutive ticks on which the key reads as physically released during a
            // hold.
            int releaseMissedTicks = 0;
            while (!cts.IsCancellationRequested)
            {
                var remaining = MaxRecordingSeconds - (PillState.Clock.Now - started);
                if (remaining <= 0) break;
                // Example: 39.3 s left gives a lead of 40; with more than 60 s left the lead stays
                // null and no countdown shows.
                int? lead = remaining <= CountdownLeadSeconds ? (int)Math.Ceiling(remaining) : null;
                if (_pillState.RemainingSeconds != lead) _pillState.RemainingSeconds = lead;
                UpdateMicSignal();
                // Two readings of the physical key state a beat apart finish a hold whose
                // release event was lost.
                if (CurrentPhase == Phase.Recording && _current == take && _trigger == Trigger.Hold
                    && _hotkey.IsDictatePhysicallyHeld() is false)
                {
                    if (++releaseMissedTicks >= 2)
                    {
                        Log.Error("Session", "release event was lost — finishing from polled gesture state");
                        FinishRecording("polled gesture state says released");
                        return;
                    }
                }
                else releaseMissedTicks = 0;
                // The watch polls every second, and every 200 ms during the countdown;
                // cancellation ends the loop quietly.
                try { await Task.Delay(lead == null ? 1000 : 200, cts.Token); }
                catch (TaskCanceledException) { return; }
            }
            // The cap finishes the take only if the watch was not cancelled and the same take is
            // still recording.
            if (cts.IsCancellationRequested || CurrentPhase != Phase.Recording || _current != take) return;
            Log.Info("Session", "Hit max recording length; finishing early");
            FinishRecording("hit the maximum length");
        });
    }

    /// <summary>
    /// Applies the level monitor's verdict: a quiet microphone is named on the ring, sound
    /// ends the microphone notices, and a dead microphone raises its notice once.
    /// </summary>
    private void UpdateMicSignal()
    {
        if (_levelMonitor is not { } monitor || _current == null) return;
        monitor.Device = _recorder.ActiveDeviceName;
        var state = monitor.Signal(PillState.Clock.Now);
        // A quiet microphone is named on the ring, and the name clears as soon as the signal
        // changes.
        _pillState.QuietMicName = state == MicSignal.Quiet ? monitor.Device : null;
        if (state == MicSignal.Sound) Signal(MessageSignal.SoundDetected);
        // The dead-microphone notice is tried once per take, and counts as raised only if Raise
        // showed it.
        if (state == MicSignal.Dead && !_micDeadRaised)
            _micDeadRaised = Raise(PillMessage.MicDead);
    }

    /// <summary>Back to an unwatched desk between takes.</summary>
    private void EndAudioHints()
    {
        _levelMonitor = null;
        _pillState.QuietMicName = null;
        _pillState.SpeechNudge = null;
        _pillState.GateQuiet = false;
    }

    /// Microphone audio flows to the server only once the gate has seen speech.
    private static void StartGate(Take take, bool speaking)
    {
        // A gate is made at most once per take and never for the composer. It starts from the
        // bytes already streamed, with a ready voice detector.
        if (take.Gate == null && take.Destination != Destination.Composer)
            take.Gate = new SpeechGateAudio(PillState.Clock.Now, speaking,
                take.StreamedBytes, ReadyVoiceDetector.Shared.TakeReady());
    }

    /// One reading from the gate, applied to the pill. Returns false when the take
    /// is over and nothing more may be done with it.
    private bool UpdateGate(Take take, SpeechGate.Nudge? nudge, bool quiet)
    {
        // Once the take is no longer current, its readings are ignored and the upload loop stops.
        if (_current != take) return false;
        _pillState.SpeechNudge = nudge;
        _pillState.GateQuiet = quiet;
        // A no-speech nudge cancels the take with its notice; an auto-finish nudge finishes it
        // normally and marks it auto-finished.
        if (nudge?.Kind == SpeechGate.NudgeKind.NoSpeech)
        {
            CancelRecording("no speech for 60 s", PillMessage.NoSpeech);
            return false;
        }
        if (nudge?.Kind == SpeechGate.NudgeKind.AutoFinish)
        {
            take.AutoFinished = true;
            FinishRecording("90 s without speech");
            return false;
        }
        return true;
    }

    private void StartStreamingUpload(Take take)
    {
        if (take.Destination == Destination.Composer) return;   // composer dictation is short; no need
        // The uploader takes the context terms and the take's meta from the press.
        var uploader = new AudioUploader(take.Context?.Terms ?? Array.Empty<string>(), take.Meta);
        take.Uploader = uploader;
        // Hands-free takes are gated from the start as not yet speaking; hold takes upload ungated
        // unless promoted later.
        if (_trigger == Trigger.HandsFree) StartGate(take, speaking: false);
        var cts = new CancellationTokenSource();
        take.UploadLoop = cts;
        _ = RunAsync(async () =>
        {
            var lastSent = PillState.Clock.Now;
            while (!cts.IsCancellationRequested)
            {
                // Ungated takes send a slice every 5 s; a gated take wakes every 0.5 s so the gate
                // sees audio promptly.
                try { await Task.Delay(TimeSpan.FromSeconds(take.Gate == null ? UploadSliceSeconds : 0.5), cts.Token); }
                catch (TaskCanceledException) { break; }
                // A take that stopped being current stops its loop without draining any more.
                if (_current != take) return;
                byte[] bytes = _recorder.DrainNewSamples();
                if (take.Gate is { } gate)
                {
                    // Every 0.5 s the gate sees local audio; the server is caught up every 5 s.
                    await gate.Feed(bytes, PillState.Clock.Now);
                    if (_current != take || cts.IsCancellationRequested) return;
                    var sendNow = PillState.Clock.Now - lastSent >= UploadSliceSeconds;
                    // Drain sends buffered audio only when sendNow is true. Example: with the last
                    // send at 10.0 s, a tick at 15.1 s sends and moves the mark to 15.1.
                    var (buffered, nudge, quiet) = await gate.Drain(sendNow);
                    if (_current != take || cts.IsCancellationRequested) return;
                    if (sendNow) lastSent = PillState.Clock.Now;
                    if (buffered.Length > 0) uploader.Send(buffered);
                    if (!UpdateGate(take, nudge, quiet)) return;
                }
                else
                {
                    // The ungated byte count tells a gate started later by promotion where its
                    // audio begins.
                    take.StreamedBytes += bytes.Length;
                    if (bytes.Length > 0) uploader.Send(bytes);
                }
            }
        });
    }

    private void FinishRecording(string reason)
    {
        // Only a recording take can finish; Starting is handled by AbandonStart, and any other
        // phase ignores the call.
        if (CurrentPhase != Phase.Recording || _current is not { } take) return;
        Log.Notice("Session", "finishing take (" + reason + ") — was " + (_trigger == Trigger.HandsFree ? "hands-free" : "hold"));
        _holdKey.CancelGrace();
        EndHoldTip();
        _maxDuration?.Cancel();
        _maxDuration = null;
        // _current is cleared before the stop, so level, gate and upload callbacks for this take
        // stop acting.
        _current = null;
        // Key up is stamped for the continuation rule of the next take.
        take.KeyUp = DateTimeOffset.UtcNow;
        take.HandsFree = _trigger == Trigger.HandsFree;
        _inFlight.Add(take);
        InFlightChanged();
        CurrentPhase = Phase.Transcribing;
        // The grace state is taken now, for the report sent with the transcription.
        var graceTake = _holdKey.FinishingTake(_trigger == Trigger.Hold);
        _hotkey.ShouldInterceptEscape = false;
        _pillState.RemainingSeconds = null;
        DismissMicrophoneMenu();
        EndTakeMessages();
        EndAudioHints();
        if (take.Destination == Destination.Composer)
        {
            _pillState.IsDictatingFollowUp = false;
            _pillState.IsTranscribingFollowUp = true;
        }
        else _pillState.Phase = PillState.PillPhase.Processing;
        // Without a gate the unsent tail is drained before the stop; with one the gate
        // works it out from the captured audio.
        var gate = take.Gate;
        // Without a gate, the unsent tail is drained before the stop; with one, the tail comes
        // from the gate after the stop.
        byte[] tail = gate == null ? _recorder.DrainNewSamples() : Array.Empty<byte>();
        take.Gate = null;
        take.UploadLoop?.Cancel();
        take.UploadLoop = null;
        UiThreadWatchdog.Shared.Note("recording", "stopping");
        var stop = _recorder.StopWithPeakAsync();
        // A next take awaits this stop before starting the microphone again.
        _lastStop = stop;   // a next take waits on it at start
        _ = RunAsync(async () =>
        {
            var stopped = await stop;
            if (gate != null)
            {
                // The gate works out the tail still to send and the audio to keep from the whole
                // captured recording.
                var (gateTail, gateWav) = await gate.FinishCaptured(stopped.Wav, PillState.Clock.Now);
                tail = gateTail;
                stopped = stopped with { Wav = gateWav };
            }
            UiThreadWatchdog.Shared.Note("recording", "stopped");
            DeliverRecording(take, stopped, tail, graceTake);
        });
    }

    private void DeliverRecording(Take take, AudioRecorder.Stopped stopped, byte[] tail, (string Kind, int Ms)? graceTake)
    {
        var wav = stopped.Wav; var peak = stopped.Peak;
        var pendingUpload = take.Uploader;
        take.UploadLoop?.Cancel(); take.UploadLoop = null; take.Uploader = null;
        var destination = take.Destination;
        // At 32,000 bytes per second, 9,600 bytes is 0.3 s of audio after the 44-byte header.
        const int minimumBytes = 9_600;

        if (take.Cancelled)
        {
            pendingUpload?.Discard();
            // A cancelled take that held real sound is still kept as a failed entry.
            if (wav.Length > 44 + minimumBytes && peak >= AudioLevelMonitor.SoundRms)
                HistoryStore.Shared.RecordFailure(wav, Seconds(wav), take.Meta?.AppId);
            return;
        }
        // An accidental press is dropped without audio, transcription, or delivery.
        bool accidental = AccidentalTake.IsAccidental(Seconds(wav), peak, MicSummary.QuietRms);
        if (accidental)
            Log.Notice("Session", $"dropped an empty {(int)(Seconds(wav) * 1000)} ms take (peak {peak:0.0000}) — nothing sent");
        // Takes of 0.3 s or less, and accidental ones, discard their upload. A composer or
        // practice take also ends its own state, and a cursor take just leaves.
        if (wav.Length <= 44 + minimumBytes || accidental)
        {
            pendingUpload?.Discard();
            if (destination == Destination.Composer)
            {
                _pillState.IsTranscribingFollowUp = false;
                Settle(take);
                return;
            }
            if (destination == Destination.Practice)
                OnboardingFlow.Shared.PracticeDidFail(take.PracticeStep, L.T("dictation.tooQuick"));
            Settle(take);                 // before ReleaseSurface, which keys off
            ReleaseSurface();             // the last take leaving the desk
            return;
        }

        // Samples with a flat amplitude: the microphone delivered no sound at all.
        if (peak <= 0f)
        {
            pendingUpload?.Discard();
            var reason = PillMessages.Text(PillMessage.MicNoSound);
            if (destination == Destination.Composer)
            { _pillState.IsTranscribingFollowUp = false; _pillState.ComposerNotice = reason; Settle(take); }
            else if (destination == Destination.Practice)
            { OnboardingFlow.Shared.PracticeDidFail(take.PracticeStep, reason); Settle(take); ReleaseSurface(); }
            else { Settle(take); Raise(PillMessage.MicNoSound); }
            return;
        }

        // The grace report exists only if the take finished under release grace.
        var graceReport = graceTake is { } grace ? _holdKey.ReportFor(grace) : null;
        if (destination == Destination.Composer) { TranscribeIntoComposer(take, wav, graceReport); return; }
        if (destination == Destination.Practice) { TranscribeIntoFlowPractice(take, wav, graceReport); return; }

        var duration = Seconds(wav);
        var wasQuiet = peak < MicSummary.QuietRms;
        // A device-specific tip may be offered a few seconds later, based on the capture device's
        // name.
        OfferAirPodsTip(stopped.Device);
        var wantsCoaching = Settings.Shared.Coaching;
        var wantsFormatting = Settings.Shared.Formatting;
        var wantsTranslate = Settings.Shared.TranslateEnabled;
        var otherLanguage = SpokenLanguages.Other(Settings.Shared.PreferredLanguages);
        // Gap words are wanted only when coaching is on and the tip policy asks for them.
        var wantsGaps = wantsCoaching && TipPolicy.WantsGaps(Settings.Shared.TipLedger,
            Settings.Shared.ShowTips, wantsTranslate, otherLanguage);
        var meta = take.Meta;
        var keywords = take.Context?.Terms ?? Array.Empty<string>();
        // This token is the one CancelTakes cancels, so a ✕ stops the transcription or streamed
        // paste in progress.
        var cancel = take.Delivery.Token;
        RunAsync(() => TranscribeAndDeliverAsync(take, wav, peak, tail, pendingUpload, graceReport, duration,
            wasQuiet, wantsCoaching, wantsFormatting, wantsTranslate, otherLanguage, wantsGaps, meta, keywords, cancel));
    }

    /// <summary>Seconds of 16 kHz mono 16-bit audio behind a 44-byte WAV header.</summary>
    private static double Seconds(byte[] wav) => Math.Max(0, wav.Length - 44) / 32000.0;

    /// <summary>
    /// The retry closure reuses the same audio and history entry on every press.
    /// </summary>
    private Action RetryDictation(byte[] wav, Guid entry, string? appId) => () => Resend(wav, entry, appId);

    /// <summary>Send a stored recording again and deliver the text like a fresh take.</summary>
    private void Resend(byte[] wav, Guid entry, string? appId)
    {
        // A resend runs only on an idle desk, never over a take.
        if (_current != null || CurrentPhase != Phase.Idle) return;
        if (_dailyLimit is { } limit && limit.IsActive(DateTimeOffset.UtcNow))
        {
            RaiseDailyLimit(limit);
            return;
        }
        _pillState.Phase = PillState.PillPhase.Processing;
        _pill?.ShowPill();
        var target = PasteTargetFromOurUi();
        RunAsync(async () =>
        {
            try
            {
                var settings = Settings.Shared;
                // The stored audio is sent with the current formatting and translate settings and
                // a retry meta for the same app.
                var transcription = await ServerClient.Shared.TranscribeAsync(wav, false, false,
                    settings.Formatting, settings.TranslateEnabled, null, null, null, null,
                    DictationMeta.Retrying(appId), 1, false, default, false, null);
                // Any answer proves the server is back, which may end an outage notice.
                Signal(MessageSignal.ServerUp);
                // If a take started or the pill changed meanwhile, history is still completed but
                // nothing is pasted or hidden.
                var ours = _current == null && _pillState.Phase.Kind == PillState.Kind.Processing;
                var text = transcription.Text;
                // The audio is treated as loud, so only the transcript and speech verdict decide
                // the outcome.
                var outcome = TakeOutcomes.Resolve(text, transcription.Speech, new MicSummary(1f));
                if (outcome == TakeOutcome.NoSpeech)
                {
                    HistoryStore.Shared.CompleteNoSpeech(entry, settings.KeepAudio);
                    if (ours) HidePillAndIdle();
                    return;
                }
                if (outcome != TakeOutcome.Paste)
                {
                    if (ours) HidePillAndIdle();
                    return;
                }
                // The raw text is kept unless translation failed, and the translated flag is
                // stored with the entry.
                HistoryStore.Shared.CompleteRetry(entry, text,
                    transcription.Outcome == ServerClient.TranslateOutcome.TranslateFailed ? null : transcription.RawText,
                    settings.KeepAudio,
                    transcription.Outcome == ServerClient.TranslateOutcome.Translated);
                if (!ours) return;
                var delivery = await CursorPaster.PasteAsync(text, target, "retry");
                if (delivery.NeedsNotice)
                {
                    Raise(PillMessage.PasteCopied);
                    return;
                }
                if (_current == null && _pillState.Phase.Kind == PillState.Kind.Processing) HidePillAndIdle();
            }
            catch (Exception ex)
            {
                Log.Error("Session", "Retry failed: " + ex.Message);
                // Failures are reported only while the resend still owns a processing pill.
                if (_current != null || _pillState.Phase.Kind != PillState.Kind.Processing) return;
                if (ex is ServerException server && server.Kind == ServerErrorKind.DailyLimit
                    && DailyLimit.From(server.Code, server.RetryAfter, DateTimeOffset.UtcNow) is { } dailyLimit)
                {
                    _dailyLimit = dailyLimit;
                    RaiseDailyLimit(dailyLimit);
                    return;
                }
                // The outage notice offers Retry, which resends the same recording.
                Raise(PillMessage.Outage, retry: RetryDictation(wav, entry, appId));
            }
        });
    }

    private static void ReportRetry(int attempts, bool succeeded, UnavailableReason lastError)
    {
        Fire(() => ServerClient.Shared.ReportRetryAsync(attempts, succeeded, lastError));
    }

    /// <summary>
    /// A composer take: transcribed without coaching or formatting and appended to the
    /// draft the person is writing.
    /// </summary>
    private void TranscribeIntoComposer(Take take, byte[] wav, ReleaseGrace.Report? grace)
    {
        var meta = take.Meta;
        RunAsync(async () =>
        {
            try
            {
                var result = await ServerClient.Shared.TranscribeAsync(wav, false, false,
                    FormattingLevel.Off, false, null, null, null, grace, meta, 1, false, default, false, null);
                // No speech or noise leaves the draft untouched.
                if (result.Speech is SpeechVerdict.None) return;   // nothing, or noise
                var dictated = result.Text.Trim();
                if (dictated.Length == 0) return;
                // Words already in the field are kept; the dictated sentence joins them with a space.
                var field = _pillState.Draft.Trim();
                // Example: a draft of "Thanks " and a dictated "see you" become "Thanks see you".
                _pillState.Draft = field.Length == 0 ? dictated : field + " " + dictated;
                _pillState.ComposerFocused = true;
            }
            catch (Exception ex)
            {
                Log.Error("Session", "Follow-up dictation failed: " + ex.Message);
                _pillState.ComposerNotice = L.T("dictation.composer.transcribeFailed");
            }
            finally
            {
                // Always runs, so the composer's spinner stops and the take settles even on
                // failure.
                _pillState.IsTranscribingFollowUp = false;
                Settle(take);
            }
        });
    }

    /// <summary>
    /// A take the walkthrough asked for: transcribed, handed to the walkthrough step,
    /// recorded in history, and read by the coach when the step asks for it.
    /// </summary>
    private void TranscribeIntoFlowPractice(Take take, byte[] wav, ReleaseGrace.Report? grace)
    {
        var step = take.PracticeStep;
        OnboardingFlow.Shared.PracticeDidStartTranscribing(step);
        var duration = Seconds(wav);
        var handsFree = take.HandsFree;
        // The coach reads a walkthrough take only on the coach step, and only with coaching on.
        var wantsCoaching = step == OnboardingFlow.Step.MeetCoach && Settings.Shared.Coaching;
        var wantsTranslate = OnboardingFlow.Shared.TranslatesTake(step);
        var wantsTranslateRead = OnboardingFlow.WantsTranslateRead(step);
        var meta = take.Meta;
        _ = RunAsync(async () =>
        {
            try
            {
                // The coach id is asked for when a coach read or translate read will follow;
                // formatting and translation follow the step.
                var result = await ServerClient.Shared.TranscribeAsync(wav,
                    wantsCoaching || wantsTranslateRead,
                    (wantsCoaching || wantsTranslateRead) && Settings.Shared.Coaching, Settings.Shared.Formatting,
                    wantsTranslate, null, null, null, grace, meta, 1, false, default, false, null);
                if (result.Speech is SpeechVerdict.None)
                {
                    // No speech is recorded in history and reported to the step as an empty take.
                    HistoryStore.Shared.RecordNoSpeech(wav, duration, Settings.Shared.KeepAudio, null);
                    OnboardingFlow.Shared.PracticeDidHear(step, "", 0, duration, handsFree, null, false);
                    return;
                }
                var translated = result.Outcome == ServerClient.TranslateOutcome.Translated;
                var text = result.Text.Trim();
                var words = HistoryStore.WordCount(text);
                OnboardingFlow.Shared.PracticeDidHear(step, text, words, duration, handsFree, result.RawText, translated);
                // An empty transcript is heard by the step but recorded nowhere.
                if (text.Length == 0) return;
                var entryId = HistoryStore.Shared.Record(text, result.RawText, wav, duration,
                    Settings.Shared.KeepAudio, null, translated);
                // Only untranslated, successful transcripts are scored, from the raw text where
                // present.
                if (!translated && result.Outcome != ServerClient.TranslateOutcome.TranslateFailed)
                    RequestScore(result.RawText ?? text, duration, entryId);
                if (result.Outcome == ServerClient.TranslateOutcome.TranslateFailed) return;
                var read = result.RawText ?? text;
                // A translate-read step gets its gap reading and ends there; the coach read below
                // runs only otherwise.
                if (wantsTranslateRead)
                {
                    try
                    {
                        var gaps = await ServerClient.Shared.CoachAsync(result.CoachId, read,
                            result.RecordId, true, false);
                        HistoryStore.Shared.AttachTranslationNotes(gaps.TryNext, gaps.SaidInEnglish, entryId);
                        if (gaps.Tip is { } gapTip) HistoryStore.Shared.AttachCoaching(gapTip, gaps.Also, entryId);
                        OnboardingFlow.Shared.TranslateDidRead(step, gaps);
                    }
                    catch (Exception ex) { Log.Info("Session", "Walkthrough translate read failed: " + ex.Message); }
                    return;
                }
                if (!wantsCoaching) return;
                try
                {
                    var coach = await ServerClient.Shared.CoachAsync(result.CoachId, read,
                        result.RecordId, wantsTranslate, false);
                    if (coach.Tip is { } cardTip)
                        HistoryStore.Shared.AttachCoaching(cardTip, coach.Also, entryId);
                    OnboardingFlow.Shared.CoachDidRead(step, coach.Tip);
                }
                catch (Exception ex)
                {
                    Log.Info("Session", "Walkthrough coach read failed: " + ex.Message);
                    // A failed coach read still tells the step, with no tip, so the walkthrough
                    // can move on.
                    OnboardingFlow.Shared.CoachDidRead(step, null);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Session", "Practice dictation failed: " + ex.Message);
                OnboardingFlow.Shared.PracticeDidFail(step, L.T("dictation.practice.serverUnreachable"));
            }
            finally
            {
                // A walkthrough take has no pill chain, so its end also releases the desk.
                Settle(take);
                ReleaseSurface();
            }
        });
    }

    /// <summary>
    /// Rewrite the selected text in place with the given transform; the answer comes back
    /// as a replacement, or on the clipboard when the selection moved.
    /// </summary>
    public void BeginTransform(TransformKind kind)
    {
        // Only one transform at a time, and only on an idle desk.
        if (CurrentPhase != Phase.Idle || _transform != null) return;
        EmitTip(new TipEvent.TransformUsed(TipTransforms.Tip(kind)));
        // A shown card returns to the held tips if unread, and the rewriting indicator takes the
        // pill.
        DismissTip(unread: true);
        ShowCoachingIndicator(rewriting: true);
        var cts = new CancellationTokenSource();
        _transform = cts;
        _ = RunAsync(async () =>
        {
            try
            {
                var selection = await SelectionReader.ReadAsync();
                // Cancelled while reading the selection: nothing is shown or said.
                if (cts.IsCancellationRequested) return;
                if (selection == null)
                {
                    FinishTransform(cts);
                    Raise(PillMessage.TransformSelectText);
                    return;
                }
                await RunTransformAsync(kind, selection, cts);
            }
            finally
            {
                // The field is cleared only if it still holds this transform's source.
                if (_transform == cts) _transform = null;
            }
        });
    }

    private async Task RunTransformAsync(
        TransformKind kind,
        SelectionReader.Selection selection,
        CancellationTokenSource cts)
    {
        // Refused text never reaches the server: too-long text gets its own notice, and anything
        // else asks for a selection.
        var (prepared, refusal) = TransformRules.Prepare(selection.Text);
        if (refusal != TransformRules.Refusal.None)
        {
            FinishTransform(cts);
            Raise(refusal == TransformRules.Refusal.TooLong
                ? PillMessage.ProofreadTooLong : PillMessage.TransformSelectText);
            return;
        }
        try
        {
            var result = await ServerClient.Shared.TransformAsync(prepared, kind);
            // A cancelled transform drops its answer without showing anything.
            if (cts.IsCancellationRequested) return;
            FinishTransform(cts);
            var replacement = TransformRules.Replacement(selection.Text, prepared, result);
            // A null replacement means nothing needed changing.
            if (replacement == null) { ShowAllClear(); return; }   // nothing wrong: the fade is the whole answer
            // The replacement is applied only if the selection is unchanged; otherwise the result
            // goes to the clipboard.
            if (await SelectionReader.ReplaceIfUnchangedAsync(selection, replacement))
            {
                Log.Info("Session", "Transform " + TransformInfo.WireValue(kind) + " replaced the selection");
                ShowAllClear();
            }
            else
            {
                // The selection moved or the field refused: the result goes to the clipboard.
                Clipboard.SetText(replacement);
                Raise(PillMessage.CopiedInstead);
            }
        }
        catch (Exception ex)
        {
            // Cancellation also silences failures.
            if (cts.IsCancellationRequested) return;       // the key was pressed again: quiet
            FinishTransform(cts);
            Log.Info("Session", "Transform failed: " + ex.Message);
            var (label, words) = TransformPillMessage(ex);
            // The retry reuses the same selection, and runs only if the desk is idle again.
            Raise(label, words, retry: () => RetryTransform(kind, selection));
        }
    }

    private void RetryTransform(TransformKind kind, SelectionReader.Selection selection)
    {
        // The same guard as BeginTransform, but without tip events or a new selection read.
        if (CurrentPhase != Phase.Idle || _transform != null) return;
        ShowCoachingIndicator(rewriting: true);
        var cts = new CancellationTokenSource();
        _transform = cts;
        _ = RunAsync(async () =>
        {
            try { await RunTransformAsync(kind, selection, cts); }
            finally { if (_transform == cts) _transform = null; }
        });
    }

    private void FinishTransform(CancellationTokenSource cts)
    {
        // Only the transform that owns the field clears it; the rewriting indicator is dropped
        // either way.
        if (_transform == cts) _transform = null;
        _coachingIndicator?.Cancel();
        _coachingIndicator = null;
    }

    public static string TransformErrorMessage(Exception error)
    {
        // For these kinds the server's own message is shown; an update requirement gets the
        // updating text, and anything else the generic failure.
        if (error is ServerException server)
        {
            switch (server.Kind)
            {
                case ServerErrorKind.Server:
                case ServerErrorKind.Unavailable:
                case ServerErrorKind.Refused:
                case ServerErrorKind.Unauthorized:
                case ServerErrorKind.SubscriptionRequired:
                case ServerErrorKind.NotSignedIn:
                    return server.Message;
                case ServerErrorKind.UpdateRequired:
                    return UpdatingMessage;
            }
        }
        return L.T("proofread.failed");
    }

    /// <summary>
    /// The notice for a failed transform, with the server's own words where they say more
    /// than the notice does.
    /// </summary>
    public static (PillMessage Label, string? Words) TransformPillMessage(Exception error)
    {
        if (error is ServerException server)
        {
            switch (server.Kind)
            {
                case ServerErrorKind.Server:
                case ServerErrorKind.Unavailable:
                case ServerErrorKind.Refused:
                    // The server's words are kept only when they say more than the notice itself.
                    return (PillMessage.ProofreadFailed, ExternalOrNull(server.Message, PillMessage.ProofreadFailed));
                case ServerErrorKind.Unauthorized:
                    return (PillMessage.SessionExpired, null);
                case ServerErrorKind.SubscriptionRequired:
                    return (PillMessage.ChoosePlanToKeepDictating, null);
                case ServerErrorKind.NotSignedIn:
                    return (PillMessage.SignInToDictate, null);
                case ServerErrorKind.UpdateRequired:
                    return (UpdateMessage, null);
                case ServerErrorKind.DailyLimit:
                    // Two daily-limit codes choose between the limit for everyone and the personal
                    // one.
                    return (server.Code == "daily_limit_global"
                        ? PillMessage.DailyLimitEveryone : PillMessage.DailyLimit, null);
            }
        }
        return (PillMessage.ProofreadFailed, null);
    }

    /// <summary>
    /// The server's own words under a failure, or null when they read the same as the
    /// notice's own text.
    /// </summary>
    internal static string? ExternalOrNull(string words, PillMessage fallback) =>
        PillMessages.External(words, fallback) is var external && external != PillMessages.Text(fallback) ? external : null;

    /// <summary>The notice for a recorder start failure.</summary>
    public static PillMessage PillMessageFor(RecorderException error) => error.Error switch
    {
        RecorderError.NoInputDevice => PillMessage.MicNotFound,
        RecorderError.StartTimedOut => PillMessage.MicNotResponding,
        _ => PillMessage.MicWontStart,
    };

    private void CancelRecording(string reason, PillMessage? message = null)
    {
        // Cancelling during the start abandons it, since nothing has been recorded yet.
        if (CurrentPhase == Phase.Starting) { Log.Notice("Session", "cancelling take before it started (" + reason + ")"); AbandonStart(); return; }
        if (CurrentPhase != Phase.Recording || _current is not { } take) return;
        Log.Notice("Session", "cancelling take (" + reason + ")");
        EndHoldTip();
        _holdKey.CancelGrace();
        _maxDuration?.Cancel();
        _maxDuration = null;
        DismissMicrophoneMenu();
        // The upload, gate and capture are discarded, and the recorder is cancelled rather than
        // stopped, so no DeliverRecording runs for this take.
        take.UploadLoop?.Cancel();
        take.UploadLoop = null;
        take.Uploader?.Discard();
        take.Uploader = null;
        take.Gate?.Discard();
        take.Gate = null;
        EndAudioHints();
        _recorder.Cancel();
        _hotkey.ShouldInterceptEscape = false;
        // The take was never in _inFlight, so Settle only clears _current and finishes it.
        Settle(take);
        CurrentPhase = RestingPhase;
        EndTakeMessages();
        if (take.Destination == Destination.Composer)
        {
            _pillState.IsDictatingFollowUp = false;
        }
        else
        {
            // A cancelled practice take resets the walkthrough step, so the next attempt starts fresh.
            if (take.Destination == Destination.Practice) OnboardingFlow.Shared.ResetPractice();
            // A notice that was shown keeps the pill; otherwise the surface is released.
            if (message is { } m && Raise(m)) return;
            ReleaseSurface();
        }
    }

    /// The microphone has not started yet and now never will: nothing has been
    /// recorded, so there is nothing to save or tell.
    private void AbandonStart()
    {
        // The latency marks of this press are dropped, since it never became a take.
        PressLatency.Forget();
        // Without a current take, only the phase falls back.
        if (_current is not { } take)
        {
            CurrentPhase = RestingPhase;
            return;
        }
        Settle(take);
        CurrentPhase = RestingPhase;
        // An early pill shown for the press is taken down, or handed to takes still in flight.
        if (take.EarlyPill)
        {
            take.EarlyPill = false;
            ReleaseSurface();
        }
    }

    private void HidePillAndIdle()
    {
        _pill?.HidePill();
        // The phase falls back to Transcribing if takes remain, and held items get their chance.
        CurrentPhase = RestingPhase;
        PresentTipsIfReady();
    }

    /// Tells the person, while the pill is showing, which writing style the take goes out
    /// under when it changed.
    private void AnnounceStyleIfSwitched()
    {
        var settings = Settings.Shared;
        // StyleTagRule decides from formatting, a cursor destination, the app's style category,
        // the style settings and the last announcement; no announcement means nothing changes.
        if (StyleTagRule.Announce(
                settings.Formatting != FormattingLevel.Off,
                _current?.Destination == Destination.Cursor,
                _current?.Meta?.StyleCategory, settings.Styles, _lastAnnouncedStyle)
            is not { } announcement) return;
        var (announced, words) = announcement;
        _lastAnnouncedStyle = words;
        // Timers from an earlier announcement are disposed, so they cannot hide this one.
        _styleTagCollapse?.Dispose(); _styleTagDrop?.Dispose();
        _pillState.StyleTag = announced;
        _pillState.StyleTagShown = true;
        // Both timers act only while the pill still shows the same take: first the tag collapses,
        // then it is dropped.
        var take = _pillState.Take;
        _styleTagCollapse = DispatcherTimer.RunOnce(() =>
        {
            if (_pillState.Take != take) return;
            _pillState.StyleTagShown = false;
            _styleTagDrop = DispatcherTimer.RunOnce(() =>
            {
                if (_pillState.Take == take) _pillState.StyleTag = null;
            }, StyleTagRule.DropAfter);
        }, StyleTagRule.Visible);
    }

    private void OpenMicrophoneMenu()
    {
        // Between takes the menu opens only from a shown notice that offers microphone controls.
        var betweenTakes = !MicBusy
            && _pillState.Message != null
            && _pillState.Surface.Kind == SurfaceKind.Message
            && _pillState.Surface.Message is { } spec
            && (spec.Controls & MessageControls.Mic) != 0;
        // The menu opens while recording or from such a notice, and never twice.
        if (CurrentPhase != Phase.Recording && !betweenTakes || _pillState.MicMenu != null) return;
        var selection = MicrophoneSelection.Shared;
        var rows = MicMenuRows(selection);
        // An empty id marks the system default row as selected.
        _pillState.MicMenuSelected = selection.TickedUid ?? "";
        _pillState.MicMenuHovered = null;
        _pillState.MicMenu = rows;
        Log.Info("Session", $"mic menu opened ({rows.Count} rows)");
    }

    /// The menu's rows, in the order they appear: the system default, then the
    /// microphones the hardware offers, marked where they are disconnected.
    internal static List<PillState.MicMenuRow> MicMenuRows(MicrophoneSelection selection)
    {
        // The first row always has an empty id and stands for the system default, named when a
        // default device is known.
        var rows = new List<PillState.MicMenuRow>
        {
            new("", selection.SystemDefault is { } def
                ? L.T("mic.systemDefaultNamed %@", def.Name) : L.T("mic.systemDefault"), selection.KindOf(null)),
        };
        // Disconnected devices keep their row but show the generic kind.
        rows.AddRange(selection.MenuRows
            .Select(row => new PillState.MicMenuRow(row.Device.Uid,
                MicrophoneSelection.RowTitle(row),
                row.IsConnected ? selection.KindOf(row.Device.Uid) : MicKind.Generic)));
        return rows;
    }

    private void DismissMicrophoneMenu()
    {
        // Logged only when a menu was actually open.
        if (_pillState.MicMenu != null) Log.Info("Session", "mic menu dismissed, nothing chosen");
        _pillState.MicMenu = null;
        _pillState.MicMenuHovered = null;
    }

    private void ChooseMicrophone(string rowId)
    {
        // An empty row id chooses the system default.
        MicrophoneSelection.Shared.Choose(rowId.Length == 0 ? null : rowId);
        _pillState.MicMenu = null;
        _pillState.MicMenuHovered = null;
        // A choice made from a microphone notice between takes ends that notice.
        var choseBetweenTakes = !MicBusy && _messages.Active is { } active
            && active.Def.Controls.HasFlag(MessageControls.Mic);
        if (choseBetweenTakes) Signal(MessageSignal.MicReconnected);
    }

    private void AnnounceMicrophoneSwitch(MicSwitch change)
    {
        // A switch is announced over a recording pill or an idle, empty pill; otherwise it is only
        // logged.
        var during = MicBusy && _pillState.Phase.Kind == PillState.Kind.Recording;
        var between = CurrentPhase == Phase.Idle && !_pillState.IsSessionShown;
        if (!during && !between)
        {
            Log.Info("Session", "microphone switch not announced: the pill is busy");
            return;
        }
        Raise(change.Id, change.Argument);
    }

    private void OfferAirPodsTip(string? deviceName)
    {
        // The tip is decided from the device name and shown 4 s later, only if the desk is idle
        // and the pill is empty.
        if (!AirPodsTip.ShouldShow(deviceName)) return;
        Delay(TimeSpan.FromSeconds(4), () =>
        {
            if (CurrentPhase != Phase.Idle || _pillState.IsSessionShown) return;   // the pill is busy with something else
            AirPodsTip.MarkShown();
            Log.Info("Session", "AirPods tip shown");
            Raise(PillMessage.AirPodsTip);
        });
    }

    public static string UpdatingMessage => L.T("dictation.updating");

    /// <summary>
    /// The update notice: paused while automatic installs are paused, updating otherwise.
    /// </summary>
    public static PillMessage UpdateMessage =>
        Updater.AutomaticInstallsPaused ? PillMessage.UpdatePaused : PillMessage.Updating;

    /// <summary>
    /// Backed by the shared static limit, so other users of DailyLimit.Active see the same value.
    /// </summary>
    private DailyLimit? _dailyLimit { get => DailyLimit.Active; set => DailyLimit.Active = value; }

    /// <summary>
    /// Notice times use the same clock as the pill.
    /// </summary>
    private static double MessageNow => PillState.Clock.Now;

    /// <summary>
    /// Show one of the notices. Notices raised while a take is being recorded are
    /// dropped, except those that end the take themselves.
    /// </summary>
    private bool Raise(PillMessage id, string? argument = null, string? words = null,
        Action? retry = null)
    {
        var def = MessageCatalog.Def(id);
        var effect = def.TakeEffect;
        // Only a notice that ends a take, or that the take goes on under, may appear over a recording pill.
        var canInterruptRecording = effect.Kind is TakeEffectKind.End or TakeEffectKind.Continue && _current != null
            && _pillState.Phase.Kind == PillState.Kind.Recording && MicBusy;
        // With no take current, the phase falls back before the notice is placed.
        if (_current == null) CurrentPhase = RestingPhase;
        // Any other notice raised during a take is dropped and reported as not shown.
        if (!canInterruptRecording && _current != null)
        {
            Log.Notice("Session", $"message {id} not shown: a take is recording");
            return false;
        }
        // The coordinator may refuse a notice that ranks below the active one.
        if (!_messages.Raise(id, MessageNow, argument))
        { Log.Info("Session", $"message {id} dropped under a higher one"); return false; }
        // A notice that ends a take and names something copyable puts those words on the clipboard.
        effect = def.TakeEffect;
        // A take-ending notice that carries copyable words puts them on the clipboard.
        if (effect.Kind == TakeEffectKind.End && effect.CopyWords && words is { Length: > 0 })
            Clipboard.SetText(words);
        _messageRetry = def.Action == MessageAction.Retry ? retry : null;
        if (!canInterruptRecording)
        {
            _placingMessage = true;
            // Outside a recording, the pill shows processing if some take still waits to paste,
            // and idle otherwise.
            _pillState.Phase = _inFlight.Any(t => !t.PasteStarted && !t.Cancelled)
                ? PillState.PillPhase.Processing : PillState.PillPhase.Idle;
            _placingMessage = false;
        }
        Log.Info("Session", $"message {id} raised");
        ProjectMessage();
        // Over a recording the pill is already shown; otherwise it is shown now.
        if (!canInterruptRecording) _pill?.ShowPill();
        return true;
    }

    /// <summary>The daily limit notice, showing its reset when the server gave one.</summary>
    private void RaiseDailyLimit(DailyLimit limit)
        => Raise(limit.Message, limit.Detail(DateTimeOffset.UtcNow));

    /// <summary>Signals from elsewhere may end the active notice.</summary>
    private void Signal(MessageSignal signal)
    {
        // With no active notice, signals are ignored.
        if (_messages.Active == null) return;
        _messages.Signal(signal);
        // A notice ended by the signal is projected away, and an idle pill it held is hidden.
        if (_messages.Active == null) MessageLeft();
    }

    private void DismissMessage()
    {
        _messages.Dismiss();
        if (_messages.Active == null) MessageLeft();
    }

    private void EndTakeMessages()
    {
        // Notices tied to the take end with it.
        _messages.TakeEnded();
        ProjectMessage();
    }

    /// <summary>The notice lost the pill to something else; writes made while placing a
    /// notice do not count.</summary>
    private void MessageReplaced()
    {
        // A write made while placing a notice, or one with no active notice, is ignored.
        if (_placingMessage || _messages.Active == null) return;
        _messages.Replaced();
        ProjectMessage();
    }

    private void PerformMessageAction(MessageAction action)
    {
        var id = _messages.Active?.Def.Id;
        switch (action)
        {
            case MessageAction.Retry:
                // The notice is replaced first, so the retry's own pill takes over; with no retry
                // it is treated as gone.
                var retry = _messageRetry;
                _messages.Replaced();
                ProjectMessage();
                if (retry != null) retry.Invoke();
                else MessageLeft();
                return;
            case MessageAction.OpenSettings:
                // The denied-microphone notice opens the system privacy settings; other settings
                // actions request the entitlement window.
                if (id == PillMessage.MicDenied)
                {
                    PerformDetailAction(DetailAction.Open(DetailPlace.SystemMicrophonePrivacy));
                    break;
                }
                OnRequestEntitlement?.Invoke();
                break;
            case MessageAction.ChoosePlan:
                PerformDetailAction(new DetailAction(DetailActionKind.ChoosePlan,
                    DetailPlace.SpokenLanguages));
                break;
            case MessageAction.SignIn:
                PerformDetailAction(new DetailAction(DetailActionKind.SignIn,
                    DetailPlace.SpokenLanguages));
                break;
            case MessageAction.Update:
                Updater.Current?.MenuClicked();
                break;
        }
    }

    private void PerformDetailAction(DetailAction action)
    {
        // Plan and sign-in actions open their own places, and Retry runs the notice's retry.
        switch (action.Kind)
        {
            case DetailActionKind.Retry:
                PerformMessageAction(MessageAction.Retry);
                return;
            case DetailActionKind.ChoosePlan:
                OnOpenPlace?.Invoke(DetailPlace.Plans);
                return;
            case DetailActionKind.SignIn:
                OnOpenPlace?.Invoke(DetailPlace.Account);
                return;
        }
        // Any other action opens its place: the system privacy page directly, the rest through the
        // window.
        if (action.Place == DetailPlace.SystemMicrophonePrivacy)
            MicrophonePermission.OpenSettings();
        else OnOpenPlace?.Invoke(action.Place);
    }

    /// <summary>The notice is gone; an idle pill that only showed it is hidden.</summary>
    private void MessageLeft()
    {
        ProjectMessage();
        // Only an idle pill that was showing just the notice is hidden.
        if (_current == null && _pillState.Phase.Kind == PillState.Kind.Idle && _pillState.IsSessionShown)
            HidePillAndIdle();
    }

    /// <summary>Reconcile the pill with the coordinator's active notice: its display, its
    /// expiry clock, and the server probe while the notice waits for the server.</summary>
    private void ProjectMessage()
    {
        var active = _messages.Active;
        var target = active == null ? null
            : PillState.ShownMessage.Of(active.Def.Id, active.Argument);
        if (_pillState.Message != target) _pillState.Message = target;
        if (target == null) _messageRetry = null;
        // The menu closes between takes once the shown notice no longer offers it.
        if (_pillState.MicMenu != null && !MicBusy
            && (target == null || !target.Def.Controls.HasFlag(MessageControls.Mic)))
            DismissMicrophoneMenu();
        // The expiry clock restarts on every projection and exists only for notices with a
        // timeout.
        _messageClock?.Stop();
        _messageClock = null;
        if (active?.Def.Timeout is { })
        {
            _messageClock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _messageClock.Tick += (_, _) =>
            {
                // Reading the detail, using the menu, or pointing at the notice keeps it alive.
                if (_pillState.MessageDetailShown || _pillState.MicMenu != null
                    || (_pillState.IsPointerOver && _pillState.MessageTakesPointer))
                    _messages.Touch(MessageNow);
                // Once the coordinator expires the notice, the ticker stops and the pill
                // reconciles.
                _messages.Tick(MessageNow);
                if (_messages.Active != null) return;
                _messageClock?.Stop();
                _messageClock = null;
                MessageLeft();
            };
            _messageClock.Start();
        }
        // The server probe runs only while the active notice waits for the server.
        if (active?.Def.ClearsOn(MessageSignal.ServerUp) == true)
        {
            // One probe at a time. It ends when the server answers, when cancelled, or when the
            // notice no longer waits for the server.
            if (_serverProbe == null)
            {
                var probe = new CancellationTokenSource();
                _serverProbe = probe;
                _ = RunAsync(async () =>
                {
                    while (!probe.IsCancellationRequested)
                    {
                        try
                        {
                            // The probe waits 10 s before each attempt, so it does not check
                            // immediately.
                            await Task.Delay(TimeSpan.FromSeconds(10), probe.Token);
                            await ServerClient.Shared.MeAsync();      // any reachable answer counts
                        }
                        catch (Exception) { continue; }              // unreachable: keep probing
                        if (probe.IsCancellationRequested) return;
                        // The field is cleared before signalling, so a later projection can start
                        // a new probe.
                        if (_serverProbe == probe) _serverProbe = null;
                        Signal(MessageSignal.ServerUp);
                        return;
                    }
                });
            }
        }
        else { _serverProbe?.Cancel(); _serverProbe = null; }
    }

    /// Run on the UI thread.
    private static Task RunAsync(Func<Task> body) => Dispatcher.UIThread.InvokeAsync(body);

    /// Run off the UI thread; failures are swallowed.
    private static Task Fire(Func<Task> body) => Task.Run(async () =>
    {
        // Used for reports whose failures must not surface.
        try { await body(); }
        catch (Exception) { }
    });

    /// Run an action on the UI thread after a delay, unless cancelled first.
    private static CancellationTokenSource Delay(TimeSpan delay, Action action)
    {
        // The returned source cancels the wait. Once posted, the action runs regardless, so
        // callers recheck state inside it.
        var cts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(delay, cts.Token); }
            catch (TaskCanceledException) { return; }
            // The action is posted to the UI thread, where the session's fields are touched.
            Dispatcher.UIThread.Post(action);
        });
        return cts;
    }

    /// <summary>
    /// One coaching card: a lead tip, its asides, the words read and the history entry.
    /// </summary>
    private sealed record CoachBatchItem(
        CoachTip Tip,
        IReadOnlyList<CoachAside> Also,
        string Utterance,
        Guid? EntryId = null)
    {
        public IReadOnlyList<string> SaidInEnglish { get; init; } = Array.Empty<string>();
        /// <summary>
        /// Set while a stream may still update the card; cleared once the card holds a complete
        /// reading.
        /// </summary>
        public Guid? StreamId { get; init; }
    }

    /// <summary>
    /// A take from press to delivery, carrying its audio state, chaining and cancellation.
    /// </summary>
    private sealed class Take
    {
        /// <summary>
        /// Makes Finish idempotent: a second call does nothing.
        /// </summary>
        private bool _finishing;
        /// <summary>
        /// Continuations run asynchronously, so completing one take does not run the next take's
        /// completion inline.
        /// </summary>
        private readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Take(Destination destination, OnboardingFlow.Step? practiceStep, ForegroundApp.Snapshot? targetApp, bool formatting)
        {
            Destination = destination;
            PracticeStep = practiceStep;
            TargetApp = targetApp;
            Formatting = formatting;
        }

        /// <summary>
        /// Stamped when MakeTake creates the take, at the press, for the continuation rule.
        /// </summary>
        public DateTimeOffset KeyDown { get; } = DateTimeOffset.UtcNow;
        /// <summary>
        /// Cancelled by CancelTakes to stop transcription or a streamed paste.
        /// </summary>
        public CancellationTokenSource Delivery { get; } = new();
        public Destination Destination { get; }
        public OnboardingFlow.Step? PracticeStep { get; }
        public ForegroundApp.Snapshot? TargetApp { get; }
        public string? App => TargetApp?.Exe;
        public bool Formatting { get; }
        public DictationMeta? Meta { get; set; }
        public ContextSnapshot.Capture? Context { get; set; }
        public SpeechGateAudio? Gate { get; set; }
        /// <summary>
        /// Bytes sent before any gate existed, used to seed a gate started by promotion.
        /// </summary>
        public int StreamedBytes { get; set; }
        public bool AutoFinished { get; set; }
        public AudioUploader? Uploader { get; set; }
        public CancellationTokenSource? UploadLoop { get; set; }
        public bool EarlyPill { get; set; }
        public bool HandsFree { get; set; }
        public bool HoldTipShown { get; set; }
        public bool FromBar { get; set; }
        public int SelectedWords { get; set; }
        public DateTimeOffset? KeyUp { get; set; }
        /// <summary>
        /// The take in flight that this one continues or follows; cleared on completion so finished
        /// chains are released.
        /// </summary>
        public Take? Previous { get; set; }
        public bool ContinuesPrevious { get; set; }
        /// <summary>
        /// Set when a following take continues this sentence before it was pasted, and cleared if
        /// that follower never pastes.
        /// </summary>
        public bool StripFinalStop { get; set; }
        public string? Pasted { get; set; }
        public bool PasteStarted { get; set; }
        public bool Cancelled { get; set; }
        /// <summary>
        /// True only after Complete, which for a continuing take waits for its previous take.
        /// </summary>
        public bool IsDone => _done.Task.IsCompleted;

        public Task DoneAsync() => _done.Task;

        /// A take is done only after the take it continues is done.
        public void Finish()
        {
            // Only the first call acts.
            if (_finishing) return;
            _finishing = true;
            if (Previous is { IsDone: false } previous)
            {
                // Completion waits for the previous take, then is posted to the UI thread, so
                // chained takes complete in order.
                previous.DoneAsync().ContinueWith(_ => Dispatcher.UIThread.Post(Complete), TaskScheduler.Default);
                return;
            }
            Complete();
        }

        private void Complete()
        {
            Previous = null;
            // TrySetResult tolerates a second completion.
            _done.TrySetResult();
        }
    }

    /// <summary>
    /// Where a take's text goes: the cursor, the follow-up composer, or the walkthrough practice.
    /// </summary>
    private enum Destination
    {
        Cursor,
        Composer,
        Practice,
    }

    /// <summary>
    /// The desk's state. Starting and Recording keep the microphone busy, and Transcribing means
    /// takes are still being delivered.
    /// </summary>
    private enum Phase
    {
        Idle,
        Starting,
        Recording,
        Transcribing,
    }

    /// <summary>
    /// How the take was started; only Hold is subject to release grace and the missed-release poll.
    /// </summary>
    private enum Trigger
    {
        Hold,
        HandsFree,
    }
}
