using System.Collections.Generic;
using System;
using System.Linq;

namespace NorneVik.Platform;

/// <summary>
/// Pure rules with no system calls. Executable names match without regard to case, and a null name
/// gets Ctrl+C.
/// </summary>
public static class SelectionRules
{
    /// <summary>
    /// Executable names whose copy shortcut is Ctrl+Insert rather than Ctrl+C: terminals, where Ctrl+C is the interrupt, and
    /// editors with an embedded terminal.
    /// </summary>
    private static readonly HashSet<string> TerminalHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "windowsterminal.exe", "openconsole.exe", "conhost.exe", "cmd.exe", "powershell.exe", "pwsh.exe",
        "wsl.exe", "bash.exe", "mintty.exe", "alacritty.exe", "wezterm-gui.exe", "putty.exe", "kitty.exe",
        "hyper.exe", "tabby.exe", "warp.exe",
        // Editors with an embedded terminal.
        "code.exe", "code - insiders.exe", "cursor.exe", "windsurf.exe",
        "idea64.exe", "pycharm64.exe", "webstorm64.exe", "rider64.exe", "goland64.exe", "clion64.exe",
    };
    
    /// <summary>Ctrl+Insert where the host is one of the terminals above, and Ctrl+C everywhere else.</summary>
    public static CopyChord CopyKey(string exe) =>
        exe is not null && TerminalHosts.Contains(exe) ? CopyChord.CtrlInsert : CopyChord.CtrlC;
    
    /// <summary>Which clipboard shortcut a host answers.</summary>
    public enum CopyChord { CtrlC, CtrlInsert }
    
    /// <summary>Whether the clipboard sequence moved and the copy produced text at all. An empty or whitespace-only reading is
    /// taken as nothing selected.</summary>
    public static string AcceptCopy(uint sequenceBefore, uint sequenceAfter, string text)
    {
        // An unchanged sequence means the copy never reached the clipboard, so whatever text is
        // there is stale and ignored.
        if (sequenceAfter == sequenceBefore) return null;
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }
    
    /// <summary>Whether the selection found again is still what was read. Compared without the whitespace at either end.</summary>
    public static bool SameSelection(string sent, string now) => now != null && string.Equals(now.Trim(), sent.Trim(), StringComparison.Ordinal);
    
    /// <summary>Whether a transform may be written back into this selection: the same window still in front, and the same text still
    /// selected. A selection without a window (<paramref name="selectionWindow"/> being zero) is never a match.</summary>
    public static bool CanWriteBack(nint selectionWindow, nint foregroundNow, string sent, string selectionNow) =>
        selectionWindow != default &&
        selectionWindow == foregroundNow &&
        SameSelection(sent, selectionNow);
}
