using System.Runtime.InteropServices;

namespace NorneVik.Core;

/// <summary>
/// One audio device: its endpoint id and its display name.
/// </summary>
public sealed record AudioDevice(string Uid, string Name);

public readonly record struct MicReason(MicReasonKind Kind, string? Missing = null)
{
    public static MicReason Favourite => new(MicReasonKind.Favourite);
    public static MicReason SystemDefault => new(MicReasonKind.SystemDefault);
    public static MicReason Fallback(string missing) => new(MicReasonKind.Fallback, missing);
    /// <summary>
    /// Only a fallback prints what went missing, e.g. "fallback(missing: Desk Mic)"; other kinds
    /// print the kind name alone.
    /// </summary>
    public override string ToString() => Kind == MicReasonKind.Fallback
        ? $"fallback(missing: {Missing})"
        : Kind.ToString();
}

/// <summary>
/// The microphone that was chosen and why.
/// </summary>
public sealed record ResolvedMic(AudioDevice Device, MicReason Reason)
{
    public bool IsFallback => Reason.Kind == MicReasonKind.Fallback;

    // The missing favourite's name, only when a fallback answered.
    public string? MissingName => IsFallback ? Reason.Missing : null;
}

/// <summary>
/// A microphone change the pill announces: back on the favourite, away to
/// another input, or none connected.
/// </summary>
public sealed record MicSwitch(MicSwitch.Kind What, string Name, string? Now = null)
{
    /// <summary>
    /// Messages that take an argument get the device name filled in, with an empty string when none
    /// is given.
    /// </summary>
    public string Message => PillMessages.TakesArgument(Id)
        ? PillMessages.Text(Id, Argument ?? "", PillMessage.MicSwitched)
        : PillMessages.Text(Id);

    public PillMessage Id => What switch
    {
        Kind.Back => PillMessage.MicBackOn,
        Kind.Away => PillMessage.MicUsing,
        _ => PillMessage.MicNoneConnected,
    };

    /// <summary>
    /// Back names the favourite it returned to, Away names the input now in use, and None carries
    /// no name.
    /// </summary>
    public string? Argument => What switch
    {
        Kind.Back => Name,
        Kind.Away => Now ?? "",
        _ => null,
    };

    public enum Kind
    {
        Back,
        Away,
        None,
    }
}
