namespace NorneVik.Core;

/// <summary>
/// One audio input in the Mic menu: the device and whether it is connected.
/// </summary>
public sealed record MicMenuRow(AudioDevice Device, bool IsConnected);
