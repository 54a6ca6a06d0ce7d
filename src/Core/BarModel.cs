using System;
using Avalonia;

namespace NorneVik.Core;

// The interaction state of the floating bar. One Update(now,…) tick moves every timer below; OpenSheet-style
// changes go through Toggle/ShowFlash, which only ever touch Sheet/RecentLeftAt/RecentSpent. Concrete rects come
// from FloatBar and BarLayout.

/// <summary>
/// Everything about the bar: Stage and the single hover-hold target's warm state (0.2s); the label button and
/// its steady hold; Recent's own hover and the returning-pointer window; the flash clock; LastTick for dt on
/// jumps/pauses; and the sheet/label card rects used for hit-testing.
/// </summary>
public sealed class BarModel
{
    public BarStage Stage { get; set; } = BarStage.Rest;

    /// <summary>The single hover-hold candidate: at most one button target per instant.</summary>
    public readonly record struct Hover(ButtonId Id, double Since, bool Warm);
    public Hover? Hovering { get; set; }

    /// <summary>The label's source while a steady hold is running. <see cref="LabelButton"/> names the carrier
    /// while the hold is still breathing; both are cleared whenever the bar leaves its open stage.</summary>
    public ButtonId? LabelButton { get; set; }
    public double? LabelWarmUntil { get; set; }  // null = no steady hold

    public BarModel Copy() => (BarModel)MemberwiseClone();

    public BarSheet? Sheet { get; set; }
    public bool RecentSpent { get; set; }
    public double? RecentLeftAt { get; set; }    // The returning-pointer window's entry.

    public BarFlash? Flash { get; set; }         // null = no active flash; isActive = now < FlashUntil.
    public double FlashUntil { get; set; }

    // The most recently observed pointer distance; null until the first pointer sample.
    public double? LastDistance { get; set; }

    // The last sample tick, fed only by Update's `now`.
    public double? LastTick { get; set; }

    /// <summary>The bar's approach speed as computed by FloatBar.ApproachSpeed from the last distance and tick.</summary>
    public double ApproachSpeed { get; set; }

    /// <summary>Sheet and label card geometry used for hit-testing; an empty label frame means no label is shown.</summary>
    public Avalonia.Rect SheetFrame { get; set; }
    public Avalonia.Rect LabelFrame { get; set; }

    public double PollInterval { get; set; } = 0.1;

    public void Update(Avalonia.Point pointer, Avalonia.Point anchor, double now,
                         Avalonia.Rect? card = null, BarLayout? layout = null)
    {
        Avalonia.Point p = pointer;
        // Distance is always measured from the resting center, so speed and polling stay
        // comparable when the bar changes stage; only the hit rects below use the current stage's
        // center.
        double distance = FloatBar.Distance(p, layout?.BarCenter(BarStage.Rest) ?? anchor);
        anchor = layout?.BarCenter(Stage, Status) ?? anchor;
        // Speed must be computed before LastDistance and LastTick are overwritten, since it reads
        // the previous sample.
        ApproachSpeed = FloatBar.ApproachSpeed(ApproachSpeed, LastDistance, LastTick, distance, now);
        LastDistance = distance;
        LastTick = now;
        Avalonia.Rect rect = FloatBar.DrawnRect(Stage, anchor, Status);
        // The card keeps the current stage only while the pointer is off the bar but within 4
        // units of the card.
        bool keepsStage = card is { } c && !FloatBar.Contains(rect, pointer) && FloatBar.Contains(c.Inflate(FloatBar.CardSlop), pointer);
        BarStage desired;
        if (card is { })
        {
            // With a card shown, the open stage is held rather than re-derived, and the tighter
            // 9/3 distances apply otherwise.
            desired = keepsStage ? Stage.IsOpen ? BarStage.Open : BarStage.Rest : FloatBar.StageFor(distance, FloatBar.CardWakeEnter, FloatBar.CardOpenEnter);
        }
        else // no card shown — the speed-adjusted lead distance rules the approach (FloatBar.LeadDistance)
        {
            desired = FloatBar.StageFor(FloatBar.LeadDistance(distance, ApproachSpeed), FloatBar.WakeEnter, FloatBar.OpenEnter);
        }
        // Touching the drawn bar, plus a 4-unit margin, opens it even when distance alone would
        // rest it.
        if (!desired.IsOpen && !keepsStage && FloatBar.Contains(rect.Inflate(FloatBar.OpenSlop), p))
        {
            desired = BarStage.Open;
        }
        bool overSheet = Sheet is { } && FloatBar.Contains(SheetFrame.Inflate(FloatBar.SheetSlop), p);
        bool overLabel = LabelFrame is { Width: > 0, Height: > 0 } && FloatBar.Contains(LabelFrame.Inflate(8d), p);
        bool recentLeft;
        if (Stage.IsOpen)
        {
            bool underCursor = FloatBar.Contains(FloatBar.OpenRect(layout?.BarCenter(BarStage.Open, Status) ?? anchor, Status).Inflate(FloatBar.OpenMargin), pointer);
            // Recent holds the bar open until 0.26s after the pointer left; a null RecentLeftAt
            // means it has not left yet.
            recentLeft = Sheet == BarSheet.Recent && (RecentLeftAt is not { } ts || now - ts < FloatBar.RecentGrace);
            if (underCursor || overSheet || overLabel || recentLeft || Flashing(now)) desired = BarStage.Open;
        }
        // Expired flashes are cleared here, after the open check above still saw the final tick of
        // the flash.
        if (!Flashing(now)) Flash = null;
        Stage = desired;
        if (Stage.IsOpen)
        {
            ButtonId? below = FloatBar.ButtonAt(pointer, layout?.BarCenter(BarStage.Open, Status) ?? anchor, Status);
            if (!below.HasValue && overLabel)
            {
                // Over the label card, the hover stays on the button the label belongs to, so
                // moving onto the label does not drop the hover.
                below = LabelButton ?? Hovering?.Id;
            }
            // Status never becomes a hover target, so it never swells or labels.
            HoverOver(below == ButtonId.Status ? null : below, now);
            UpdateRecent(overSheet, now);
        }
        else
        {
            // Leaving the open stage resets every hover, label and sheet field, so reopening
            // starts cold.
            Sheet = null;
            Hovering = null;
            LabelButton = null;
            LabelWarmUntil = null;
            RecentSpent = false;
            RecentLeftAt = null;
        }
        PollInterval = FloatBar.PollInterval(distance, PollInterval);
        // An open sheet forces polling at 0.05s or faster.
        if (Sheet is { }) PollInterval = Math.Min(PollInterval, FloatBar.MediumPoll);
    }
    void HoverOver(ButtonId? id, double now)
    {
        // Staying on the same button keeps Since and latches Warm once the hold reaches SwellDelay;
        // a new button restarts the clock.
        if (id is { } x) Hovering = x == Hovering?.Id ? Hovering.Value with { Warm = Hovering.Value.Warm || now - Hovering.Value.Since >= FloatBar.SwellDelay } : new Hover(x, now, false);
        else if (LabelWarmUntil is not { }) Hovering = null;
    }

    public bool IsSwollen(ButtonId id, double now) => Hovering is { } h && h.Id == id && (h.Warm || now - h.Since >= FloatBar.SwellDelay);
    /// <summary>
    /// Precedence: a running flash shows Paste, then a hover swollen for 0.2s, then a steady hold
    /// until LabelWarmUntil.
    /// </summary>
    public ButtonId? Label(double now) => Flashing(now) ? ButtonId.Paste : Hovering is { } h && IsSwollen(h.Id, now) ? h.Id : LabelWarmUntil is { } t && now < t ? LabelButton : (ButtonId?)null;
    void UpdateRecent(bool overSheet, double now)
    {
        bool atPaste = Hovering?.Id == ButtonId.Paste;
        // RecentSpent lets the hover open Recent only once per open stage; it resets only when the
        // bar rests.
        if (Sheet is null && atPaste && !RecentSpent && IsSwollen(ButtonId.Paste, now)) { Sheet = BarSheet.Recent; RecentSpent = true; }
        double? t;
        if (Sheet != BarSheet.Recent) RecentLeftAt = null;
        else if (atPaste || overSheet) RecentLeftAt = null;
        else if ((t = RecentLeftAt) is { } ts && now - ts >= FloatBar.RecentGrace) { Sheet = null; RecentLeftAt = null; }
        else if (t is null) RecentLeftAt = now;
    }
    public void Toggle(BarSheet wanted)
    {
        Sheet = Sheet == wanted ? null : wanted;
        // Any manual toggle restarts the leave window.
        RecentLeftAt = null;
    }
    public bool Flashing(double now) => Flash is { } && now < FlashUntil;
    public void ShowFlash(BarFlash kind, double now)
    {
        Flash = kind;
        // A flash lasts 1.3s, so one shown at 5.0 stops showing once now reaches 6.3.
        FlashUntil = now + FloatBar.FlashDuration;
        Sheet = null;
        RecentLeftAt = null;
        RecentSpent = true; // a post-flash pointer at Paste doesn't spring Recent open by itself
    }

    /// <summary>Flattened active state, passed through to the layout and snapshot.</summary>
    public BarStatus? Status { get; set; }
}
