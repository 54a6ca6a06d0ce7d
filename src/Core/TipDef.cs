/*
 * Building blocks for tip rows. TipContext is a snapshot of app state that a tip's builder reads.
 * TipNow pairs an instant with local-day strings. TipTrigger names the event kind that wakes a
 * tip, or marks it ambient. TipDef is one registry row that binds an id, anchor, surface,
 * priority, trigger and retiring events to a builder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NorneVik.Core;

public sealed record TipContext
{
    public bool TipsEnabled { get; init; } = true;
    public bool Recording { get; init; }

    public bool ShownThisTake { get; init; }

    public bool AtCursor { get; init; } = true;
    public bool TranslateAvailable { get; init; }
    public bool TranslateOn { get; init; }

    public string? HeldKey { get; init; }

    public string? HandsFreePress { get; init; }

    public string? HandsFreeBinding { get; init; }

    public bool BarResident { get; init; }
    public bool SurfaceBusy { get; init; }
}

public readonly record struct TipNow(DateTimeOffset Date, string Today, string Yesterday)
{
    public static TipNow At(DateTimeOffset date)
    {
        // Today and Yesterday come from local time, not from the instant's own offset. An instant
        // late in a UTC day can therefore already be the next local day, while Date keeps the
        // value as given.
        DateTimeOffset local = date.ToLocalTime();
        return new TipNow(
            date,
            local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            local.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }
}

public readonly record struct TipTrigger(TipEventKind? Kind)
{
    public static TipTrigger On(TipEventKind kind) => new(kind);

    /// <summary>
    /// Ambient is the one trigger with no event kind, and IsAmbient tests for exactly that.
    /// </summary>
    public static readonly TipTrigger Ambient = new((TipEventKind?)null);

    public bool IsAmbient => Kind is null;
}

/// <summary>
/// Build turns an event and the current context into a tip. The registry's builders return null
/// when their conditions do not hold.
/// </summary>
public sealed record TipDef(
    ProTipId Id,
    ProTipAnchor Anchor,
    TipSurface Surface,
    int Priority,
    TipTrigger Trigger,
    IReadOnlySet<TipEventKind> RetireOn,
    Func<TipEvent, TipContext, ProTip> Build)
{
    public bool BudgetExempt { get; init; }

    public bool OutranksCoach { get; init; }
}
