/*
 * Renders the coach words page and rates habit trends. CoachWords splits the shared skill data's
 * words into those hit at least once, ordered newest LastEncounterAt first, and those never hit.
 * It shows a banner, three stat tiles, a then-and-now list of the hit words, and a try-next list
 * only when unseen words exist. HabitTrendInfo compares recent miss totals with the ones just
 * before them to pick a trend, and maps each trend to its display text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

public static class HabitTrendInfo
{
    /// <summary>
    /// Compares the misses of the last two points with the two points before them. For misses
    /// 3,2,1,0, recent is 1 and before is 5, so the trend is Falling. With exactly two points,
    /// before sums nothing and is 0, so the trend is New; a zero before total always gives New.
    /// </summary>
    public static HabitTrend Of(SkillSummary skill)
    {
        var misses = skill.Points.Select(p => p.Misses).ToList();
        if (misses.Count < 2) return HabitTrend.New;
        var recent = misses.TakeLast(2).Sum();
        var before = misses.SkipLast(2).TakeLast(2).Sum();
        if (before == 0) return HabitTrend.New;
        if (recent < before) return HabitTrend.Falling;
        if (recent > before) return HabitTrend.Rising;
        return HabitTrend.Steady;
    }

    /// <summary>
    /// The default arm covers Rising and any other value.
    /// </summary>
    public static string Word(this HabitTrend trend) => trend switch
    {
        HabitTrend.New => L.T("coach.trend.new"),
        HabitTrend.Falling => L.T("coach.trend.falling"),
        HabitTrend.Steady => L.T("coach.trend.steady"),
        _ => L.T("coach.trend.rising"),
    };
}

public static class CoachWords
{
    public static Control Build()
    {
        var data = CoachData.Shared.Skills;
        // Null skills data gives a single loading-or-signed-out page instead of empty lists.
        if (data is null) return PageKit.Empty(PageKit.LoadingOrSignedOut);
        // The ordinal string comparison puts the latest encounter first only when the timestamps
        // sort by time as text.
        var said = data.Words.Where(w => w.HitCount > 0).OrderByDescending(w => w.LastEncounterAt, StringComparer.Ordinal).ToList();
        var unseen = data.Words.Where(w => w.HitCount == 0).ToList();
        // Counts only habits whose skill state is exactly "fixed"; the comparison is
        // case-sensitive.
        var fixedN = data.Habits.Count(c => c.Skill.State == "fixed");

        var panel = new StackPanel();
        panel.Children.Add(PageKit.Spaced(PageKit.Banner(PageKit.Wash.Golden, null,
                                                         PageKit.BannerTitleWith(L.T("coach.words.title.before"), L.T("coach.words.title.now")),
                                                         PageKit.BannerBody(L.T("coach.words.detail"))), bottom: 22));

        panel.Children.Add(PageKit.Spaced(PageKit.Columns(12, [
            PageKit.StatTile(fixedN.ToString(L.Culture), L.T("coach.words.stat.fixed")),
            PageKit.StatTile(said.Count.ToString(L.Culture), L.T("coach.words.stat.used")),
            PageKit.StatTile(LatestWin(said) ?? "—", L.T("coach.words.stat.latest")),
        ]), bottom: 18));

        panel.Children.Add(PageKit.ListCaption(L.T("coach.words.thenNow"), top: 4));
        if (said.Count == 0)
            panel.Children.Add(PageKit.Empty(L.T("coach.words.thenNow.empty")));
        else
            panel.Children.Add(PageKit.List(said.Select(SaidRow)));

        if (unseen.Count > 0)
        {
            panel.Children.Add(PageKit.ListCaption(L.T("coach.words.tryNext"), top: 26));
            panel.Children.Add(PageKit.List(unseen.Select(NotYetRow)));
        }
        return panel;
    }

    /// <summary>The most recent hit anywhere — the summary tile's word for "when".</summary>
    private static string? LatestWin(IEnumerable<SkillSummary> words)
        => words.Select(w => w.Points.LastOrDefault(p => p.Hits > 0)?.Day).Where(d => d is not null).Max(StringComparer.Ordinal) is { } day
           ? CoachDays.ShortDay(day)
           : null;

    /// <summary>One repaired word, made concrete: the form you wrote, and the form you reach for now instead.</summary>
    private static Control SaidRow(SkillSummary word)
    {
        // A word without a TargetForm shows its Key instead.
        var target = word.TargetForm ?? word.Key;
        var lastWin = word.Points.LastOrDefault(p => p.Hits > 0)?.Day;

        // The word column stretches, and the tag for the last hit day sits in an auto-sized column
        // at the right; a word with no hit day gets no tag.
        var words = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        words.Children.Add(word.BeforeForm is { } before
            ? PageKit.BeforeAfter(before, target, 14, wrap: true)
            : PageKit.Text(target, 14, Frame.Accent, FontWeight.SemiBold, wrap: true));
        if (lastWin is not null)
            words.Children.Add(PageKit.Spaced(PageKit.Column(PageKit.GreenTag(CoachDays.ShortDay(lastWin)), 1), left: 8));

        // The caught wording needs both a BeforeForm and a first point that has a day; otherwise
        // the row uses the suggested wording. Both wordings show HitCount.
        var summary = word.BeforeForm is { } b && word.Points.FirstOrDefault()?.Day is { } firstDay
            ? L.T("coach.words.caught %@ %lld", CoachDays.ShortDay(firstDay), word.HitCount)
            : L.T("coach.words.suggested %lld", word.HitCount);

        var row = new StackPanel { Spacing = 4, Margin = new Thickness(16, 13) };
        row.Children.Add(words);
        row.Children.Add(PageKit.Text(summary, 12.5, Frame.Muted, wrap: true));
        return row;
    }

    /// <summary>A word in your vocabulary that hasn't come out in your own prose yet; when the form you wrote
    /// instead is known, the row names it.</summary>
    private static Control NotYetRow(SkillSummary word)
    {
        var head = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = Frame.Muted };
        // The target run is larger, semibold and in ink colour, so it stands out from the muted
        // runs appended after it.
        head.Inlines!.Add(new Run(word.TargetForm ?? word.Key) { FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Frame.Ink });
        if (word.BeforeForm is { } before)
            head.Inlines!.Add(new Run("  " + L.T("coach.words.insteadOf %@", before)));
        // The not-yet text always ends the line, after the optional instead-of run.
        head.Inlines!.Add(new Run(" " + L.T("coach.words.notYet")));

        var row = new StackPanel { Spacing = 4, Margin = new Thickness(16, 13) };
        row.Children.Add(head);
        row.Children.Add(PageKit.Text(L.T("coach.words.tryNext.hint"), 12.5, Frame.Muted, wrap: true));
        return row;
    }
}
