namespace NorneVik.Core;

public enum BarAnchor
{
    Left,
    Center,
    Right,
}

public enum BarFlash
{
    Pasted,
}

public enum BarSheet
{
    Recent,
    Settings,
    Transforms,
    Hide,
}

public enum BriefForm
{
    Inline,
    Say,
    Swap,
}

public enum ButtonId
{
    Mark,
    Status,
    Dictate,
    Translate,
    Paste,
    Transforms,
    Settings,
    Hide,
}

public enum CapsuleItem
{
    Cancel,
    Chip,
    Wave,
    Countdown,
    Confirm,
}

public enum ChatRole
{
    User,
    Assistant,
}

/// <summary>
/// The two readers' density degree (`Coach/Engine/ReaderCapabilities.swift`): the starter shows
/// the one finding per utterance that keeps the reply down to the visible detail roughly one
/// screen wants, a player's designer default their first launch inherits unchanged; the full
/// display shows every finding the utterances carry (`Coach/swift-reference/Capabilities+Product.swift`).
/// Prose always falls to the cap: its sentences are what the reply says.
/// Serialized through a custom converter, so renaming a member can change what stored settings read
/// back as.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(CoachDisplayConverter))]
public enum CoachDisplay
{
    /// <summary>
    /// Starter is the fallback the converter uses for an unreadable value.
    /// </summary>
    Starter,
    Full,
}

/// <summary>
/// How long each finding holds, standing still once the reader has asked.
/// Goes through its own JSON converter; member names and stored values must stay in step with it.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(CoachDwellConverter))]
public enum CoachDwell
{
    Brief,
    /// <summary>No field written: a fresh install inherits the shipped default.</summary>
    Standard,
    Long,
}

public enum CoachKind
{
    Vocabulary,
    Phrasing,
    Meaning,
    Grammar,
    Gap,
}

public enum DetailActionKind
{
    Retry,
    Open,
    ChoosePlan,
    SignIn,
}

public enum DetailControl
{
    MicrophonePicker,
    TranslateToggle,
    PlanPrices,
}

public enum DetailPlace
{
    SpokenLanguages,
    Shortcuts,
    Microphone,
    SystemMicrophonePrivacy,
    Plans,
    Account,
}

public enum FirstDoor
{
    Message,
    Email,
    Ai,
    Cursor,
    Note,
    Document,
}

/// <summary>
/// Uses a custom JSON converter; members run from Off upward, so keep the order when adding levels.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(FormattingLevelConverter))]
public enum FormattingLevel
{
    Off,
    Light,
    Medium,
    High,
}

public enum InsightShape
{
    Stat,
    Sentence,
    Series,
    List,
}

public enum LookKind
{
    Rest,
    Wake,
    Open,
    Alone,
}

public enum MessageAction
{
    Retry,
    OpenSettings,
    ChoosePlan,
    SignIn,
    Update,
}

/// <summary>
/// Flags enum: each member is a distinct bit so controls combine with |; None must stay 0.
/// </summary>
[Flags]
public enum MessageControls
{
    None = 0,
    Mic = 1,
    Translate = 2,
    Cancel = 4,
    Confirm = 8,
    /// <summary>A hands-free take's pause and discard; the pill strips them from any other take.</summary>
    Pause = 16,
    Discard = 32,
    /// <summary>
    /// Take is every control at once (1|2|4|8 = 15); a new control must be added here to show
    /// during a take.
    /// </summary>
    Take = Mic | Translate | Cancel | Confirm,
}

public enum MessageExitKind
{
    Timeout,
    Cleared,
    Dismiss,
    TakeEnds,
}

public enum MessageSeverity
{
    Error,
    Notice,
}

public enum MessageSignal
{
    SoundDetected,
    MicReconnected,
    ServerUp,
    SignedIn,
    PlanChosen,
}

public enum MicKind
{
    AirPods,
    AirPodsPro,
    AirPodsMax,
    Headphones,
    Headset,
    Laptop,
    Desktop,
    External,
    IPhone,
    Display,
    Webcam,
    Virtual,
    Generic,
}

public enum MicReasonKind
{
    Favourite,
    Fallback,
    SystemDefault,
}

public enum MicSignal
{
    Warming,
    Dead,
    Quiet,
    Sound,
}

/// <summary>
/// Flags enum: modifiers combine, e.g. Control|Shift = 5; keep each value a single power of two.
/// </summary>
[Flags]
public enum ModifierMask
{
    None = 0,
    Control = 1,
    Alt = 2,
    Shift = 4,
    Win = 8,
}

/// <summary>
/// Network lanes that requests are sorted into.
/// </summary>
public enum NetLane
{
    Api,
    Slices,
    Fresh,
}

public enum OnboardingRun
{
    Full,
    DeviceSetup,
}

public enum PillMessage
{
    Outage,
    Updating,
    UpdatePaused,
    NothingDictatedYet,
    NoSpeech,
    SavedToHistory,
    PasteCopied,
    TranslateUnavailable,
    DailyLimit,
    DailyLimitEveryone,
    MicDenied,
    MicTooQuiet,
    MicNoSound,
    MicDead,
    MicNotFound,
    MicNotResponding,
    MicWontStart,
    MicBackOn,
    MicUsing,
    MicNoneConnected,
    MicSwitched,
    AirPodsTip,
    SignInToDictate,
    SessionExpired,
    ChoosePlanToKeepDictating,
    FreeWordsUsedUp,
    ChoosePlanToStart,
    EnterInviteCode,
    ProofreadTooLong,
    ProofreadFailed,
    CopiedInstead,
    TransformSelectText,
}

public enum ScoreDimension
{
    Grammar,
    Vocabulary,
    Coherence,
    Fluency,
    Speed,
}

public enum ServerErrorKind
{
    Unauthorized,
    SubscriptionRequired,
    Server,
    NotSignedIn,
    UploadExpired,
    UpdateRequired,
    PaidSubscriptionLive,
    Unavailable,
    Refused,
    CoachGone,
    DailyLimit,
}

public enum ShortcutBinding
{
    Dictation,
    HandsFree,
    ToggleTranslate,
    PasteAgain,
    Polish,
    Prompt,
    Nativize,
}

/// <summary>
/// Unknown differs from None: None means no speech was found, Unknown means no verdict was reached.
/// </summary>
public enum SpeechVerdict
{
    None,
    Present,
    Unknown,
}

/// <summary>
/// Read and written by a custom JSON converter; a new category needs matching handling there.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(StyleCategoryJsonConverter))]
public enum StyleCategory
{
    Personal,
    Work,
    Email,
    Other,
}

/// <summary>
/// What a surface draws, kept apart from SurfaceKind, which names the state the surface is in.
/// </summary>
public enum SurfaceContent
{
    None,
    BarRow,
    StatusWord,
    StatusRow,
    Recording,
    Message,
    Tick,
    Celebration,
}

public enum SurfaceItem
{
    Mic,
    Translate,
    Capsule,
    Message,
    Bar,
    StatusPill,
    Tick,
    Celebration,
}

public enum SurfaceKind
{
    Hidden,
    Rest,
    Wake,
    Open,
    Recording,
    Message,
    Status,
    AllClear,
    Celebration,
}

public enum TakeEffectKind
{
    Continue,
    End,
    BlockStart,
    OutsideTake,
}

public enum TakeOutcome
{
    Paste,
    Silence,
    NoSpeech,
    TooQuiet,
    NoSound,
}

public enum TermCategory
{
    Person,
    Product,
    Organisation,
    Term,
    Acronym,
    Place,
    Other,
}

public enum TipEventKind
{
    KeyHeld,
    TakeStartedFromBar,
    TakeFinished,
    PointerRestedOnCoachLine,
    BarOpened,
    Idle,
    TranslateTurnedOn,
    TranslateSwitchedOnBar,
    HandsFreeByKey,
    TransformUsed,
    PolishUsed,
    PromptUsed,
    NativizeUsed,
    PasteUsed,
}

public enum TipSurface
{
    DuringTake,
    AfterTake,
    BarOpen,
    Idle,
}

public enum TipTransform
{
    Polish,
    Prompt,
    Nativize,
}

/// <summary>
/// Same three members as TipTransform; keep both lists in the same order when adding one.
/// </summary>
public enum TransformKind
{
    Polish,
    Prompt,
    Nativize,
}

public enum Trend
{
    Down,
    Flat,
    Up,
    New,
}

/// <summary>
/// Http5xx covers the whole 500 range as one reason; 408 and 429 are kept apart from it.
/// </summary>
public enum UnavailableReason
{
    Timeout,
    Offline,
    Http408,
    Http429,
    Http5xx,
}
