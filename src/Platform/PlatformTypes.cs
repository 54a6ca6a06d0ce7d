/*
 * Declares the platform layer's shared types: the hotkey events, a capture source that reports PCM
 * bytes and stops through settable callbacks, an audio session whose volume can be read and set,
 * and the failure kinds for recording and sign-in.
 */
namespace NorneVik.Platform;

public enum HotkeyEvent
{
    DictateDown,
    DictateUp,
    Cancel,
    PasteAgain,
    HandsFreeToggle,
    TranslateToggle,
    DictateResync,
    ArrowUp,
    ArrowDown,
    TransformPolish,
    TransformPrompt,
    TransformNativize,
}

interface ICaptureSource : IDisposable
{
    string Name { get; }
    string Uid { get; }
    int SourceRate { get; }
    DateTime LastBufferUtc { get; }
    Action<byte[], int> OnPcm { get; set; }
    Action<Exception> OnStopped { get; set; }
    void Start();
}

interface IDuckableSession
{
    string Identifier { get; }
    uint ProcessId { get; }
    string ProcessName { get; }
    bool IsSystemSounds { get; }
    bool IsMuted { get; }
    bool IsExpired { get; }
    /// <summary>
    /// Nullable, so a session can report no readable volume.
    /// </summary>
    float? Volume { get; }
    bool SetVolume(float value);
}

public enum RecorderError
{
    NoInputDevice,
    StartTimedOut,
    CaptureFailed,
}

public enum SignInFailure
{
    Canceled,
    TimedOut,
    StateMismatch,
    MissingIdentityToken,
    Failed,
}
