namespace NorneVik.Core;

/// <summary>
/// Sorts a microphone endpoint into a kind from its name, bus, form factor
/// and jack.
/// </summary>
public static class MicKinds
{
    /// <summary>What an endpoint is plugged in through.</summary>
    public enum Bus { Unknown, Internal, Usb, Bluetooth, Virtual }

    /// <summary>
    /// PKEY_AudioEndpoint_FormFactor values from <c>mmdeviceapi.h</c>.
    /// </summary>
    public static class FormFactor
    {
        public const int LineLevel = 2;
        public const int Headphones = 3;
        public const int Microphone = 4;
        public const int Headset = 5;
        public const int Handset = 6;
        public const int DigitalAudioDisplayDevice = 9;
    }

    /// <summary>The <c>DEVPKEY_Device_EnumeratorName</c> string, initials and all.</summary>
    public static Bus BusOf(string enumerator)
    {
        // Null and whitespace enumerators both fall to Unknown, as does the software device
        // enumerator "SWD".
        var upper = (enumerator ?? "").Trim().ToUpperInvariant();
        if (upper.Length == 0 || upper.StartsWith("SWD")) return Bus.Unknown;
        if (upper.StartsWith("USB")) return Bus.Usb;
        if (upper.StartsWith("BTH")) return Bus.Bluetooth;
        if (upper == "ROOT") return Bus.Virtual;
        // Anything not matched above is treated as built in, so an unfamiliar enumerator reads as
        // Internal.
        return Bus.Internal;     // HDAUDIO, and whatever else rides the mobo
    }

    /// <summary>Whether the endpoint's jack subtype is one of the two microphone array GUIDs.</summary>
    public static bool IsArrayJack(string jackSubType)
        => jackSubType != null
           && (jackSubType.Equals(MicArray, StringComparison.OrdinalIgnoreCase)
               || jackSubType.Equals(ProcessingMicArray, StringComparison.OrdinalIgnoreCase));

    private const string MicArray           = "{DFF21BE5-F70F-11D0-B917-00A0C9223196}";
    private const string ProcessingMicArray = "{DFF21BE6-F70F-11D0-B917-00A0C9223196}";

    private static readonly string[] WebcamWords =
    {
        "camera", "webcam", "cam link", "brio", "c920", "c922", "c930",
        "facecam", "kiyo",
    };

    private static readonly string[] VirtualWords =
    {
        "virtual", "vb-audio", "voicemeeter", "cable output", "teams audio",
        "steam streaming", "nvidia broadcast", "krisp",
    };

    /// <summary>The part of a name between its outer brackets, else the whole name.</summary>
    public static string DevicePart(string name)
    {
        // Uses the first '(' and the last ')', so nested brackets stay inside the result; with no
        // pair the whole name comes back untrimmed.
        int open = name.IndexOf('('), close = name.LastIndexOf(')');
        return open < 0 || close <= open ? name : name.Substring(open + 1, close - open - 1).Trim();
    }

    /// <summary>The kind of mic an endpoint is.</summary>
    public static MicKind Classify(MicEndpoint endpoint, bool isLaptop)
    {
        // Brand names are checked before the bus, so they win over any bus or form factor rule;
        // "airpods max" and "airpods pro" must come before plain "airpods".
        string name = endpoint.Name.ToLowerInvariant();

        if (name.Contains("airpods max")) return MicKind.AirPodsMax;
        if (name.Contains("airpods pro")) return MicKind.AirPodsPro;
        if (name.Contains("airpods")) return MicKind.AirPods;
        if (name.Contains("iphone")) return MicKind.IPhone;

        // A display's own mic, by its form factor.
        if (endpoint.FormFactor == MicKinds.FormFactor.DigitalAudioDisplayDevice) return MicKind.Display;

        var bus = BusOf(endpoint.Bus);
        switch (bus)
        {
            case Bus.Internal:
                // On the internal bus the jack form factors mean something plugged into the board,
                // so they count as external before the array checks.
                if (name.Contains("external")) return MicKind.External;
                switch (endpoint.FormFactor)
                {
                    case FormFactor.LineLevel:
                    case FormFactor.Headphones:
                    case FormFactor.Headset:
                    case FormFactor.Handset:
                        return MicKind.External;
                }
                if (IsArrayJack(endpoint.JackSubType) || name.Contains("array") || name.Contains("internal"))
                    return isLaptop ? MicKind.Laptop : MicKind.Desktop;

                // A bare Microphone form factor on a desktop's board is taken as a plugged-in mic,
                // but on a laptop as the built-in one.
                if (endpoint.FormFactor == FormFactor.Microphone)
                    return isLaptop ? MicKind.Laptop : MicKind.External;
                return isLaptop ? MicKind.Laptop : MicKind.Desktop;

            case Bus.Bluetooth:
                // Only the bracketed device part is searched, so a "headset" elsewhere in the
                // endpoint label does not decide the kind.
                return DevicePart(name).Contains("headset") ? MicKind.Headset : MicKind.Headphones;

            case Bus.Virtual:
                return MicKind.Virtual;
        }

        // Reached for USB and Unknown buses only; name words are tried from most to least
        // specific.
        if (name.Contains("display")) return MicKind.Display;
        if (WebcamWords.Any(name.Contains)) return MicKind.Webcam;
        if (VirtualWords.Any(name.Contains)) return MicKind.Virtual;
        if (name.Contains("headset") || name.Contains("earpods") || name.Contains("jabra")
            || endpoint.FormFactor is FormFactor.Headset or FormFactor.Handset) return MicKind.Headset;
        // Any USB endpoint not caught by the words above is taken as an external mic.
        if (bus == Bus.Usb || name.Contains("microphone") || name.Contains("mic")) return MicKind.External;
        return MicKind.Generic;
    }
}

/// <summary>An audio capture endpoint as <see cref="MicKinds.Classify"/> reads it.</summary>
/// <param name="Bus">The device enumerator's name, as <see cref="MicKinds.BusOf"/> reads it.</param>
/// <param name="JackSubType">The jack's subtype GUID, written in braces.</param>
public readonly record struct MicEndpoint(
    string Name,
    string Bus = null,
    int FormFactor = -1,
    string JackSubType = null);

/// <summary>
/// The peak level a take's capture reached.
/// </summary>
public readonly record struct MicSummary(
    float Peak)
{
    /// <summary>
    /// No buffer arrived, or every sample was exactly zero. That is a dead
    /// endpoint, not a finished capture.
    /// </summary>
    public bool IsDead => Peak <= 0;

    /// <summary>
    /// Captured audio was present but faint.
    /// </summary>
    public bool IsQuiet => Peak < QuietRms;

    /// <summary>
    /// Compared against the peak, so a take whose loudest sample stays under 0.01 is quiet.
    /// </summary>
    public const float QuietRms = 0.01f;
}

/// <summary>
/// Whether a held trigger is producing captured audio.
/// </summary>
public sealed class AudioLevelMonitor
{
    private readonly double _startedAt;

    /// <summary>
    /// A frame at or above this RMS counts as sound; below it, a non-zero frame only proves the mic
    /// is alive.
    /// </summary>
    public const float SoundRms = 0.0008f;

    /// <summary>
    /// Seconds without a live frame, counted from the start if none came,
    /// before the mic reads as dead.
    /// </summary>
    public const double DeadAfter = 2.5;

    /// <summary>
    /// Seconds from the start without sound before the mic reads as quiet.
    /// </summary>
    public const double QuietAfter = 4.0;

    public AudioLevelMonitor(double startedAt, string device)
    {
        _startedAt = startedAt;
        Device = device;
    }

    public string Device { get; set; }
    public double? LastLiveFrameAt { get; private set; }
    public bool HeardSound { get; private set; }

    /// <summary>Any non-zero frame keeps the mic alive; one loud enough counts as sound.</summary>
    public void Frame(float rms, double at)
    {
        if (rms > 0) LastLiveFrameAt = at;
        if (rms >= SoundRms) HeardSound = true;
    }

    public MicSignal Signal(double now)
    {
        if (HeardSound) return MicSignal.Sound;
        // Sound once heard is final; otherwise silence for 2.5 s since the last live frame, or
        // since the start, is dead, which is checked before quiet.
        if (now - (LastLiveFrameAt ?? _startedAt) >= DeadAfter) return MicSignal.Dead;
        if (now - _startedAt >= QuietAfter) return MicSignal.Quiet;
        return MicSignal.Warming;
    }
}
