/*
 * Turns gesture chords into tagged JSON objects and back, and manages the short list of chords
 * each gesture holds in the shared settings. Read and Write agree on a "kind" tag and its per-kind
 * fields, so a chord written out reads back as the same variant. Current reads a gesture's list
 * and Set writes a new one back. Assign and RemoveAt copy that list, change the copy and store it
 * whole. ConflictFor is consulted before any assignment so that one chord never ends up under two
 * gestures or twice under one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorneVik.Core;

/// <summary>Reads and writes one gesture chord.</summary>
public sealed class ShortcutJsonConverter : JsonConverter<Shortcut>
{
    public override Shortcut? Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        // ParseValue reads the entire object and moves the reader past it, which a converter must
        // do before returning.
        using var doc  = JsonDocument.ParseValue(ref reader);
        var       root = doc.RootElement;
        // A missing "kind" leaves kind null, so the default branch returns null instead of
        // throwing.
        var       kind = root.TryGetProperty("kind", out var k) ? k.GetString() : null;
        switch (kind)
        {
            // Modifiers are read as a plain Int32 and cast back to the mask, matching the int that
            // Write emits. GetUInt16 throws when the code does not fit in 0 to 65535.
            case "key":         return new Shortcut.Key(root.GetProperty("code").GetUInt16(),
                                                        (ModifierMask)root.GetProperty("modifiers").GetInt32());
            case "mouseButton": return new Shortcut.MouseButton(root.GetProperty("button").GetInt32());
            case "mouseChord":
                // The key code is optional here: an absent property and an explicit JSON null both
                // give a mouse chord with no key, and Write emits the explicit null form.
                ushort? code = root.TryGetProperty("code", out var c) && c.ValueKind != JsonValueKind.Null
                    ? c.GetUInt16() : null;
                return new Shortcut.MouseChord(root.GetProperty("button").GetInt32(), code,
                                               (ModifierMask)root.GetProperty("modifiers").GetInt32());
            case "modifiers":
                // The "modifiers" kind tag stands for a chord made only of modifier keys; it is
                // unrelated to the "modifiers" field that key and mouse chords carry.
                return new Shortcut.ModifierChord(
                    root.GetProperty("codes").EnumerateArray().Select(e => e.GetUInt16()).ToArray());
            default:
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, Shortcut value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        switch (value)
        {
            case Shortcut.ModifierChord chord:
                writer.WriteString("kind", "modifiers");
                writer.WriteStartArray("codes");
                foreach (var code in chord.Codes) writer.WriteNumberValue(code);
                writer.WriteEndArray();
                break;
            case Shortcut.Key s:
                writer.WriteString("kind", "key");
                writer.WriteNumber("code", (int)s.Code);
                writer.WriteNumber("modifiers", (int)s.Modifiers);
                break;
            case Shortcut.MouseButton m:
                writer.WriteString("kind", "mouseButton");
                writer.WriteNumber("button", m.Button);
                break;
            case Shortcut.MouseChord s:
                writer.WriteString("kind", "mouseChord");
                writer.WriteNumber("button", s.Button);
                // Writing null rather than leaving the property out keeps the object shape fixed;
                // Read accepts either form.
                if (s.Code is { } keyCode) writer.WriteNumber("code", (int)keyCode);
                else                    writer.WriteNull("code");
                writer.WriteNumber("modifiers", (int)s.Modifiers);
                break;
        }
        writer.WriteEndObject();
    }
}

/// <summary>The gestures that can hold more than one chord.</summary>
public static class ShortcutBindingInfo
{
    /// <summary>How many each gesture will hold at most.</summary>
    public const int MaxShortcuts = 4;

    /// <summary>
    /// ConflictFor checks a candidate against every gesture in this list, so a gesture left out of
    /// it would never be reported as a collision.
    /// </summary>
    public static readonly ShortcutBinding[] All =
    {
        ShortcutBinding.Dictation, ShortcutBinding.HandsFree, ShortcutBinding.ToggleTranslate,
        ShortcutBinding.PasteAgain,
        ShortcutBinding.Polish, ShortcutBinding.Prompt, ShortcutBinding.Nativize,
    };

    /// <summary>The four shown on the Settings page.</summary>
    public static readonly ShortcutBinding[] SettingsCases =
    {
        ShortcutBinding.Dictation, ShortcutBinding.HandsFree,
        ShortcutBinding.ToggleTranslate, ShortcutBinding.PasteAgain,
    };

    /// <summary>
    /// Any value not matched above, including PasteAgain itself, maps to "pasteAgain". Field and
    /// AddField build on this key, so Dictation gives "dictation.2" for the chord at index 2 and
    /// "dictation.new" for a pending addition.
    /// </summary>
    public static string Key(this ShortcutBinding binding) => binding switch
    {
        ShortcutBinding.Dictation        => "dictation",
        ShortcutBinding.HandsFree          => "handsFree",
        ShortcutBinding.ToggleTranslate    => "toggleTranslate",
        ShortcutBinding.Polish             => "polish",
        ShortcutBinding.Prompt             => "prompt",
        ShortcutBinding.Nativize           => "nativize",
        _                                  => "pasteAgain",
    };

    /// <summary>The dictionary key a chord is read from and written to, by position.</summary>
    public static string Field(this ShortcutBinding binding, int index) => $"{binding.Key()}.{index}";

    /// <summary>The key a pending addition is recorded under.</summary>
    public static string AddField(this ShortcutBinding binding) => $"{binding.Key()}.new";

    /// <summary>
    /// The three transform gestures take their titles from TransformInfo; the rest are looked up as
    /// localized strings.
    /// </summary>
    public static string Title(this ShortcutBinding binding) => binding switch
    {
        ShortcutBinding.Dictation       => L.T("shortcuts.gesture.dictation"),
        ShortcutBinding.HandsFree         => L.T("shortcuts.gesture.handsFree"),
        ShortcutBinding.ToggleTranslate   => L.T("shortcuts.gesture.toggleTranslate"),
        ShortcutBinding.Polish            => TransformInfo.Title(TransformKind.Polish),
        ShortcutBinding.Prompt            => TransformInfo.Title(TransformKind.Prompt),
        ShortcutBinding.Nativize          => TransformInfo.Title(TransformKind.Nativize),
        _                                 => L.T("shortcuts.gesture.pasteAgain"),
    };

    /// <summary>
    /// The Prompt gesture is stored in the PromptTransform setting, not in a setting named Prompt.
    /// </summary>
    public static IReadOnlyList<Shortcut> Current(this ShortcutBinding binding) => binding switch
    {
        ShortcutBinding.Dictation       => Settings.Shared.Dictation,
        ShortcutBinding.HandsFree         => Settings.Shared.HandsFree,
        ShortcutBinding.ToggleTranslate   => Settings.Shared.ToggleTranslate,
        ShortcutBinding.Polish            => Settings.Shared.Polish,
        ShortcutBinding.Prompt            => Settings.Shared.PromptTransform,
        ShortcutBinding.Nativize          => Settings.Shared.Nativize,
        _                                 => Settings.Shared.PasteAgain,
    };

    /// <summary>Dictation cannot have its last chord taken away.</summary>
    public static int MinimumShortcuts(this ShortcutBinding binding)
        => binding == ShortcutBinding.Dictation ? 1 : 0;

    /// <summary>
    /// With Dictation holding one chord, 1 &gt; 1 is false, so its last chord cannot be removed;
    /// other gestures may be emptied.
    /// </summary>
    public static bool CanRemove(this ShortcutBinding binding)
        => binding.Current().Count > binding.MinimumShortcuts();

    public static bool CanAdd(this ShortcutBinding binding)
        => binding.Current().Count < MaxShortcuts;

    public static void RemoveAt(this ShortcutBinding binding, int index)
    {
        if (!binding.CanRemove()) return;
        // The list is copied so the stored one is not changed in place; the new list then replaces
        // it as a whole through Set.
        var shortcuts = binding.Current().ToList();
        // An index out of range leaves the settings untouched.
        if (index < 0 || index >= shortcuts.Count) return;
        shortcuts.RemoveAt(index);
        binding.Set(shortcuts);
    }

    /// <summary>Give a gesture a chord — replacing one when <paramref name="replacing"/>
    /// names its place, and adding one otherwise. Returns the localized
    /// conflict message when it cannot, so the caller can say so; returns
    /// null on success.</summary>
    public static string? Assign(this ShortcutBinding binding, Shortcut? recorded, int? replacing = null)
    {
        // A null recording, as produced by a cancelled or timed-out capture, changes nothing and
        // is not reported as a conflict.
        if (recorded is null) return null;
        if (binding.ConflictFor(recorded, replacing) is { } detail) return detail;
        var shortcuts = binding.Current().ToList();
        // A replacing index outside the list falls through to the adding path. If the gesture
        // already holds MaxShortcuts chords, nothing changes and null is still returned.
        if (replacing is { } index && index >= 0 && index < shortcuts.Count) shortcuts[index] = recorded;
        else if (!binding.CanAdd()) return null;
        else shortcuts.Add(recorded);
        binding.Set(shortcuts);
        return null;
    }

    /// <summary>Why this chord cannot belong to this gesture, or null. Every
    /// other gesture is checked first, then this gesture's own chords apart
    /// from the one being replaced. The text names the colliding gesture.</summary>
    public static string? ConflictFor(this ShortcutBinding binding, Shortcut candidate, int? replacing = null)
    {
        foreach (var other in All)
        {
            if (other == binding) continue;
            // Contains compares chords by equality, so a chord already held by another gesture is
            // refused here.
            if (other.Current().Contains(candidate))
                return L.T("shortcuts.conflict.otherGesture %@ %@", candidate.DisplayString, other.Title());
        }

        var shortcuts = binding.Current();
        for (var i = 0; i < shortcuts.Count; i++)
        {
            // Comparing with a null replacing index is never true, so when adding, every existing
            // chord counts. Re-recording chord B into the slot that already holds B, say index 1,
            // skips that slot and passes.
            if (i == replacing) continue;
            if (shortcuts[i].Equals(candidate))
                return L.T("shortcuts.conflict.sameGesture %@ %@", candidate.DisplayString, binding.Title());
        }
        return null;
    }

    /// <summary>
    /// Unmatched values fall to PasteAgain, the same default used by Key, Title and Current.
    /// </summary>
    private static void Set(this ShortcutBinding binding, IReadOnlyList<Shortcut> list)
    {
        switch (binding)
        {
            case ShortcutBinding.Dictation:       Settings.Shared.Dictation = list; break;
            case ShortcutBinding.HandsFree:       Settings.Shared.HandsFree = list; break;
            case ShortcutBinding.ToggleTranslate: Settings.Shared.ToggleTranslate = list; break;
            case ShortcutBinding.Polish:          Settings.Shared.Polish = list; break;
            case ShortcutBinding.Prompt:          Settings.Shared.PromptTransform = list; break;
            case ShortcutBinding.Nativize:        Settings.Shared.Nativize = list; break;
            default:                              Settings.Shared.PasteAgain = list; break;
        }
    }
}

/// <summary>Joins a gesture's chords for display.</summary>
public static class ShortcutListExtensions
{
    /// <summary>
    /// The separator is a localized string, so the joined text follows the current language.
    /// </summary>
    public static string DisplayString(this IReadOnlyList<Shortcut> shortcuts)
        => string.Join(L.T("shortcuts.list.separator"), shortcuts.Select(s => s.DisplayString));
}
