using System.Collections.Generic;
using NorneVik.Core;

namespace NorneVik.Platform;

/// <summary>
/// Decides when the hook sends its menu mask. Windows opens the menu bar when Alt goes down and up with nothing
/// between, and the Start menu the same way for Win. When one of those was held for a shortcut the hook acted on, the
/// app may have seen nothing between its press and release (the key was swallowed, or the shortcut was the modifiers
/// alone), so its release would open a menu the user never asked for. A masked release has an unassigned key sent
/// just before it, which makes the Alt or Win no longer bare. Alt or Win used by nothing of ours is left alone, so the
/// user's own Alt-menu and Start-menu presses keep working.
/// </summary>
public sealed class MenuMask
{
    /// <summary>The Alt and Win keys, held now, that took part in a shortcut since they went down.</summary>
    private readonly HashSet<ushort> _used = [];

    /// <summary>Forgets every use, for when the held state itself is forgotten.</summary>
    public void Reset() => _used.Clear();

    /// <summary>Notes the modifiers held when a shortcut fired; only Alt and Win can open a menu.</summary>
    public void NoteUsed(IEnumerable<ushort> modifiers)
    {
        foreach (var vk in modifiers)
            if (OpensMenu(vk)) _used.Add(vk);
    }

    /// <summary>
    /// Whether this key event should be preceded by the mask: the release of an Alt or Win that a shortcut used.
    /// <paramref name="held"/> is the modifier set after this event; a use of a modifier no longer held (its release
    /// went unseen) is dropped, so it cannot mask a later, unrelated release.
    /// </summary>
    public bool ShouldMask(ushort vk, bool down, HashSet<ushort> held)
    {
        _used.RemoveWhere(m => m != vk && !held.Contains(m));
        if (down || !OpensMenu(vk)) return false;
        return _used.Remove(vk);
    }

    private static bool OpensMenu(ushort vk) =>
        vk is ModifierKey.LeftAlt or ModifierKey.RightAlt or ModifierKey.LeftWin or ModifierKey.RightWin;
}
