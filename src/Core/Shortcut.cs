using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorneVik.Core;

/// <summary>The trigger a global command listens for: a modifier chord, a single key,
/// a mouse button, or a mouse button combined with modifiers.</summary>
[JsonConverter(typeof(ShortcutJsonConverter))]
public abstract record Shortcut
{
    /// <summary>The shortcut the dictation command starts with.</summary>
    public static Shortcut DefaultDictation => Env.LooksDev ? DevDefault : ReleaseDefault;
    /// <summary>
    /// Each read builds a new instance. Compare with Equals or ==, which ModifierChord defines by
    /// set equality rather than by reference.
    /// </summary>
    public static Shortcut ReleaseDefault => new ModifierChord([
        ModifierKey.LeftWin,
        ModifierKey.LeftAlt,
    ]); // Left Win + Left Alt
    /// <summary>
    /// OtherBuildDefault also returns this, so changing it changes both defaults.
    /// </summary>
    public static Shortcut DevDefault => new ModifierChord([
        ModifierKey.LeftControl,
        ModifierKey.LeftAlt,
    ]); // Left Ctrl + Left Alt

    /// <summary>Defensive pick for a build this app doesn't recognize.</summary>
    public static Shortcut OtherBuildDefault => DevDefault;

    /// <summary>A human-readable rendering for settings UI — e.g. `Shift+V`.</summary>
    public string DisplayString => this switch
    {
        ModifierChord { Codes: var codes } => codes.Count is 0 ? "—"
            : string.Join(" + ", codes.Select(c =>
                ModifierKey.ByKeyCode.TryGetValue(c, out var key) ? key.Label : L.T("shortcuts.key.unknown %lld", (int)c))),
        Key { Code: var code, Modifiers: var mods } => ModifierKey.Symbols(mods) + KeyLabel.Label(code),
        MouseButton { Button: var button } => MouseName(button),
        MouseChord chord => JoinChord(chord),
        _ => "—",
    };

    /// <summary>Modifier symbols plus a mouse chord's trigger, in chord order.</summary>
    static string JoinChord(MouseChord c)
    {
        var parts = new List<string>();
        var symbols = ModifierKey.Symbols(c.Modifiers);
        // Symbols ends each glyph with a plus, and trimming the last one lets the parts join
        // cleanly. Control|Shift with button 2 gives "Ctrl+Shift + Middle".
        if (symbols.Length > 0) parts.Add(symbols.TrimEnd('+'));
        parts.Add(MouseName(c.Button));
        // An absent key is left out, so the label reads modifiers, then button, then key.
        if (c.Code is { } code) parts.Add(KeyLabel.Label(code));
        return string.Join(" + ", parts);
    }

    /// <summary>User-facing name for a mouse button index.</summary>
    public static string MouseName(int button) => button == 2 ? L.T("shortcuts.mouse.middle") : L.T("shortcuts.mouse.button %lld", button + 1);

    /// <summary>The hooked mouse button this shortcut listens for, or null for a keyboard shortcut.</summary>
    public int? MouseButtonComponent => this switch
    {
        MouseButton { Button: var b } => b,
        MouseChord { Button: var b } => b,
        _ => null,
    };

    /// <summary>A stable key derived from this shortcut's case and values.</summary>
    public string GraceKey => this switch
    {
        ModifierChord { Codes: var codes } =>
            "mod-" + string.Join("-", codes.Distinct().OrderBy(c => c)),
        Key { Code: var code, Modifiers: var mods } => $"key-{code}-{(int)mods}",
        MouseButton { Button: var button } => $"mouse{button + 1}",
        MouseChord { Button: var button, Code: var code, Modifiers: var mods } =>
            $"mouse{button + 1}-{code?.ToString() ?? "x"}-{(int)mods}",
        _ => "unknown",
    };

    /// <summary>True when a <see cref="Key"/> binds a bare printable key by itself — with no
    /// modifier — so enabling it swallows that key everywhere it would otherwise type,
    /// e.g. plain `V`. A modifier carries no character on its own and is never flagged;
    /// neither are non-printable keys (function/arrow/named keys), whose only use
    /// is as a dedicated shortcut.</summary>
    public bool SwallowsPlainTyping => this is Key { Code: var code, Modifiers: ModifierMask.None } && KeyLabel.IsPrintable(code);

    /// <summary>Returns <paramref name="codes"/> when every code is a modifier key, otherwise
    /// an empty list, so a malformed decode can't drag a non-modifier code into a
    /// <see cref="ModifierMask"/>.</summary>
    public static IReadOnlyList<ushort> ModifierCodes(IReadOnlyList<ushort> codes) =>
        codes.All(ModifierKey.ByKeyCode.ContainsKey) ? codes : Array.Empty<ushort>();

    /// <summary>The `VK_*` codes the hook treats apart from bindings: Esc and Up/Down, taken only while the host asks,
    /// and Caps Lock, which a shortcut may not use.</summary>
    public static class VirtualKeys
    {
        public const ushort Escape = 27, Up = 38, Down = 40, CapsLock = ModifierKey.CapsLock;
    }

    /// <summary>A keyboard chord of modifier keys with no main key — e.g.
    /// Left Win + Left Alt. <paramref name="Codes"/> are `VK_*` codes,
    /// order-insensitive (<c>Left Alt + Left Win</c> equals <c>Left Win + Left Alt</c>).</summary>
    public sealed record ModifierChord(IReadOnlyList<ushort> Codes) : Shortcut
    {
        /// <summary>
        /// Keeps a ModifierChord from ever equalling another Shortcut case that holds the same
        /// data.
        /// </summary>
        protected override Type EqualityContract => typeof(ModifierChord);
        /// <summary>
        /// Two chords are equal when their lengths match and the same codes occur, in any order.
        /// Duplicates only count toward length, so [A, A, B] equals [A, B, B] but not [A, B].
        /// </summary>
        public bool Equals(ModifierChord? other)
            => other is not null
               && Codes.Count == other.Codes.Count
               && Codes.ToHashSet().SetEquals(other.Codes);
        /// <summary>
        /// XOR over distinct codes ignores both order and repeats, so chords that Equals treats as
        /// equal always share a hash.
        /// </summary>
        public override int GetHashCode()
            => Codes.Distinct().Aggregate(17, (acc, c) => acc ^ (c * 397));
    }

    /// <summary>A single physical key plus a modifier mask.</summary>
    /// <remarks>`Code` is the `VK_*` code for the key.</remarks>
    public sealed record Key(ushort Code, ModifierMask Modifiers) : Shortcut
    {
        /// <summary>
        /// Generated member-wise equality still applies, so two Keys are equal only when both Code
        /// and Modifiers match.
        /// </summary>
        protected override Type EqualityContract => typeof(Key);
    }

    /// <summary>A single mouse button. <paramref name="Button"/> is the hook button index
    /// (0 = left, 1 = right, 2 = middle).</summary>
    public sealed record MouseButton(int Button) : Shortcut
    {
        protected override Type EqualityContract => typeof(MouseButton);
    }

    /// <summary>A mouse button combined with modifier keys, e.g. Ctrl + Middle.</summary>
    /// <remarks>`Code` is an optional non-modifier key.</remarks>
    public sealed record MouseChord(int Button, ushort? Code, ModifierMask Modifiers) : Shortcut
    {
        /// <summary>
        /// A null Code never equals any key code, and GraceKey writes it as "x".
        /// </summary>
        protected override Type EqualityContract => typeof(MouseChord);
    }
}
