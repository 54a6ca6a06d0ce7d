/*
 * Builds the habits tab from the shared coach data as one vertical stack with two sections: habits
 * whose skill state is "working" and habits whose state is "fixed". Each section has a caption, a
 * muted note, and then either an empty message or a list. Habits in any other state appear in
 * neither section. While no skills are loaded, the whole tab is a single loading-or-signed-out
 * message. Working rows show a numbered badge, label, trimmed description, sparkline and weekly
 * stats, while fixed rows show a glyph, the label and an optional start note; clicking any row
 * opens that habit through the shared main window model.
 */
namespace NorneVik.Ui;

using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

/// <summary>The habits tab: habits being worked on and habits already fixed.</summary>
public static class CoachHabits
{
    public static Control Build()
    {
        var skills = CoachData.Shared.Skills;
        if (skills is null) return PageKit.Empty(PageKit.LoadingOrSignedOut);

        // Both filters compare the state string exactly, so a state spelled or cased differently
        // leaves the habit out of both lists.
        var working = skills.Habits.Where(c => c.Skill.State == "working").ToList();
        var fixedOnes = skills.Habits.Where(c => c.Skill.State == "fixed").ToList();

        var stack = new StackPanel();
        stack.Children.Add(PageKit.ListCaption(L.T("frame.sidebar.workingOn"), top: 4));
        stack.Children.Add(Note(L.T("coach.habits.working.detail")));
        // Working rows are numbered from 1 in the order the habits arrive, and this list keeps 22
        // units of space below it before the fixed section starts.
        if (working.Count == 0)
            stack.Children.Add(PageKit.Empty(L.T("coach.habits.working.empty")));
        else
            stack.Children.Add(PageKit.Spaced(PageKit.List(working.Select((c, i) =>
                WorkingRow(i + 1, c))), bottom: 22));

        stack.Children.Add(PageKit.ListCaption(L.T("frame.sidebar.fixed"), top: 4));
        stack.Children.Add(Note(L.T("coach.habits.fixed.detail")));
        if (fixedOnes.Count == 0)
            stack.Children.Add(PageKit.Empty(L.T("coach.habits.fixed.empty")));
        else
            stack.Children.Add(PageKit.List(fixedOnes.Select(c => FixedRow(c.Skill))));
        return stack;
    }

    /// <summary>
    /// The negative top margin pulls the note up toward the caption added just before it.
    /// </summary>
    private static Control Note(string text) =>
        PageKit.Spaced(PageKit.Text(text, 13, Frame.Muted, wrap: true), top: -4, bottom: 10);

    private static Control WorkingRow(int number, SkillCategory category)
    {
        var skill = category.Skill;
        // The per-week figure is the misses of the most recent point, and a habit with no points
        // shows 0.
        var last = skill.Points.LastOrDefault()?.Misses ?? 0;
        var trend = HabitTrendInfo.Of(skill);
        // A width and height of 28 with a corner radius of 14 make the badge a circle.
        var badge = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new(14),
            Background = Frame.AccentTint,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = number.ToString(L.Culture), FontSize = 13, FontWeight = FontWeight.SemiBold,
                Foreground = Frame.AccentText, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var text = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(PageKit.Text(skill.Label, 14, Frame.Ink, FontWeight.SemiBold, wrap: true));
        var description = PageKit.Text(category.Description, 13, Frame.Text3, wrap: true);
        // Long descriptions stop after two lines with an ellipsis, so the description adds at most
        // two lines to a row.
        description.MaxLines = 2;
        description.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(description);
        var spark = new Sparkline(skill.Points.Select(p => p.Value).ToList())
        { Width = 110, Height = 26, VerticalAlignment = VerticalAlignment.Center };
        var stats = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        stats.Children.Add(new TextBlock
        {
            Text = L.T("coach.habits.perWeek %lld", last), FontSize = 12.5, Foreground = Frame.Ink,
            HorizontalAlignment = HorizontalAlignment.Right,
        });
        // Only a falling trend gets the accent colour; every other trend word is muted.
        stats.Children.Add(new TextBlock
        {
            Text = HabitTrendInfo.Word(trend), FontSize = 12.5,
            Foreground = trend == HabitTrend.Falling ? Frame.Accent : Frame.Muted,
            HorizontalAlignment = HorizontalAlignment.Right,
        });

        // The columns are the badge, flexible text, the sparkline and a fixed 74-unit stats
        // column, so the stats' right edges line up from row to row; the badge is added without a
        // column and so sits in column 0.
        var content = new Grid { ColumnDefinitions = new("Auto,*,Auto,74") };
        content.Margin = new(16, 14);
        content.Children.Add(badge);
        content.Children.Add(PageKit.Spaced(PageKit.Column(text, 1), left: 14, right: 14));
        content.Children.Add(PageKit.Spaced(PageKit.Column(spark, 2), right: 14));
        content.Children.Add(PageKit.Column(stats, 3));
        return PageKit.HoverRow(content,
            () => MainWindowModel.Shared.ShowHabit(skill.Id), label: skill.Label);
    }

    private static Control FixedRow(SkillSummary skill)
    {
        // Prefers the date the state began, falls back to a weeks-clean count, and is null when
        // neither is known.
        var started = skill.StateSince is { } d
            ? L.T("coach.habits.since %@", CoachDays.ShortDay(d))
            : skill.WeeksClean is { } w ? L.T("coach.habits.weeksClean %lld", w) : null;
        var grid = new Grid { ColumnDefinitions = new("Auto,*,Auto") };
        grid.Margin = new(16, 13);
        grid.Children.Add(Icons.Glyph("\uE73E", 11, Frame.Accent, 14));
        grid.Children.Add(PageKit.Spaced(
            PageKit.Column(PageKit.Text(skill.Label, 14, wrap: true), 1), left: 12, right: 8));
        // With no start note, the third column stays empty and the label keeps the remaining
        // width.
        if (started is not null)
            grid.Children.Add(PageKit.Column(new TextBlock
            {
                Text = started, FontSize = 12.5, Foreground = Frame.Muted,
                VerticalAlignment = VerticalAlignment.Center,
            }, 2));
        return PageKit.HoverRow(grid,
            () => MainWindowModel.Shared.ShowHabit(skill.Id), label: skill.Label);
    }
}
