using System;
using System.Collections.Generic;
using System.Linq;

namespace NorneVik.Core;

/// <summary>
/// A pill "line two": a glyph, an optional title, the sentence itself and,
/// optionally, a control with its buttons.
/// </summary>
public sealed record RichDetail(
    string Symbol,
    string TitleKey,
    string BodyKey,
    DetailControl? Control = null,
    IReadOnlyList<DetailButton>? Buttons = null)
{
    /// <summary>
    /// A detail built without buttons reads as an empty list, so callers never check for null.
    /// </summary>
    public IReadOnlyList<DetailButton> AllButtons => Buttons ?? Array.Empty<DetailButton>();

    /// <summary>Every text key this detail draws: the body, the title if any,
    /// then each button's title.</summary>
    public IEnumerable<string> Keys
    {
        get
        {
            yield return BodyKey;
            // TitleKey is declared non-nullable, yet a null title is skipped here rather than
            // yielded as a key.
            if (TitleKey is not null) yield return TitleKey;
            foreach (var button in AllButtons) yield return button.TitleKey;
        }
    }
}

/// <summary>
/// One message slot: senders raise by rank, signals and ticks clear it.
/// </summary>
public sealed class MessageCoordinator
{
    public ActiveMessage? Active { get; private set; }

    /// <summary>Raise if the rank wins the slot (equal or higher replaces).</summary>
    public bool Raise(PillMessage id, double now, string? argument = null)
    {
        var def = MessageCatalog.Def(id);
        // Only a strictly lower rank loses, so a sender of equal rank always takes the slot over.
        if (Active is not null && def.Rank < Active.Def.Rank) return false;
        // Raising restarts the clock: RaisedAt becomes the new time even when the same message is
        // raised again.
        Active = new ActiveMessage(def, now, argument);
        return true;
    }

    /// <summary>A clear signal — the message is dropped only if it clears on it.</summary>
    public void Signal(MessageSignal signal)
    {
        if (Active is { } active && active.Def.ClearsOn(signal)) Active = null;
    }

    /// <summary>Dismiss handling. Sticky authority is message-owned, so
    /// coordinator code never inspects a PillMessage case.</summary>
    public void Dismiss()
    {
        // Only a sticky message is dropped on dismiss; a non-sticky one stays until a signal, tick
        // or take end clears it.
        if (Active is { Def.Sticky: true }) Active = null;
    }

    /// <summary>The clock poll: a timed-out message clears by deadline.</summary>
    public void Tick(double now)
    {
        // The small tolerance clears a message at its deadline despite rounding, e.g. raised at
        // 0.1 with timeout 0.2, a tick at 0.3 clears it.
        if (Active is { } active && active.Def.Timeout is { } timeout
            && now - active.RaisedAt >= timeout - 1e-9)
            Active = null;
    }

    /// <summary>Drop a message that exits when the take ends.</summary>
    public void TakeEnded()
    {
        if (Active is { } active && active.Def.Exits.Contains(MessageExit.TakeEnds)) Active = null;
    }

    public void Replaced() => Active = null;

    /// <summary>Renew an already-owned display without changing its rank or
    /// runtime value.</summary>
    public void Touch(double now)
    {
        // Only the raise time moves, so a touched message gets a full timeout again from now.
        if (Active is { } active) Active = active with { RaisedAt = now };
    }

    public sealed record ActiveMessage(MessageDef Def, double RaisedAt, string? Argument);
}
