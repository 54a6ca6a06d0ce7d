using System;
using System.Collections.Generic;
using System.Linq;

namespace NorneVik.Core;

/// <summary>
/// The one thing that decides which tip is spoken now, and whether. A caller hands over an
/// event, something that can answer questions, and the ledger; what comes back is what to say,
/// or nothing.
/// </summary>
public static class TipCoordinator
{
    /// <summary>No tip reaches the user sooner than this after the last one.</summary>
    public static readonly TimeSpan MinGap = TimeSpan.FromMinutes(45);

    /// <summary>At most this many per calendar day of the user's zone.</summary>
    public const int MaxPerDay = 2;

    public const int MaxAmbientPerDay = 1;

    /// <summary>
    /// What the event retires: a kind is dropped before its turn comes, when the action it
    /// recommends is itself evidence of knowing it.
    /// </summary>
    public static TipLedger Retiring(TipEvent e, TipLedger ledger, TipNow now)
    {
        var kinds = e.Kinds;
        var next = ledger;
        foreach (var def in TipRegistry.All)
        {
            // A retired kind is skipped, so retiring it again cannot add to its history.
            if (next.IsRetired(def.Id)) continue;
            if (def.RetireOn.Overlaps(kinds))
                next = next.Applying(TipLedger.Outcome.Retired, def.Id, now);
        }
        return next;
    }

    /// <summary>The tip to speak for this event, or none. Pure: nothing here reads a real clock.</summary>
    public static ProTip? Decide(TipEvent e, TipContext context, TipLedger ledger, TipNow now)
    {
        if (!context.TipsEnabled) return null;

        // Once a tip has spoken this take, only exempt kinds may follow.
        var shownThisTake = context.ShownThisTake || e is TipEvent.TakeFinished { Evidence.TipShownDuringTake: true };

        var kinds = e.Kinds;
        (TipDef Def, ProTip Tip)? best = null;

        foreach (var def in TipRegistry.All)
        {
            if (!Matches(def, kinds)) continue;
            // A take in progress allows only during-take tips, and only then.
            if (context.Recording && def.Surface != TipSurface.DuringTake) continue;
            if (!context.Recording && def.Surface == TipSurface.DuringTake) continue;
            // Bar and idle tips give way while the surface already has its own content.
            if (def.Surface is TipSurface.BarOpen or TipSurface.Idle && context.SurfaceBusy) continue;
            if (shownThisTake && !def.BudgetExempt) continue;
            if (!Paced(def, ledger, now)) continue;

            ProTip? built = def.Build(e, context);
            if (built is null) continue;

            // The first buildable tip stands unless a later one outranks it; ties fall to the
            // order in the registry.
            if (best is { } current && !Outranks(def, current.Def, ledger)) continue;
            best = (def, built);
        }

        return best?.Tip;
    }

    /// <summary>Whether the event asks for this tip at all.</summary>
    public static bool Matches(TipDef def, IReadOnlySet<TipEventKind> kinds) =>
        def.Trigger.Kind is { } kind
            ? kinds.Contains(kind)
            : def.Surface switch
            {
                TipSurface.BarOpen => kinds.Contains(TipEventKind.BarOpened),
                TipSurface.Idle => kinds.Contains(TipEventKind.Idle),
                _ => false,
            };

    /// <summary>
    /// The pacing: two a day and never closer than 45 minutes, no kind on two days running,
    /// and one ambient a day, only when nothing else has spoken that day. Retired kinds never
    /// pass; exempt kinds pass otherwise.
    /// </summary>
    public static bool Paced(TipDef def, TipLedger ledger, TipNow now)
    {
        if (ledger.IsRetired(def.Id)) return false;
        // Exempt kinds skip the daily cap, the gap and the day-to-day wall; only retirement stops
        // them.
        if (def.BudgetExempt) return true;

        var shownToday = ledger.ShownOn(now.Today);
        if (shownToday.Count >= MaxPerDay) return false;
        // A tip 44 minutes after the last one is refused; at exactly 45 it may pass.
        if (ledger.LastShownAt is { } last && now.Date - last < MinGap) return false;

        // One day is the wall between repetitions of the same tip.
        if (ledger.ShownOn(now.Yesterday).Contains(ProTipIds.Wire(def.Id))) return false;

        // The ambient budget, on top of the two total.
        if (def.Trigger.IsAmbient)
        {
            if (ledger.AmbientDays.Count(d => d == now.Today) >= MaxAmbientPerDay) return false;
            // An ambient tip is refused if anything non-ambient, or any unparseable entry, was
            // shown today.
            if (shownToday.Any(raw => ProTipIds.Parse(raw) is not { } id || !TipRegistry.Def(id).Trigger.IsAmbient)) return false;
        }

        return true;
    }

    /// <summary>
    /// Whether one outranks another, same event. Priority, then which of the two has been shown
    /// less, then the order the registry puts them in: nothing else decides.
    /// </summary>
    private static bool Outranks(TipDef a, TipDef b, TipLedger ledger)
    {
        if (a.Priority != b.Priority) return a.Priority > b.Priority;

        var showings = ledger.ShowingsOf(a.Id).CompareTo(ledger.ShowingsOf(b.Id));
        // With equal priority, the less-shown tip wins, so 1 showing beats 2.
        if (showings != 0) return showings < 0;

        return TipRegistry.Index(a.Id) < TipRegistry.Index(b.Id);
    }
}
