using System;
using System.Diagnostics;
using Microsoft.Win32;
using NorneVik.Core;

namespace NorneVik.Platform;

/// <summary>
/// Whether Windows lets this app use the microphone. Windows keeps the privacy switches in the capability consent
/// store: one for the whole device (HKLM), one for the person's apps, and one for desktop apps such as this one (both
/// HKCU). Any of them set to Deny keeps every microphone silent. Read again on <see cref="Refresh"/>, because the
/// person flips them in Settings while the app runs.
/// </summary>
public sealed class MicrophonePermission : Observable
{
    public static readonly MicrophonePermission Shared = new();

    /// <summary>Granted and Allowed are the same answer, spelled both ways by the callers.</summary>
    public enum Status { Granted, Allowed = Granted, Denied, NoDevice }

    private const string ConsentKey = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    private Status _current;

    private MicrophonePermission() => _current = Read();

    public Status Current => _current;

    public bool IsGranted => _current == Status.Granted;

    public void Refresh()
    {
        var now = Read();
        if (now == _current) return;
        _current = now;
        Log.Info("Audio", $"microphone permission now {now}");
        Raise(nameof(Current));
        Raise(nameof(IsGranted));
    }

    /// <summary>Opens the microphone page of Windows' privacy settings.</summary>
    public static void OpenSettings()
    {
        try { Process.Start(new ProcessStartInfo { FileName = "ms-settings:privacy-microphone", UseShellExecute = true }); }
        catch (Exception e) { Log.Error("Audio", $"Couldn't open the microphone settings: {e.Message}"); }
    }

    /// <summary>A switch that is not there (older Windows) does not deny; without an active capture device there is
    /// nothing to allow.</summary>
    private static Status Read()
    {
        if (Denies(Registry.LocalMachine, ConsentKey) || Denies(Registry.CurrentUser, ConsentKey)
            || Denies(Registry.CurrentUser, ConsentKey + @"\NonPackaged"))
            return Status.Denied;
        return Microphones.InputDevices().Count == 0 ? Status.NoDevice : Status.Granted;
    }

    private static bool Denies(RegistryKey root, string path)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            return key?.GetValue("Value") is string value && value.Equals("Deny", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }
}
