/*
 * Builds the coach overview page from the shared learning overview, a set of insights looked up by
 * string id. Build is the only entry point: it stacks a weekly banner, a row of stat tiles,
 * insight cards, a focus row and a best-sentence row. A section is added only when the insight it
 * needs exists. The helpers share no state beyond the shared singletons they read. The public
 * formatters (Format, Delta, InsightBody, Month, SeriesName) are pure functions of their arguments
 * and the current culture.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorneVik.Ui;

/// <summary>The agent's brief, rendered. A <c>null</c> control renders nothing, and every panel
/// probes for the insight it needs and omits itself without one.</summary>
public static class CoachOverview
{
  /// <summary>
  /// Reads the shared overview once and builds a new control tree on every call. Sections appear in
  /// a fixed order, and any helper that returns null leaves no gap.
  /// </summary>
  public static Control Build()
  {
    var overview = CoachData.Shared.Overview;
    // With no overview yet, the page is a single placeholder instead of the sections.
    if (overview is null)
      return PageKit.Empty(PageKit.LoadingOrSignedOut);

    var page = new StackPanel { Spacing = 14 };
    var line = ThisWeek(overview);
    if (line is not null) page.Children.Add(PageKit.Spaced(line, bottom: 8));
    if (overview.BelowThreshold)
      page.Children.Add(PageKit.Text(L.T("coach.overview.belowThreshold"), 13, Frame.Muted, null, true));

    // Each id is looked up on the overview, and missing insights come back null and are dropped by
    // OfType. StatTile also returns null without a stat or title copy, so the tile row can hold
    // anywhere from zero to four tiles.
    var tiles = new[] { "words-this-week", "slips-per-100", "words-owned", "streak" }
      .Select(overview.Insight).OfType<Insight>()
      .Select(StatTile).OfType<Control>().ToArray();
    if (tiles.Length > 0) page.Children.Add(PageKit.Spaced(PageKit.Columns(12, tiles), bottom: 4));

    Add(page, Card(overview, "how-much-how-well"));
    Add(page, Pair(overview, "best-hour", "by-app"));
    Add(page, Card(overview, "changing-mistakes"));
    Add(page, Pair(overview, "streak-calendar", "speed-and-slips"));
    Add(page, FocusRow(overview));
    Add(page, BestRow(overview));

    page.Children.Add(PageKit.Spaced(PageKit.EnglishOnlyNote(), top: 4));
    return page;
  }

  static void Add(Panel panel, Control? control)
  { if (control is not null) panel.Children.Add(control); }

  /// <summary>The week's sentence in a banner, with its chips underneath.</summary>
  static Control? ThisWeek(LearningOverview o)
  {
    // The banner depends only on the "this-week" sentence. Chips are optional, and an empty chip
    // list still yields a banner.
    var sentence = o.Insight("this-week")?.Sentence;
    if (sentence is null) return null;
    var chips = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
    foreach (var (text, warm) in Chips(o))
      chips.Children.Add(PageKit.Capsule(PageKit.Text(text, 12.5, warm ? Frame.Bark : Frame.Ink, null, false), warm));
    var label = FrameKit.CapsLabel(L.T("coach.overview.thisWeek"));
    label.Margin = new Thickness(0, 0, 0, 8);
    return PageKit.Banner(PageKit.Wash.Coast, null, label, PageKit.Spaced(PageKit.Serif(sentence.Text, 26), bottom: 12), chips);
  }

  /// <summary>The week's vitals in a fixed order: band, speed, top slip, wins.
  /// An absent sample is no chip.</summary>
  static IEnumerable<(string Text, bool Warm)> Chips(LearningOverview o)
  {
    // Each chip is checked on its own, so any subset of the four can appear. The level chip needs
    // the "overall" row to carry a text "band" detail.
    var overall = o.Insight("levels")?.Rows?.FirstOrDefault(r => r.Id == "overall");
    if (overall is not null && overall.Detail.TryGetValue("band", out var part) && part.Text is { } band)
      yield return (L.T("coach.overview.chip.level %@", band), false);
    // Speed comes from the last point of the speed series, rounded to a whole number, so 41.6 wpm
    // reads as 42.
    var last = o.Insight("speed-and-slips")?.Series?.Points.LastOrDefault();
    if (last is not null && last.Values.TryGetValue("wpm", out var wpm) && wpm is { } speed)
      yield return (L.T("coach.overview.chip.wpm %lld", (long)Math.Round(speed)), false);
    if (o.Insight("one-thing")?.Rows?.FirstOrDefault() is { } top)
      yield return (L.T("coach.overview.chip.topSlip %@", top.Label), true);
    // Wins are summed over at most the last seven calendar points. A missing or null value counts
    // as 0, and each value is truncated to a whole number before summing. A total of 0 shows no
    // chip.
    var points = o.Insight("streak-calendar")?.Series?.Points;
    if (points is not null)
    {
      var wins = points.TakeLast(7).Sum(d => d.Values.TryGetValue("wins", out var w) && w is { } n ? (long)n : 0L);
      if (wins > 0) yield return (L.T("coach.overview.chip.wins %lld", wins), false);
    }
  }

  static Control? Card(LearningOverview o, string id)
  {
    // A card needs both the insight and its title/subtitle copy. If either is missing, the card is
    // omitted.
    if (o.Insight(id) is not { } insight || InsightCopy.Of(id) is not { } copy) return null;
    return PageKit.InsightCard(copy.Title, copy.Subtitle, InsightBody(insight));
  }

  /// <summary>Two cards sharing a row, each stretched to the row's height.</summary>
  static Control? Pair(LearningOverview o, string a, string b)
  {
    // Either or both cards may be missing. One surviving card still goes through Columns, and none
    // at all returns null.
    var cards = new[] { a, b }.Select(id => Card(o, id)).OfType<Control>().ToArray();
    if (cards.Length == 0) return null;
    foreach (var card in cards) card.VerticalAlignment = VerticalAlignment.Stretch;
    return PageKit.Columns(14, cards);
  }

  static PressableBorder FocusCard(IBrush? fill, params Control[] content)
  {
    var column = new StackPanel();
    foreach (var item in content) column.Children.Add(item);
    return PageKit.Card(column, fill, new Thickness(18, 16));
  }

  /// <summary>What to work on and what has held, as two cards; each opens its habit.</summary>
  static Control? FocusRow(LearningOverview o)
  {
    // Only the first row of each insight is used. The row is left out when either insight is
    // missing or has no rows.
    var top = o.Insight("one-thing")?.Rows?.FirstOrDefault();
    var fixedRow = o.Insight("you-fixed-it")?.Rows?.FirstOrDefault();
    if (top is null && fixedRow is null) return null;
    var cards = new List<Control>();
    if (top is not null)
    {
      var heading = FrameKit.CapsLabel(L.T("coach.overview.oneThing"));
      heading.Foreground = Frame.Accent;
      // The row id is held in a local so that the click handler opens that habit.
      var id = top.Id;
      cards.Add(FrameKit.Pressable(FocusCard(null,
        heading,
        PageKit.Spaced(PageKit.Text(top.Label, 16, Frame.Ink, FontWeight.SemiBold, true), top: 6),
        PageKit.Spaced(PageKit.Text(OneThingLine(top), 12.5, Frame.Muted, null, true), top: 8)),
        () => MainWindowModel.Shared.ShowHabit(id), tooltip: top.Label));
    }
    if (fixedRow is not null)
    {
      var id = fixedRow.Id;
      cards.Add(FrameKit.Pressable(FocusCard(PageKit.StatFill,
        FrameKit.CapsLabel(L.T("coach.overview.youFixedIt")),
        PageKit.Spaced(PageKit.Text(fixedRow.Label, 14, Frame.Ink, FontWeight.SemiBold, true), top: 8),
        PageKit.Spaced(PageKit.Text(L.T("coach.overview.weeksClean %lld", (long)fixedRow.Value), 12.5, Frame.Muted, null, true), top: 6)),
        () => MainWindowModel.Shared.ShowHabit(id), tooltip: fixedRow.Label));
    }
    return Wide(cards);
  }

  /// <summary>One slip's week: the count against last week's when that differs, otherwise
  /// only the count.</summary>
  static string OneThingLine(InsightRow row)
  {
    var count = (long)row.Value;
    // Last week's figure counts only when it is present and above zero. Otherwise previous falls
    // back to count, which forces the plain line. For example, a Value of 7 with lastWeek 4 gives
    // the trend text with 7 and 4, while lastWeek 0 or missing gives the count alone.
    var previous = row.Detail.TryGetValue("lastWeek", out var p) && p.Number is > 0 and var last ? (long)last : count;
    return previous != count
      ? L.T("coach.overview.oneThing.trend %lld %lld", count, previous)
      : L.T("coach.overview.oneThing.count %lld", count);
  }

  /// <summary>The strongest sentence with its band and weekday, marked private, beside the
  /// step up to the next band.</summary>
  static Control? BestRow(LearningOverview o)
  {
    var stat = o.Insight("best-sentence")?.Stat;
    // The best sentence card needs the stat's Ref to resolve to a history entry. If the lookup
    // fails, the card is dropped even though the insight exists.
    var entry = stat?.Ref is { } id ? HistoryStore.Shared.EntryForScore(id) : null;
    var step = o.Insight("one-step-up")?.Sentence;
    if (entry is null && step is null) return null;
    var cards = new List<Control>();
    if (entry is not null && stat is not null)
    {
      var privateGlyph = Icons.Glyph("\uE72E", 9, Frame.Muted, 12);
      ToolTip.SetTip(privateGlyph, L.T("win.coach.overview.bestSentence.private"));
      var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
      stack.Children.Add(FrameKit.CapsLabel(L.T("coach.overview.bestSentence")));
      stack.Children.Add(privateGlyph);
      // The raw text is preferred over the stored text. Long quotes are cut at five lines with an
      // ellipsis.
      var quote = PageKit.Serif("“" + (entry.RawText ?? entry.Text) + "”", 19, italic: true);
      quote.MaxLines = 5;
      quote.TextTrimming = TextTrimming.CharacterEllipsis;
      cards.Add(FocusCard(null,
        stack,
        PageKit.Spaced(quote, top: 8),
        PageKit.Spaced(PageKit.Text(L.T("coach.overview.bestSentence.when %@ %@",
          ScoreBands.Label((int)stat.Value), entry.CreatedAt.LocalDateTime.ToString("dddd", L.Culture)), 12.5, Frame.Muted, null, true), top: 8)));
    }
    if (step is not null)
    {
      // A missing or null "nextBand" part leaves an empty string in the step-up heading instead of
      // failing.
      var next = step.Parts.TryGetValue("nextBand", out var part) ? part.Text ?? "" : "";
      cards.Add(FocusCard(null,
        FrameKit.CapsLabel(L.T("coach.overview.stepUp %@", next)),
        PageKit.Spaced(PageKit.Serif(step.Text, 16, italic: true), top: 8)));
    }
    return Wide(cards);
  }

  /// <summary>One card alone; two side by side, the second in a fixed-width column.</summary>
  static Control Wide(IReadOnlyList<Control> cards)
  {
    // Callers pass one or two cards, since both row builders return null before calling when they
    // have nothing. Any cards after the second are ignored.
    if (cards.Count == 1) return cards[0];
    cards[0].VerticalAlignment = VerticalAlignment.Stretch;
    cards[1].VerticalAlignment = VerticalAlignment.Stretch;
    cards[0].HorizontalAlignment = HorizontalAlignment.Stretch;
    cards[1].HorizontalAlignment = HorizontalAlignment.Stretch;
    // The first card takes the remaining width, a 14-wide gap follows, and the second card sits in
    // the fixed 260 column at index 2.
    var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,14,260") };
    grid.Children.Add(cards[0]);
    grid.Children.Add(PageKit.Column(cards[1], 2));
    return grid;
  }

  /// <summary>A number under its title, with the change against last week when there is one.</summary>
  static Control? StatTile(Insight insight)
  {
    if (insight.Stat is not { } stat || InsightCopy.Of(insight.Id) is not { } copy) return null;
    var delta = Delta(stat);
    // The delta is coloured with the bark brush only when it reads as worse. A better delta or no
    // delta at all uses the accent brush.
    var tile = PageKit.StatTile(Format(stat.Value, stat.Unit), copy.Title, delta?.Delta, delta is { Better: false } ? Frame.Bark : Frame.Accent, true);
    tile.VerticalAlignment = VerticalAlignment.Stretch;
    return tile;
  }

  /// <summary>A rate per 100 words keeps one decimal place; every other unit reads whole.</summary>
  public static string Format(double value, string unit) =>
    unit == "per100" ? value.ToString("#,0.#", L.Culture) : Math.Round(value).ToString("N0", L.Culture);

  /// <summary>Phrased from the previous and best fields; a streak below its best names the best.</summary>
  public static (string Delta, bool Better)? Delta(InsightStat stat)
  {
    // A day streak under its record shows the record and counts as better, whatever the previous
    // value.
    if (stat.Unit == "days" && stat.Best is { } best && best > stat.Value)
      return (L.T("insight.delta.best %lld", (long)best), true);
    if (stat.Previous is not { } previous) return null;
    if (stat.Unit == "per100")
    {
      // An unchanged rate reads as no movement.
      if (previous == stat.Value) return null;
      // For slip rates, lower is better. The text quotes last week's rate rather than the size of
      // the change.
      var better = stat.Value < previous;
      var amount = previous.ToString("#,0.#", L.Culture);
      return (better ? L.T("insight.delta.slipsDown %@", amount) : L.T("insight.delta.slipsUp %@", amount), better);
    }
    // Other units compare as a rounded percentage of the previous value, which must be positive.
    // For example, 1200 against 1000 gives "up 20" and better. 1004 against 1000 rounds to 0 and
    // shows nothing.
    if (previous <= 0) return null;
    var percent = (long)Math.Round((stat.Value - previous) / previous * 100);
    return percent == 0 ? null : (percent > 0 ? L.T("insight.delta.up %lld", percent) : L.T("insight.delta.down %lld", -percent), percent > 0);
  }

  /// <summary>
  /// The shape chooses the renderer, and the streak calendar is the one series with its own
  /// drawing. Every shape not matched above falls to the row list, where null rows render as an
  /// empty list.
  /// </summary>
  public static Control InsightBody(Insight insight) => insight.Shape switch
  {
    InsightShape.Stat => PageKit.Serif(Format(insight.Stat.Value, insight.Stat.Unit), 30),
    InsightShape.Sentence => PageKit.Serif(insight.Sentence.Text, 17, italic: true),
    InsightShape.Series when insight.Id == "streak-calendar" => Calendar(insight.Series),
    InsightShape.Series => BarsAndLineLegend(insight.Series),
    _ => InsightRows(insight.Id, insight.Rows ?? Array.Empty<InsightRow>()),
  };

  /// <summary>Bars for the first series key, a line for the second, with a legend below.</summary>
  static Control BarsAndLineLegend(InsightSeries series)
  {
    var keys = series.Keys;
    // A series with fewer than two keys gets empty names, which SeriesName passes through
    // unchanged, so the legend still shows both swatches.
    var first = keys.FirstOrDefault() ?? "";
    var second = keys.Skip(1).FirstOrDefault() ?? "";
    var legend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
    legend.Children.Add(LegendItem(PageKit.ChartFill, SeriesName(first), bar: true));
    legend.Children.Add(LegendItem(PageKit.SlipLine, SeriesName(second), bar: false));
    var layout = new StackPanel { Spacing = 8 };
    layout.Children.Add(new BarsAndLineChart(series) { Height = 170 });
    layout.Children.Add(legend);
    return layout;
  }

  /// <summary>A swatch and a label - the same reading the bars and the line share.</summary>
  static Control LegendItem(IBrush colour, string text, bool bar)
  {
    var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
    // A square swatch stands for the bars and a thin strip for the line, matching the two marks in
    // the chart.
    item.Children.Add(new Border
    {
      Width = bar ? 10 : 14,
      Height = bar ? 10 : 3,
      CornerRadius = new CornerRadius(1),
      Background = colour,
      VerticalAlignment = VerticalAlignment.Center,
    });
    item.Children.Add(PageKit.Text(text, 12, Frame.Text3, null, false));
    return item;
  }

  /// <summary>The last 56 days, one square a day, oldest first and wrapped at 14 by SquareGrid.
  /// An active day is tinted, a day with wins carries a dot, and each square's tooltip is its day.</summary>
  static Control Calendar(InsightSeries series)
  {
    var grid = new SquareGrid(14);
    // If fewer than 56 points exist, all of them are drawn.
    foreach (var day in series.Points.TakeLast(56))
    {
      // A missing or null value compares false with 0, so that day is drawn untinted or without a
      // dot.
      var active = day.Values.TryGetValue("active", out var a) && a > 0;
      var wins = day.Values.TryGetValue("wins", out var w) && w > 0;
      var cell = new Border
      {
        Margin = new Thickness(2),
        CornerRadius = new CornerRadius(3),
        Background = active ? PageKit.Alpha(0x2F7042u, 0.55) : Frame.Soft,
        Child = wins ? new Border
        {
          Width = 6,
          Height = 6,
          CornerRadius = new CornerRadius(3),
          Background = PageKit.Gold,
          HorizontalAlignment = HorizontalAlignment.Center,
          VerticalAlignment = VerticalAlignment.Center,
        } : null,
      };
      ToolTip.SetTip(cell, CoachDays.ShortDay(day.X));
      grid.Children.Add(cell);
    }
    return grid;
  }

  /// <summary>Rows grouped by month, at most six per group, separated by hairlines.</summary>
  static Control InsightRows(string id, IReadOnlyList<InsightRow> rows)
  {
    // Groups keep the order in which they first appear in the rows. A null group is treated as "",
    // which gets no month heading.
    var groups = rows.Select(r => r.Group ?? "").Distinct().ToList();
    var stack = new StackPanel { Spacing = 10 };
    foreach (var group in groups)
    {
      var rowsInGroup = new StackPanel();
      if (group.Length > 0)
        rowsInGroup.Children.Add(PageKit.Spaced(PageKit.Text(Month(group), 11.5, Frame.Muted, FontWeight.SemiBold, true), bottom: 4));
      var shown = 0;
      foreach (var row in rows.Where(r => (r.Group ?? "") == group).Take(6))
      {
        // The counter puts a hairline before every row except the first in each group.
        if (shown++ > 0)
          rowsInGroup.Children.Add(new Border { Height = 1, Background = Frame.Soft });
        rowsInGroup.Children.Add(InsightLine(id, row));
      }
      stack.Children.Add(rowsInGroup);
    }
    return stack;
  }

  static Control InsightLine(string id, InsightRow row)
  {
    // The transparent background makes the whole line, gaps included, take pointer input when it
    // is wrapped as pressable.
    var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 6), Background = Brushes.Transparent };
    line.Children.Add(PageKit.Text(Label(id, row), 13, Frame.Ink, FontWeight.Medium, false));
    line.Children.Add(PageKit.Spaced(PageKit.Column(new TextBlock { Text = Value(id, row), FontSize = 13, Foreground = Frame.Text3 }, 1), left: 8));
    var content = line;
    // Only rows whose details carry a "habitId" text open a habit. Any other row is returned as a
    // plain line.
    var habitId = row.Detail.TryGetValue("habitId", out var h) ? h.Text : null;
    if (habitId is null) return content;
    return FrameKit.Pressable(new PressableBorder { Child = content }, () => MainWindowModel.Shared.ShowHabit(habitId), tooltip: row.Label);
  }

  static string Label(string id, InsightRow row)
  {
    switch (id)
    {
      case "by-app": return AppIds.DisplayName(row.Label);
      case "best-hour":
        // A label outside "0"-"23" passes through as the agent gave it.
        if (!int.TryParse(row.Label, out var hour) || hour is < 0 or > 23) return row.Label;
        // The hour is formatted with a language-specific pattern. For example, hour 15 reads "3
        // PM" under the default pattern in an English culture and "15時" for Japanese. The fixed
        // date only carries the hour.
        var pattern = L.Language switch
        {
          "ja" or "zh-Hant" => "H'時'",
          "zh-Hans" => "H'时'",
          "ko" => "H'시'",
          "es" => "H' h'",
          _ => "h tt",
        };
        return new DateTime(2000, 1, 1, hour, 0, 0).ToString(pattern, L.Culture);
      default: return row.Label;
    }
  }

  /// <summary>
  /// Per-hour and per-app rows show a rate with one decimal inside a localized template. Other rows
  /// show whole numbers, truncated, not rounded.
  /// </summary>
  static string Value(string id, InsightRow row) => id switch
  {
    "best-hour" or "by-app" => L.T("insight.value.per100 %@", row.Value.ToString("#,0.#", L.Culture)),
    "changing-mistakes" => L.T("insight.value.slips %lld", (long)row.Value),
    _ => ((long)row.Value).ToString("N0", L.Culture),
  };

  /// <summary>
  /// A year-month group gets a first day appended and shows as the month name. A group that does
  /// not parse as a date is shown as given.
  /// </summary>
  public static string Month(string group) => CoachDays.DayDate(group + "-01") is { } first ? first.ToString("MMMM", L.Culture) : group;

  /// <summary>
  /// Unknown keys fall back to the raw key.
  /// </summary>
  public static string SeriesName(string key) => key switch
  {
    "words" => L.T("insight.key.words"),
    "slipsPer100" => L.T("insight.key.slipsPer100"),
    "wpm" => L.T("insight.key.wpm"),
    _ => key,
  };
}
