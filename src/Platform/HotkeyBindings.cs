using System.Collections.Generic;
using System.Linq;
using NorneVik.Core;

namespace NorneVik.Platform;

/// <summary>
/// The shortcuts the hook listens for, one list per gesture. A gesture can have several shortcuts; the hook keeps a held
/// flag per entry, parallel to each list, so the lists are fixed once built and a rebind hands over a new instance.
/// </summary>
public sealed class HotkeyBindings
{
    public IReadOnlyList<Shortcut> Dictate { get; init; } = [];
    public IReadOnlyList<Shortcut> PasteAgain { get; init; } = [];
    public IReadOnlyList<Shortcut> HandsFree { get; init; } = [];
    public IReadOnlyList<Shortcut> ToggleTranslate { get; init; } = [];

    /// <summary>The transform shortcuts by kind; a kind with no shortcut may be left out.</summary>
    public IReadOnlyDictionary<TransformKind, IReadOnlyList<Shortcut>> Transforms { get; init; } =
        new Dictionary<TransformKind, IReadOnlyList<Shortcut>>();

    /// <summary>The shortcuts of one transform, empty when it has none.</summary>
    public IReadOnlyList<Shortcut> TransformKeys(TransformKind kind) =>
        Transforms.TryGetValue(kind, out var keys) ? keys : [];

    /// <summary>
    /// Whether both hold the same shortcuts in the same order — the order matters, because the hook's held flags are
    /// indexed by position. Settings are applied on every change of any setting, so most applications are no change.
    /// </summary>
    public bool SameAs(HotkeyBindings other) =>
        Dictate.SequenceEqual(other.Dictate)
        && PasteAgain.SequenceEqual(other.PasteAgain)
        && HandsFree.SequenceEqual(other.HandsFree)
        && ToggleTranslate.SequenceEqual(other.ToggleTranslate)
        && TransformInfo.All.All(kind => TransformKeys(kind).SequenceEqual(other.TransformKeys(kind)));
}

/// <summary>The transform events and the kinds they stand for, both ways.</summary>
public static class HotkeyEventInfo
{
    /// <summary>The transform an event asks for, or null for an event that is not a transform.</summary>
    public static TransformKind? Transform(HotkeyEvent e) => e switch
    {
        HotkeyEvent.TransformPolish => TransformKind.Polish,
        HotkeyEvent.TransformPrompt => TransformKind.Prompt,
        HotkeyEvent.TransformNativize => TransformKind.Nativize,
        _ => null,
    };

    /// <summary>The event a transform's shortcut raises.</summary>
    public static HotkeyEvent EventFor(TransformKind kind) => kind switch
    {
        TransformKind.Polish => HotkeyEvent.TransformPolish,
        TransformKind.Prompt => HotkeyEvent.TransformPrompt,
        _ => HotkeyEvent.TransformNativize,
    };
}
