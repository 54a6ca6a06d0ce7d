using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using NorneVik.Core;

namespace NorneVik.Platform;

/// <summary>
/// The app behind a first door: a registered or known install of a likely app, or the
/// default mail handler for email. The AI door falls back to the ChatGPT web app when no
/// desktop app is found and a browser handles https.
/// </summary>
public sealed record DoorApp(string Name, string Target)
{
    /// <summary>The web fallback for the AI door.</summary>
    public const string ChatGptWeb = "https://chatgpt.com";

    public bool Open()
    {
        try
        {
            // Shell execute lets one call open an executable path, a mailto: URI or an https URL
            // through its handler.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo { FileName = Target, UseShellExecute = true });
            return true;
        }
        catch (Exception e)
        {
            Log.Error("Onboarding", $"Couldn't open {Name}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// The app for a door, or null when none is found. Email resolves through the
    /// mailto: handler.
    /// </summary>
    public static DoorApp? For(FirstDoor door)
    {
        try
        {
            if (door == FirstDoor.Email)
            {
                var handler = HandlerName("mailto");
                // Opens the bare mailto: scheme so the handler starts with nothing filled in.
                return handler is null ? null : new DoorApp(handler, "mailto:");
            }
            if (!Candidates.TryGetValue(door, out var apps)) return null;
            // The first candidate found wins, so the array order is the preference order.
            foreach (var (name, exe, fallback) in apps)
            {
                // The registered path, whatever the install drive.
                if (AppPath(exe) is { } path) return new DoorApp(name, path);
                if (fallback is not null)
                {
                    var local = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), fallback);
                    if (File.Exists(local)) return new DoorApp(name, local);
                }
                // notepad.exe is looked up in the system directory.
                if (exe == "notepad.exe")
                {
                    var notepad = Path.Combine(Environment.SystemDirectory, "notepad.exe");
                    if (File.Exists(notepad)) return new DoorApp(name, notepad);
                }
            }

            // The web app, when a browser handles https.
            if (door == FirstDoor.Ai && HandlerName("https") is not null)
                return new DoorApp("ChatGPT", ChatGptWeb);
        }
        catch (Exception e)
        {
            // Any failure during lookup ends in null, the same result as no app found.
            Log.Info("Onboarding", $"Door app lookup failed: {e.Message}");
        }
        return null;
    }

    /// <summary>The install location the app registered under App Paths, per user first.</summary>
    private static string? AppPath(string exe)
    {
        // The per-user hive is checked first, so a per-user install takes precedence over a
        // machine-wide one.
        foreach (var root in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
        {
            using var key = root.OpenSubKey(
                $@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\{exe}");
            // The default value can be quoted, so the quotes are trimmed before checking the file
            // exists.
            if (key?.GetValue(null) is string s && File.Exists(s.Trim('"')))
                return s.Trim('"');
        }
        return null;
    }

    /// <summary>The display name of a scheme's default handler, or null.</summary>
    internal static string? HandlerName(string protocol)
    {
        const int friendlyAppName = 4, isProtocol = 0x1000;   // ASSOCSTR_FRIENDLYAPPNAME, ASSOCF_IS_PROTOCOL
        uint length = 0;
        // The first call passes no buffer and only asks for the required length, which includes
        // the terminator.
        AssocQueryString(isProtocol, friendlyAppName, protocol, null, null, ref length);
        if (length == 0) return null;
        var builder = new System.Text.StringBuilder((int)length);
        // Zero is S_OK; a handler with an empty friendly name counts as none.
        return AssocQueryString(isProtocol, friendlyAppName, protocol, null, builder, ref length) == 0 && builder.Length > 0
            ? builder.ToString()
            : null;
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryString(
        int flags, int str, [MarshalAs(UnmanagedType.LPWStr)] string pszAssoc,
        [MarshalAs(UnmanagedType.LPWStr)] string? pszExtra,
        System.Text.StringBuilder? pszOut, ref uint pcchOut);

    /// <summary>Apps per door, in order of preference; the fallback path is relative to the
    /// local application data folder.</summary>
    private static readonly Dictionary<FirstDoor, (string Name, string Exe, string? Fallback)[]> Candidates = new()
    {
        [FirstDoor.Message] = [("Slack", "slack.exe", @"slack\slack.exe"),
            ("Teams", "ms-teams.exe", null), ("Telegram", "Telegram.exe", null)],
        [FirstDoor.Ai] = [("ChatGPT", "ChatGPT.exe", null), ("Claude", "claude.exe", @"AnthropicClaude\claude.exe")],
        [FirstDoor.Cursor] = [("Cursor", "Cursor.exe", @"Programs\cursor\Cursor.exe"),
            ("VS Code", "Code.exe", @"Programs\Microsoft VS Code\Code.exe")],
        [FirstDoor.Note] = [("OneNote", "ONENOTE.EXE", null), ("Notepad", "notepad.exe", null)],
        [FirstDoor.Document] = [("Word", "WINWORD.EXE", null)],
    };
}
