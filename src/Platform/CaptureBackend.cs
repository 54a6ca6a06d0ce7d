using NorneVik.Core;
using NAudio.CoreAudioApi;

namespace NorneVik.Platform;

/// <summary>
/// Where microphone capture comes from — and the seam that keeps the recorder testable. The live
/// backend is WASAPI; without this, device failures could only ever be demonstrated by hardware.
/// </summary>
internal abstract class CaptureBackend
{
    /// <summary>
    /// Test aid. A non-zero count makes the next N <see cref="Create"/> calls for
    /// <see cref="FailUid"/>'s device, or for any device when it is null, throw, so the ladder's
    /// walk can be driven without a device that actually refuses.
    /// </summary>
    public int FailNext;
    public string? FailUid;

    /// <summary>Opens a capture source for a specific device, or the OS default for null.</summary>
    public abstract ICaptureSource Create(string? uid);

    /// <summary>Whether a device UID is still an active capture endpoint right now.</summary>
    public abstract bool IsConnected(string uid);

    /// <summary>
    /// The current default capture device's UID — read live, never cached, and null
    /// when none is usable.
    /// </summary>
    public abstract string? LiveDefault();

    /// <summary>
    /// What the default output is, for capture diagnostics.
    /// </summary>
    public virtual string DefaultOutput() => "n/a";

    /// <summary>A new take is starting: reset whatever replaying the same conditions repeats.</summary>
    public virtual void BeginTake() { }

    public virtual string Describe(string? uid) => uid ?? "system default";

    /// <summary>Consumes one scripted failure, if any are armed for this device.</summary>
    protected void ThrowIfScriptedToFail(string? uid)
    {
        // With FailUid set, only that device is failed; other devices pass and leave the count
        // alone.
        if (FailNext <= 0 || (FailUid is not null && FailUid != uid)) return;
        FailNext--;
        throw new RecorderException(RecorderError.CaptureFailed, $"scripted failure for {uid ?? "default"}");
    }
}

/// <summary>The real backend — captures through <see cref="WasapiSource"/>.</summary>
internal sealed class WasapiBackend : CaptureBackend
{
    public override ICaptureSource Create(string? uid)
    {
        ThrowIfScriptedToFail(uid);
        // A null UID opens the current default; a known UID opens only an active device and
        // otherwise throws NoInputDevice.
        MMDevice? device = uid is null ? Microphones.DefaultDevice() : Microphones.Active(uid);
        if (device is null) throw new RecorderException(RecorderError.NoInputDevice);
        return new WasapiSource(device);
    }

    public override bool IsConnected(string uid) => Microphones.IsConnected(uid);

    public override string? LiveDefault() => Microphones.SystemDefault()?.Uid;

    public override string DefaultOutput() => Microphones.DefaultOutputDescription();

    public override string Describe(string? uid)
    {
        if (uid is null) return "system default";
        // The device handle is disposed after naming; an unreadable name falls back to the UID
        // itself.
        using var dev = Microphones.Active(uid);
        try { return dev?.FriendlyName ?? $"{uid} (not connected)"; }
        catch (Exception) { return uid; }
    }
}
