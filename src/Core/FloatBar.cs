using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace NorneVik.Core;

/// <summary>
/// Pure geometry, pacing, and hit math for the floating bar. No window, no timers, no clock reads.
/// </summary>
public static class FloatBar
{
    /// <summary>
    /// Fixed bar geometry — the one place these numbers are written. Heights and gaps in points.
    /// </summary>
    public const double Padding = 6, MarkWidth = 26, ButtonHeight = 28, StatusDot = 6, StatusGap = 6,
        StatusFontSize = 12, ChipLeading = 10, ChipTrailing = 10, CloseSize = 18, CloseInset = 5,
        SwellScale = 1.10, LabelHeight = 28, LabelLift = 6, SheetLift = 11;
    /// <summary>
    /// Wake brightens from 0.12 toward 0.52; ContentOpacity adds 0.40 × t, so these two constants
    /// and that factor must change together.
    /// </summary>
    public const double RestContentOpacity = 0.12, WakeContentOpacity = 0.52, SwellDelay = 0.20,
        LabelGrace = 0.14, RecentGrace = 0.26, FlashDuration = 1.30;
    /// <summary>
    /// Distance divides the sideways offset by this, so 36 px to the side counts like 20 px
    /// straight below the target.
    /// </summary>
    public const double HorizontalSquash = 1.8; // how much cheaper sideways travel is than vertical
    /// <summary>
    /// WakeEnter must stay above OpenEnter, or StageFor's wake fraction divides by zero or turns
    /// negative.
    /// </summary>
    public const double WakeEnter = 28, OpenEnter = 10, OpenSlop = 4, OpenMargin = 10,
        CardWakeEnter = 9, CardOpenEnter = 3, CardSlop = 4, SheetSlop = 8;
    /// <summary>
    /// A sample older than SpeedStale seconds resets speed to zero; SpeedWeight is how far each new
    /// reading pulls the smoothed speed.
    /// </summary>
    public const double SpeedStale = 0.30, SpeedWeight = 0.60, Lookahead = 0.14;
    /// <summary>
    /// At 400 px/s inside LeadReach, the lead is (400 − 150) × 0.14 = 35 px; at 650 px/s or more it
    /// caps at 70 px.
    /// </summary>
    public const double LeadFloor = 150, MaxLead = 70, LeadReach = 160;
    /// <summary>
    /// The poll intervals are in seconds. PollInterval recognises the current cadence only by
    /// comparing against these values, so each must stay distinct.
    /// </summary>
    public const double SlowPoll = 0.10, MediumPoll = 0.05, FastPoll = 1.0 / 60.0;
    /// <summary>
    /// Each exit is a little beyond its enter, so a cadence already in a band holds it for 15 to 20
    /// px past the enter value.
    /// </summary>
    public const double MediumEnter = 320, MediumExit = 340, FastEnter = 170, FastExit = 185;
    public const int RecentLimit = 3;

    public record RecentItem(string Text, DateTimeOffset CreatedAt, string AppId);

    /// <summary>Bottom center of the strip, for a window of the given client size.</summary>
    public static Point AnchorIn(Size window, double bottomInset = SurfaceMetrics.BottomInset) =>
        new(window.Width / 2, window.Height - bottomInset);

    /// <summary>The row's middle line, for an anchor.</summary>
    public static double RowMidY(Point anchor) => anchor.Y - CloseSize;

    /// <summary>The pointer's destination — the row's vertical middle, centered on the anchor. The
    /// proximity math measures from here.</summary>
    public static Point Target(Point anchor) => new(anchor.X, RowMidY(anchor));

    /// <summary>The open bar's width with no status: padding, the mark, every slot's gap and width, padding.</summary>
    public static double OpenWidth => OpenWidthFor(null);

    // Width when the leading cell holds this status (or the mark when there is none): padding, the
    // leading cell, every slot's gap and width, and padding again.
    public static double OpenWidthFor(BarStatus? status) =>
        Padding + LeadWidth(status) + Slots.Sum(s => s.Leading + s.Width) + Padding;

    /// <summary>The seats in order, leading cell first.</summary>
    public static ButtonId[] Seats(BarStatus? status) =>
        new[] { status is null ? ButtonId.Mark : ButtonId.Status }.Concat(Slots.Select(s => s.Id)).ToArray();

    /// <summary>The leading cell's width: the mark's, or the status chip's.</summary>
    public static double LeadWidth(BarStatus? status) =>
        status is { } status_ ? StatusChipWidth(status_) : MarkWidth;

    /// <summary>The status shape at rest — the mark and the word, 30 high.</summary>
    public static Size StatusRestSize(BarStatus status) => new(MarkWidth + status.WordWidth + 14, SurfaceMetrics.StatusHeight);

    /// <summary>The status shape with room for its close: mark, word, gap, the ×, and its trailing.</summary>
    public static Size StatusCloseSize(BarStatus status) =>
        new(MarkWidth + status.WordWidth + 6 + CloseSize + SurfaceMetrics.StatusCloseTrailing, SurfaceMetrics.StatusHeight);

    /// <summary>The status chip: leading, dot, gap, the word, and a trailing that is wider when closable.</summary>
    public static double StatusChipWidth(BarStatus status) =>
        ChipLeading + StatusDot + StatusGap + status.WordWidth + (status.Closable ? 29 : ChipTrailing);

    /// <summary>The ×'s plate: inset from the chip's trailing edge, 18 across, centered on the chip's
    /// middle. Null when the status can't be closed.</summary>
    public static Rect? StatusCloseRect(BarStatus status, Point anchor)
    {
        if (!status.Closable)
        {
            return null;
        }

        // The × sits inside the status chip's own rect, so it moves with the chip whenever the
        // seat layout or chip width changes.
        var carrier = ButtonRect(ButtonId.Status, anchor, status);
        return new Rect(carrier.Right - CloseInset - CloseSize,
            carrier.Center.Y - CloseSize / 2, CloseSize, CloseSize);
    }

    /// <summary>Stage clock mapping — a cubic ease-in-out over a clamped t.</summary>
    public static double Ease(double t) { var x = Math.Clamp(t, 0, 1); return x < 0.5 ? 4 * x * x * x : 1 - Math.Pow(-2 * x + 2, 3) / 2; }

    /// <summary>Settle curve — cubic-bezier(0.45, 0, 0.25, 1), solved for x by up to eight Newton steps.</summary>
    public static double Glide(double t) => CubicBezier(0.45, 0, 0.25, 1, Math.Clamp(t, 0, 1));

    private static double CubicBezier(double x1, double y1, double x2, double y2, double x)
    {
        double Bx(double s) => 3 * x1 * s * (1 - s) * (1 - s) + 3 * x2 * s * s * (1 - s) + s * s * s;
        double By(double s) => 3 * y1 * s * (1 - s) * (1 - s) + 3 * y2 * s * s * (1 - s) + s * s * s;
        double Dx(double s) => 3 * x1 * (1 - s) * (1 - s) + 6 * (x2 - x1) * s * (1 - s) + 3 * (1 - x2) * s * s;
        // Newton's method starts with s = x, a good first guess because the curve's x runs from 0
        // to 1 as s does.
        var s = x;
        for (var i = 0; i < 8; i++)
        {
            var d = Dx(s);
            // A flat x-slope would make the Newton step divide by almost nothing, so the loop
            // stops and uses the current s.
            if (Math.Abs(d) < 1e-6)
            {
                break;
            }

            // Clamping keeps s inside the curve's parameter range when a step overshoots near the
            // ends.
            s = Math.Clamp(s - (Bx(s) - x) / d, 0, 1);
        }

        return By(s);
    }

    // --- Stage sizes ---

    /// <summary>The shape's size at a stage — rest, growing toward wake at stage 1, the full open width
    /// past that. A status shape grows from its own rest size until it opens.</summary>
    public static Size ShapeSize(BarStage stage, BarStatus? status = null)
    {
        // A status shape never passes through SurfaceMetrics' rest and wake sizes; it grows from
        // its own rest size by StatusWake.
        if (status is { } statused && !stage.IsOpen)
        {
            var restSize = StatusRestSize(statused);
            if (stage.Level != 1)
            {
                return restSize;
            }

            var e = Math.Clamp(stage.T, 0, 1);
            var w = SurfaceMetrics.StatusWake;
            return new Size(restSize.Width + w.Width * e, restSize.Height + w.Height * e);
        }

        var rest = SurfaceMetrics.RestSize;
        var wake = SurfaceMetrics.WakeSize;
        switch (stage.Level)
        {
            case 0: return rest;
            case 1:
                {
                    var eased = Math.Clamp(stage.T, 0, 1);
                    return new Size(rest.Width + (wake.Width - rest.Width) * eased,
                        rest.Height + (wake.Height - rest.Height) * eased);
                }
            // Any level above 1 is open, and the open shape is always 36 high at the full width
            // for this status.
            default: return new Size(OpenWidthFor(status), SurfaceMetrics.OpenHeight);
        }
    }

    /// <summary>The content's scale against its full designed size — the shape's width over the open width.</summary>
    public static double ContentScale(BarStage stage, BarStatus? status = null) =>
        ShapeSize(stage, status).Width / OpenWidthFor(status);

    /// <summary>The content's opacity at a stage — dim rest, brighter wake, full brightness once open.</summary>
    public static double ContentOpacity(BarStage stage) => stage.Level switch
    {
        0 => RestContentOpacity,
        1 => RestContentOpacity + 0.40 * Math.Clamp(stage.T, 0, 1),
        _ => 1.0,
    };

    /// <summary>The drawn shape's rectangle at a stage against an anchor.</summary>
    public static Rect DrawnRect(BarStage stage, Point anchor, BarStatus? status = null) =>
        SurfaceLayout.Frame(ShapeSize(stage, status), anchor);

    /// <summary>The open shape's rectangle against an anchor.</summary>
    public static Rect OpenRect(Point anchor, BarStatus? status = null) => DrawnRect(BarStage.Open, anchor, status);

    /// <summary>A seat button's rectangle against an anchor, leading to trailing; an empty rect for a seat that isn't in this shape.</summary>
    public static Rect ButtonRect(ButtonId id, Point anchor, BarStatus? status = null)
    {
        // Seats are laid out from the open shape's left padding even when the bar is drawn
        // smaller, so hit rects match the open layout.
        var origin = anchor.X - OpenWidthFor(status) / 2 + Padding;
        // 14 is half of ButtonHeight, so the 28-high button is centred on the row's middle line.
        var top = RowMidY(anchor) - 14;
        var leadSeat = status is null ? ButtonId.Mark : ButtonId.Status;
        if (id == ButtonId.Mark || id == ButtonId.Status)
        {
            // Asking for the mark while a status shows, or the reverse, gives an empty rect, which
            // contains no point.
            return id != leadSeat ? default : new Rect(origin, top, LeadWidth(status), ButtonHeight);
        }

        origin += LeadWidth(status);
        foreach (var slot in Slots)
        {
            origin += slot.Leading;
            if (slot.Id == id)
            {
                return new Rect(origin, top, slot.Width, ButtonHeight);
            }

            origin += slot.Width;
        }

        // An id that isn't a seat, such as one of neither slot nor leading cell, returns an empty
        // rect.
        return default;
    }

    /// <summary>A button's center point, against an anchor.</summary>
    public static Point ButtonCenter(ButtonId id, Point anchor, BarStatus? status = null) => ButtonRect(id, anchor, status).Center;

    /// <summary>The seat a point is over, against an anchor.</summary>
    public static ButtonId? ButtonAt(Point point, Point anchor, BarStatus? status = null)
    {
        foreach (var id in Seats(status))
        {
            if (Contains(ButtonRect(id, anchor, status), point))
            {
                return id;
            }
        }

        return null;
    }

    /// <summary>The floating label's center — half its height above its bottom line.</summary>
    public static Point LabelCenter(ButtonId id, Point anchor, BarStatus? status = null)
    {
        var bottom = LabelBottom(id, anchor, status);
        return new Point(bottom.X, bottom.Y - LabelHeight / 2);
    }

    /// <summary>The floating label's bottom line — over the button's center, LabelLift above the open shape's 36-point height.</summary>
    public static Point LabelBottom(ButtonId id, Point anchor, BarStatus? status = null) =>
        new(ButtonCenter(id, anchor, status).X, anchor.Y - SurfaceMetrics.OpenHeight - LabelLift);

    /// <summary>A quick-action sheet's bottom edge — SheetLift above the open shape's 36-point height.</summary>
    public static double SheetBottom(Point anchor) => anchor.Y - SurfaceMetrics.OpenHeight - SheetLift;

    /// <summary>Whether a rectangle contains a point — top/left edges inclusive, bottom/right exclusive.</summary>
    public static bool Contains(Rect rect, Point p) => p.X >= rect.X && p.X < rect.Right && p.Y >= rect.Y && p.Y < rect.Bottom;

    // --- Proximity / stage decision (pure core) ---

    /// <summary>The horizontally-squashed distance from a pointer to an anchor's target — x divided by 1.8.</summary>
    public static double Distance(Point pointer, Point anchor)
    {
        var target = Target(anchor);
        var dx = (pointer.X - target.X) / HorizontalSquash;
        var dy = pointer.Y - target.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>The visual stage a distance asks for against the open and wake enters.</summary>
    public static BarStage StageFor(double d, double wakeEnter = WakeEnter, double openEnter = OpenEnter)
    {
        if (d < openEnter)
        {
            return BarStage.Open;
        }

        if (d < wakeEnter)
        {
            // The wake fraction rises from 0 at WakeEnter to 1 at OpenEnter. With the defaults, d
            // = 19 gives (28 − 19) / 18 = 0.5.
            return BarStage.Wake((wakeEnter - d) / (wakeEnter - openEnter));
        }

        return BarStage.Rest;
    }

    /// <summary>The pointer's approach speed in px/s — weighted into the previous on every move, so one jittery frame can't spin the loop up; zero without a fresh previous sample.</summary>
    public static double ApproachSpeed(double previous, double? lastDistance, double? lastTick, double distance, double now)
    {
        if (lastDistance is not { } prior || lastTick is not { } at)
        {
            return 0;
        }

        var dt = now - at;
        // A repeated or backwards timestamp, or a gap longer than SpeedStale, gives zero instead
        // of a spike or a stale rate.
        if (dt <= 0 || dt > SpeedStale)
        {
            return 0;
        }

        // The speed is positive when the pointer is closing in and negative when it moves away; a
        // negative speed never gets a lead.
        var raw = (prior - distance) / dt;
        return previous + (raw - previous) * SpeedWeight;
    }

    /// <summary>The distance the stage math runs against — inside LeadReach and above LeadFloor speed, pulled closer by speed × lookahead (at most MaxLead), never below zero.</summary>
    public static double LeadDistance(double d, double speed)
    {
        if (speed <= LeadFloor || d >= LeadReach)
        {
            return d;
        }

        // The lead only pulls the bar toward opening sooner; it never pushes the distance below
        // zero.
        return Math.Max(0, d - Math.Min((speed - LeadFloor) * Lookahead, MaxLead));
    }

    /// <summary>The cadence for the next move — 60 Hz inside FastEnter, 20 Hz inside MediumEnter, 10 Hz farther away, with exit bands so a distance hovering near an enter value can't flap the cadence.</summary>
    public static double PollInterval(double d, double previous)
    {
        // The previous interval stands for the current cadence, so the exit band applies only to
        // the band the bar is already in.
        var onFast = previous <= FastPoll;
        var onMedium = previous <= MediumPoll;
        if (d < FastEnter || (onFast && d <= FastExit))
        {
            return FastPoll;
        }

        if (d < MediumEnter || (onMedium && d <= MediumExit))
        {
            return MediumPoll;
        }

        return SlowPoll;
    }

    // --- Opens and hit-testing ---

    /// <summary>The rects the hosting window takes clicks on — the surface's hit rects, plus, while open, the sheet when one stands or else the label, each only when it has a size.</summary>
    public static IReadOnlyList<Rect> HitRects(BarModel model, SurfaceSpec surface)
    {
        var rects = new List<Rect>(surface.HitRects);
        if (model.Stage.IsOpen)
        {
            // A sheet with a zero-size frame adds no rect. When a sheet stands, the label's rect
            // is left out even if it has a size.
            if (model.Sheet is not null && model.SheetFrame.Width > 0 && model.SheetFrame.Height > 0)
            {
                rects.Add(model.SheetFrame);
            }

            if (model.Sheet is null && model.LabelFrame.Width > 0 && model.LabelFrame.Height > 0)
            {
                rects.Add(model.LabelFrame);
            }
        }

        return rects;
    }

    // --- Recent transcriptions and pasting ---

    /// <summary>The not-hidden, non-empty entries newest-first, capped at the limit.</summary>
    public static IReadOnlyList<RecentItem> RecentItems(IEnumerable<(string Text, DateTimeOffset CreatedAt, string AppId, bool Hidden)> entries, int limit = RecentLimit) =>
        entries.Where(e => !e.Hidden && !string.IsNullOrWhiteSpace(e.Text)).OrderByDescending(e => e.CreatedAt).Take(limit)
            .Select(e => new RecentItem(e.Text, e.CreatedAt, e.AppId)).ToArray();

    /// <summary>The six seats after the leading cell, each with its leading gap and its width.</summary>
    public static readonly (ButtonId Id, double Leading, double Width)[] Slots =
    {
        (ButtonId.Dictate, 2, 30),
        (ButtonId.Translate, 2, 30),
        (ButtonId.Paste, 2, 30),
        (ButtonId.Transforms, 2, 30),
        (ButtonId.Settings, 2, 30),
        (ButtonId.Hide, 2, 30),
    };

    /// <summary>Every button, the mark first.</summary>
    public static readonly ButtonId[] AllButtons = { ButtonId.Mark, ButtonId.Dictate, ButtonId.Translate, ButtonId.Paste, ButtonId.Transforms, ButtonId.Settings, ButtonId.Hide };

    /// <summary>The pastable text for n rows from an offset — oldest-first joined with single newlines, null out of range.</summary>
    public static string? PasteText(IReadOnlyList<RecentItem> newestFirst, int count, int offset = 0)
    {
        // A window running past the list returns null instead of a shorter paste.
        if (count <= 0 || offset < 0 || offset + count > newestFirst.Count)
        {
            return null;
        }

        // The list is kept newest-first, so it is reversed here to paste in the order the items
        // were spoken.
        return string.Join("\n", newestFirst.Skip(offset).Take(count).Reverse().Select(i => i.Text));
    }
}
