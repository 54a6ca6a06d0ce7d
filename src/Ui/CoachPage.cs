/*
 * Builds the coach page along with the drawing and layout pieces its tabs use. CoachPage stacks a
 * header showing the past week's dates, underline tabs, and the content of the selected tab. It
 * rebuilds when the shared window model switches tabs, or when the coach data, history or session
 * stores report a change. InsightCopy turns an insight id into localized title text,
 * BarsAndLineChart draws a day series as bars with an overlaid smoothed line, and SquareGrid lays
 * its children out in equal square cells.
 */
namespace NorneVik.Ui;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

/// <summary>insight.* copy, keyed by the insight's id.</summary>
public sealed record InsightCopy(string Title, string? Subtitle = null)
{
    /// <summary>
    /// Unknown ids give null; the first four ids carry only a title, and the rest also carry a
    /// subtitle.
    /// </summary>
    public static InsightCopy? Of(string id) => id switch
    {
        "words-this-week" => new(L.T("insight.wordsThisWeek")),
        "slips-per-100" => new(L.T("insight.slipsPer100")),
        "words-owned" => new(L.T("insight.wordsOwned")),
        "streak" => new(L.T("insight.streak")),
        "how-much-how-well" => new(L.T("insight.howMuch"), L.T("insight.howMuch.detail")),
        "best-hour" => new(L.T("insight.bestHour"), L.T("insight.bestHour.detail")),
        "by-app" => new(L.T("insight.byApp"), L.T("insight.byApp.detail")),
        "changing-mistakes" => new(L.T("insight.changing"), L.T("insight.changing.detail")),
        "streak-calendar" => new(L.T("insight.calendar"), L.T("insight.calendar.detail")),
        "speed-and-slips" => new(L.T("insight.speed"), L.T("insight.speed.detail")),
        _ => null,
    };
}

/// <summary>Bars for a series' first key and a smoothed line for its second,
/// over three ruled axis values.</summary>
public sealed class BarsAndLineChart : Control
{
    private readonly InsightSeries _series;
    public BarsAndLineChart(InsightSeries series) { _series = series; }

    private static readonly Typeface Face = new(Style.Sans);

    private static FormattedText Label(string text, double size, Avalonia.Media.IBrush brush,
        FontWeight weight = FontWeight.Normal)
        => new(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(Style.Sans, weight: weight), size, brush);

    public override void Render(DrawingContext context)
    {
        // The series' first key is the bar, the second the line.
        var points = _series.Points;
        if (points.Count == 0) return;
        var barKey = _series.Keys.FirstOrDefault() ?? "";
        var lineKey = _series.Keys.Skip(1).FirstOrDefault() ?? "";

        // A missing or null bar value draws as a zero-height bar, while a missing line value stays
        // null so that day is skipped and the line joins its neighbours.
        var bars = points.Select(p => p.Values.TryGetValue(barKey, out var v) && v is { } x ? x : 0.0).ToArray();
        var line = points.Select(p => p.Values.TryGetValue(lineKey, out var v) ? v : null).ToArray();

        // Bars are scaled against at least 2, so an all-zero week still gives a positive top, Nice
        // never takes the log of zero, and the midline reads a whole 1.
        var max = Math.Max(bars.Max(), 2);
        var lineValues = line.OfType<double>().ToArray();
        var lineMax = Math.Max(lineValues.Length != 0 ? lineValues.Max() : 1, 0.1);
        // With a bar maximum of 37, Nice returns 50, so the rules read 0, 25 and 50.
        var top = Nice(max);
        // The line is rescaled so its own maximum plots at 90% of the tallest bar; for example,
        // bars peaking at 37 and a line peaking at 4 give a scale of 8.325, so 4 plots at 33.3.
        var scale = max / lineMax * 0.9; // keep the line off the top rule

        var width = Bounds.Width - 38 - 4;           // 38 left axis, 4 right
        var h = Bounds.Height - 18 - 16;             // 18 labels, 16 breathing room
        if (width <= 0 || h <= 0) return;

        // Maps a value to a y coordinate with 0 on the baseline and top at the upper rule; values
        // above top are clamped onto that rule.
        double Y(double v) => 16 + h - h * Math.Min(v, top) / top;

        // Three ruled axis values.
        var rule = new Pen(Frame.Line);
        for (var i = 0; i <= 2; i++)
        {
            var v = top * i / 2;
            var y = Y(v);
            context.DrawLine(rule, new Point(38, y), new Point(38 + width, y));
            var t = Label(v.ToString("N0", L.Culture), 10, Frame.Faint);
            context.DrawText(t, new Point(32 - t.Width, y - t.Height / 2));
        }

        var slot = width / points.Count;
        // Each bar takes 62% of its slot but never exceeds 34 units, and is centred in the slot.
        var barWidth = Math.Min(slot * 0.62, 34);
        // Day labels need about 44 units each, so with 20-unit slots only every third label is
        // drawn; the last day is always labelled, and a label closer to it than that is not.
        var every = Math.Max(1, (int)Math.Ceiling(44 / slot));
        for (var i = 0; i < points.Count; i++)
        {
            var x = 38 + slot * i + (slot - barWidth) / 2;
            var y = Y(bars[i]);
            var isLast = i == points.Count - 1;
            // The most recent day's bar uses a separate tint from the rest.
            var brush = isLast ? PageKit.Alpha(0x2F7042, 0.55) : PageKit.ChartFill;
            context.DrawRectangle(brush, null,
                new RoundedRect(new Rect(x, y, barWidth, 16 + h - y), 2, 2, 0, 0));
            // With 7 days and every equal to 3, this labels days 0, 3 and 6; with 8 days it labels
            // 0, 3 and 7, dropping 6 because 6 + 3 is not below 8.
            if (i % every == 0 && i + every < points.Count || isLast)
            {
                var t = Label(CoachDays.ShortDay(points[i].X), 10, Frame.Faint);
                var cx = 38 + slot * i + slot / 2;
                // The label is centred under its slot but pulled left so it never runs past the
                // right edge of the plot.
                context.DrawText(t, new Point(Math.Min(cx - t.Width / 2, 38 + width - t.Width), 16 + h + 4));
            }
        }

        // Each non-null line value is paired with its index so the end marker can later read its
        // unscaled value.
        var drawn = Enumerable.Range(0, points.Count)
            .Where(i => line[i] is not null)
            .Select(i => (i, new Point(38 + slot * i + slot / 2, Y(line[i]!.Value * scale))))
            .ToArray();
        if (drawn.Length == 0) return;

        var strokePen = new Pen(PageKit.SlipLine, 2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(drawn[0].Item2, false);
            for (var i = 1; i < drawn.Length; i++)
            {
                var a = drawn[i - 1].Item2;
                var b = drawn[i].Item2;
                var mid = (a.X + b.X) / 2;
                // Both control points sit at the horizontal midpoint, one at each end's height, so
                // the curve stays between the two y values without overshooting and meets each
                // point with a flat tangent.
                ctx.CubicBezierTo(new Point(mid, a.Y), new Point(mid, b.Y), b);
            }
            ctx.EndFigure(false);
        }
        context.DrawGeometry(null, strokePen, geometry);

        // The last drawn point gets a dot and a value chip showing the raw, unscaled value with at
        // most one decimal.
        var last = drawn[^1];
        context.DrawEllipse(PageKit.SlipLine, null, last.Item2, 3.5, 3.5);
        var value = Label(line[last.Item1]!.Value.ToString("#,0.#", L.Culture), 10.5, PageKit.SlipLine,
            FontWeight.SemiBold);
        var chip = new Rect(last.Item2.X - value.Width - 4, last.Item2.Y - value.Height - 7,
            value.Width + 8, value.Height + 2);
        // The chip sits above and to the left of the dot, is kept inside the plot horizontally,
        // and never goes above the control's top.
        chip = chip.WithX(Math.Clamp(chip.X, 38, 38 + width - chip.Width))
                   .WithY(Math.Max(chip.Y, 0));
        context.DrawRectangle(Avalonia.Media.Brushes.White, new Pen(PageKit.Alpha(0xB45309, 0.35)),
            new RoundedRect(chip, 4));
        context.DrawText(value, new Point(chip.X + 4, chip.Y + 1));
    }

    /// <summary>
    /// Rounds max up to the nearest 1, 2, 2.5, 5 or 10 times its power of ten; for example, 37 has
    /// magnitude 10 and first reaches 50, while 2 stays 2.
    /// </summary>
    private static double Nice(double max)
    {
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(max)));
        foreach (var f in new[] { 1d, 2, 2.5, 5, 10 })
            if (f * magnitude >= max) return f * magnitude;
        return 10 * magnitude;
    }
}

/// <summary>Square cells, a fixed number of columns per row, in child order.</summary>
public sealed class SquareGrid : Panel
{
    private readonly int _columns;
    public SquareGrid(int columns) { _columns = columns; }

    /// <summary>
    /// When the available width is unconstrained, each cell falls back to 24 units.
    /// </summary>
    private double Cell(double width) =>
        double.IsInfinity(width) ? 24 : width / _columns;

    protected override Size MeasureOverride(Size available)
    {
        var cell = Cell(available.Width);
        foreach (Control child in Children) child.Measure(new Size(cell, cell));
        // Ceiling division: 30 children in 7 columns need (30 + 6) / 7 = 5 rows.
        var rows = (Children.Count + _columns - 1) / _columns;
        return new Size(cell * _columns, cell * rows);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var cell = Cell(final.Width);
        for (var i = 0; i < Children.Count; i++)
            Children[i].Arrange(new Rect(i % _columns * cell, i / _columns * cell, cell, cell));
        return final;
    }
}

/// <summary>The coach page: the past week's header, tabs and the selected tab,
/// refreshing stale data when shown.</summary>
public sealed class CoachPage : UserControl
{
    /// <summary>
    /// Remembers which tab the current content was built for, so model changes that leave the tab
    /// unchanged skip the rebuild.
    /// </summary>
    private CoachTab? _builtTab;

    public CoachPage()
    {
        Build();
        FrameKit.RebuildOn(this, () =>
        {
            var tab = MainWindowModel.Shared.CoachTab;
            if (_builtTab != tab) Build();
        }, new Observable[] { MainWindowModel.Shared });
        // Any change in coach data, history or sessions rebuilds the page unconditionally.
        FrameKit.RebuildOn(this, Build,
            new Observable[] { CoachData.Shared, HistoryStore.Shared, SessionStore.Shared });
        // Each time the page is attached to the visual tree, a stale-data refresh is started and
        // its task is discarded rather than awaited.
        AttachedToVisualTree += delegate { _ = CoachData.Shared.RefreshIfStaleAsync(); };
    }

    private void Build()
    {
        var model = MainWindowModel.Shared;

        var stack = new StackPanel();
        stack.Children.Add(PageKit.PageHeader(MainTabInfo.Title(MainTab.Coach), WeekLine()));
        // Choosing a tab only writes the model's CoachTab; the page content changes when the model
        // subscription in the constructor sees a tab different from the one last built.
        stack.Children.Add(PageKit.UnderlineTabs(CoachTabInfo.All, model.CoachTab,
            t => CoachTabInfo.Title(t), t => model.CoachTab = t));
        // Any tab value other than the four listed shows the tips tab.
        stack.Children.Add(model.CoachTab switch
        {
            CoachTab.Overview => CoachOverview.Build(),
            CoachTab.Levels => CoachLevels.Build(),
            CoachTab.Habits => CoachHabits.Build(),
            CoachTab.Words => CoachWords.Build(),
            _ => CoachTips.Build(),
        });

        Content = PageKit.Page(stack);
        // This is recorded after the content is built, so it names the tab whose content is now on
        // screen.
        _builtTab = model.CoachTab;
    }

    /// <summary>The past seven days as two short month-day dates, shaped by the active locale.</summary>
    public static string WeekLine(DateTime? today = null)
    {
        // Going six days back from the end date makes a seven-day inclusive range, and passing
        // today lets a caller fix that range.
        var end = (today ?? DateTime.Today).Date;
        return L.T("coach.header.week %@ %@", MonthDay(end.AddDays(-6)), MonthDay(end));
    }

    /// <summary>
    /// Shortens full month names in the culture's month-day pattern to abbreviations, so a pattern
    /// of "MMMM d" becomes "MMM d"; a pattern without "MMMM" is used as is.
    /// </summary>
    internal static string MonthDay(DateTime d) =>
        d.ToString(L.Culture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM"), L.Culture);
}
