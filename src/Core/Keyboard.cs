using System.Runtime.InteropServices;

namespace NorneVik.Core;

/// <summary>One of the modifier keys, identified by its win32 `VK_*` code.</summary>
/// <remarks><paramref name="KeyName"/> is the side-less name shortcuts display;
/// <paramref name="IsRight"/> tells the left and right keys apart.</remarks>
public sealed record ModifierKey(
    ushort KeyCode,
    bool IsRight,
    string KeyName,
    ModifierMask Mask)
{
    // ── The eight modifier virtual-key codes (win32 `VK_*`) ──────────────────
    public const ushort LeftControl = 162;
    public const ushort RightControl = 163;
    public const ushort LeftAlt = 164;
    public const ushort RightAlt = 165;
    public const ushort LeftShift = 160;
    public const ushort RightShift = 161;
    public const ushort LeftWin = 91;
    public const ushort RightWin = 92;
    /// <summary>
    /// This key is not listed in All, so ByKeyCode lacks it. MaskFor returns None for it, and
    /// ModifierCodes rejects any chord that contains it.
    /// </summary>
    public const ushort CapsLock = 20;

    /// <summary>Every modifier the platform layer recognises, `VK_*` order.</summary>
    public static readonly IReadOnlyList<ModifierKey> All =
    [
        new(LeftControl, false, "Ctrl", ModifierMask.Control),
        new(RightControl, true, "Ctrl", ModifierMask.Control),
        new(LeftAlt, false, "Alt", ModifierMask.Alt),
        new(RightAlt, true, "Alt", ModifierMask.Alt),
        new(LeftShift, false, "Shift", ModifierMask.Shift),
        new(RightShift, true, "Shift", ModifierMask.Shift),
        new(LeftWin, false, "Win", ModifierMask.Win),
        new(RightWin, true, "Win", ModifierMask.Win),
    ];

    /// <summary>Lookup by `VK_*` code.</summary>
    public static readonly IReadOnlyDictionary<ushort, ModifierKey> ByKeyCode =
        All.ToDictionary(k => k.KeyCode);

    /// <summary>Modifier glyph string for a user-facing label, in a fixed order
    /// — `Ctrl`, `Alt`, `Shift`, `Win` — each trailed by `+` so they read as a
    /// chord: `"Ctrl+Shift+"`. The glyphs carry no left/right distinction.</summary>
    public static string Symbols(ModifierMask mask)
    {
        // Output order comes from these checks, not from the mask's bits. Shift|Control gives
        // "Ctrl+Shift+", and None gives an empty string. JoinChord relies on the trailing plus.
        var sb = new System.Text.StringBuilder();
        if (mask.HasFlag(ModifierMask.Control)) sb.Append("Ctrl+");
        if (mask.HasFlag(ModifierMask.Alt)) sb.Append("Alt+");
        if (mask.HasFlag(ModifierMask.Shift)) sb.Append("Shift+");
        if (mask.HasFlag(ModifierMask.Win)) sb.Append("Win+");
        return sb.ToString();
    }

    /// <summary>The flag a held modifier <paramref name="keyCode"/> contributes
    /// (left/right collapse together), or <see cref="ModifierMask.None"/>
    /// for a non-modifier <paramref name="keyCode"/>.</summary>
    public static ModifierMask MaskFor(ushort keyCode) =>
        ByKeyCode.TryGetValue(keyCode, out var key) ? key.Mask : ModifierMask.None;

    /// <summary>User-facing name of this modifier — `"Left Ctrl"`.</summary>
    public string Label => (IsRight ? L.T("shortcuts.modifier.right %@", KeyName) : L.T("shortcuts.modifier.left %@", KeyName));
}

/// <summary>User-facing labels for ordinary (non-modifier) keys — `Enter`, `F5`,
/// or the character a key produces in the active keyboard layout.</summary>
public static class KeyLabel
{
    /// <summary>The user-facing label for <paramref name="keyCode"/>: a named key, else its
    /// character, else the localized "unknown key" form.</summary>
    public static string Label(ushort keyCode) =>
        Named.TryGetValue(keyCode, out var name) ? name
        : Character(keyCode) is { Length: > 0 } ch ? ch.ToUpperInvariant()
        : L.T("shortcuts.key.unknown %lld", (int)keyCode);

    /// <summary>True when <paramref name="keyCode"/> produces a visible character on its
    /// own (a letter, digit, or symbol) rather than acting as a named/function or control
    /// key. Used to warn that binding such a key alone swallows normal typing.</summary>
    public static bool IsPrintable(ushort keyCode) =>
        !Named.ContainsKey(keyCode) && Character(keyCode).Length > 0;

    // Keys whose label is a fixed English word, not a per-layout character. Everything
    // else routes through `Character`.
    static readonly Dictionary<ushort, string> Named = new()
    {
        [13] = "Enter", [9] = "Tab", [32] = "Space", [8] = "Backspace", [27] = "Esc",
        [46] = "Delete", [45] = "Insert", [36] = "Home", [35] = "End",
        [33] = "Page Up", [34] = "Page Down",
        [37] = "←", [39] = "→", [40] = "↓", [38] = "↑",
        [112] = "F1", [113] = "F2", [114] = "F3", [115] = "F4", [116] = "F5", [117] = "F6",
        [118] = "F7", [119] = "F8", [120] = "F9", [121] = "F10", [122] = "F11", [123] = "F12",
        [124] = "F13", [125] = "F14", [126] = "F15", [127] = "F16", [128] = "F17", [129] = "F18",
        [130] = "F19", [131] = "F20",
    };

    /// <summary>Resolves a printable virtual-key code to the character it produces in the
    /// active keyboard layout.</summary>
    static string Character(ushort keyCode)
    {
        // The call returns the unshifted character in the low bits, or zero when the key has none.
        // Masking to 0x7FFF drops any higher flag bits so the value fits a char.
        char ch = (char)(Interop.MapVirtualKey(keyCode, Interop.MAPVK_VK_TO_CHAR) & 0x7FFF);
        // Zero and control characters become empty. Label reads that as no character, and
        // IsPrintable reads it as a non-printable key.
        return char.IsControl(ch) || ch == '\0' ? string.Empty : ch.ToString();
    }

    static class Interop
    {
        /// <summary>
        /// Mapping type that asks for the character a virtual-key code produces.
        /// </summary>
        public const uint MAPVK_VK_TO_CHAR = 2;

        /// <summary>
        /// Windows-only. The result follows the calling thread's current keyboard layout, so the
        /// same code can get a different label after a layout switch.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint MapVirtualKey(uint uCode, uint uMapType);
    }
}
