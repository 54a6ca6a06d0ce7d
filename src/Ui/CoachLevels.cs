using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorneVik.Ui;

// The ladder — the levels and where the user stands. Your level with the
// judged dimensions; the ladder, current level marked; a footnote.
public static class CoachLevels
{
    public static Control Build()
    {
        var data = Core.CoachData.Shared;
        var band = data.Band;
        var ladder = Core.CoachData.Bands.ToList();
        // IndexOf returns -1 when the band is not on the ladder, which leaves next null, the same
        // as having no band at all.
        var index = band == null ? -1 : ladder.IndexOf(band);
        // At the top of the ladder there is no next level, so no "next step" mark and no Between
        // card appear anywhere.
        var next = index >= 0 && index + 1 < ladder.Count ? ladder[index + 1] : null;

        var stack = new StackPanel();
        stack.Children.Add(PageKit.Spaced(Hero(band, next), 0, 0, 0, 22));
        stack.Children.Add(PageKit.List(
            ladder.AsEnumerable().Reverse().Select<string, Control>(code => LadderRow(code, band, next))));
        // The footnote sits under the ladder, beside the list's card rather
        // than inside it.
        var footnote = new StackPanel { Spacing = 8, Margin = new Thickness(0, 12, 0, 0) };
        footnote.Children.Add(PageKit.Text(L.T("coach.levels.footnote"), 12, Frame.Muted, italic: true));
        footnote.Children.Add(PageKit.EnglishOnlyNote());
        stack.Children.Add(footnote);
        return stack;
    }

    // Your level: the band, its name and summary, where you started from,
    // and the judged dimensions that read back at you.
    static Control Hero(string? band, string? next)
    {
        var data = Core.CoachData.Shared;
        // Both a band and scores are needed for the full hero; missing either falls back to the
        // plain ladder banner.
        if (band is not { } b || data.Scores is not { } scores)
            return PageKit.Banner(PageKit.Wash.Coast, null,
                PageKit.BannerTitleWith(L.T("coach.levels.ladder.before"), L.T("coach.levels.ladder.word"), "."),
                PageKit.BannerBody(data.Scores == null && !Core.SessionStore.Shared.State.IsSignedIn
                    ? L.T("coach.signedOut") : L.T("coach.levels.none"), double.PositiveInfinity));

        var copy = new StackPanel();
        copy.Children.Add(PageKit.BannerTitleWith(L.T("coach.levels.youSpeak.before"), b, ". " + LevelCopy.Name(b) + "."));
        copy.Children.Add(PageKit.BannerBody(LevelCopy.Summary(b), double.PositiveInfinity));
        if (next != null)
            copy.Children.Add(PageKit.Spaced(PageKit.Text(
                L.T("coach.levels.next %@ %@ %@", next, LevelCopy.Goal(next), LevelCopy.Ielts(next)),
                13.5, Frame.Muted, italic: true), 0, 10, 0, 0));
        copy.Children.Add(PageKit.Spaced(Dimensions(scores.Window), 0, 12, 0, 0));
        if (scores.Window.Early)
            copy.Children.Add(PageKit.Spaced(
                PageKit.Text(L.T("coach.levels.early"), 12, Frame.Muted, italic: true), 0, 6, 0, 0));

        // The score itself, hung in the corner of the page rather than piled
        // above or below the words.
        var scoreCol = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        scoreCol.Children.Add(new TextBlock
        {
            Text = b, FontFamily = Frame.Display, FontSize = 64, Foreground = Frame.Ink,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        // The "up from" line needs both a start band and a day that resolves to a date; if DayDate
        // yields nothing the line is dropped rather than shown without a month.
        if (data.StartBand is (var first, var day) && Core.CoachDays.DayDate(day) is { } firstDay)
            scoreCol.Children.Add(new TextBlock
            {
                Text = L.T("coach.levels.upFrom %@ %@", first, firstDay.ToString("MMMM", L.Culture)),
                FontSize = 12, Foreground = Frame.Accent, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            });

        // A 180 pt column for the score beside the words.
        var hero = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,180") };
        hero.Children.Add(copy);
        // Column 2 is the fixed 180 pt column; column 1 is the 16 pt gap, left empty.
        hero.Children.Add(PageKit.Column(scoreCol, 2));

        return PageKit.Banner(PageKit.Wash.Coast, null, hero);
    }

    // Each judged dimension with its band word, as a chip that opens the
    // habits for it.
    static Control Dimensions(Core.ServerClient.ScoresWindow window)
    {
        var strip = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
        foreach (var dimension in Core.ScoreDimensionValues.Judged)
        {
            var value = Core.ScoreDimensionValues.Value(dimension, window);
            // Dimensions with no value in this window get no chip, so the strip can be shorter
            // than the judged list, or empty.
            if (value is not { } v) continue;
            var label = new TextBlock { FontSize = 12.5, Foreground = Frame.Text3 };
            label.Inlines!.Add(new Run(Core.ScoreDimensionInfo.Title(dimension) + " "));
            label.Inlines.Add(new Run(Core.ScoreBands.Label(v))
            { FontWeight = FontWeight.SemiBold, Foreground = Frame.Ink });
            var chip = new PressableBorder
            {
                Background = PageKit.Alpha(0xFFFFFF, 0.8), BorderBrush = PageKit.TabLine,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(999),
                Padding = new Thickness(10, 4), Child = label,
            };
            // Each iteration gets its own copy for the closure to hold.
            var captured = dimension;
            strip.Children.Add(FrameKit.Pressable(chip,
                () => OpenDimension(captured), null, Brushes.White,
                Core.ScoreDimensionInfo.Title(dimension)));
        }
        return strip;
    }

    public static void OpenDimension(Core.ScoreDimension dimension)
    {
        // The first of that dimension's habits that still asks something
        // — a fixed habit is nothing to work on.
        var wire = Core.ScoreDimensionInfo.WireValue(dimension);
        // Skills may be null, the dimension may be absent, or every habit fixed; any of these
        // yields null and falls through to the habits tab.
        var habit = Core.CoachData.Shared.Skills?.Dimensions
            .FirstOrDefault(d => d.Dimension == wire)?.Categories
            .FirstOrDefault(c => c.Skill.State != "fixed")?.Skill;
        if (habit != null) MainWindowModel.Shared.ShowHabit(habit.Id);
        else MainWindowModel.Shared.ShowCoach(CoachTab.Habits);
    }

    // One step of the ladder: the level mark, its name, what it sounds
    // like, its examples, and the marks that say where you are in it.
    static Control LadderRow(string code, string? current, string? next)
    {
        var data = Core.CoachData.Shared;
        var mine = code == current;
        var nextStep = code == next;

        // Name in bold, tags after it — the same place.
        var name = new WrapPanel { ItemSpacing = 10, LineSpacing = 4 };
        name.Children.Add(PageKit.Text(LevelCopy.Name(code), 14, Frame.Ink, FontWeight.SemiBold));
        if (nextStep) name.Children.Add(PageKit.GreenTag(L.T("coach.levels.nextStep"), true));
        if (mine) name.Children.Add(PageKit.GreenTag(L.T("coach.levels.youAreHere"), false));
        // The start mark is skipped on the current row, since "you are here" already covers a user
        // who has not moved from where they started.
        if (data.StartBand is (var startBand, var startDay) && startBand == code && !mine
            && Core.CoachDays.DayDate(startDay) is { } startDate)
            name.Children.Add(PageKit.Text(
                L.T("coach.levels.startedHere %@", startDate.ToString("MMMM", L.Culture)),
                12, Frame.Muted));

        // The name takes the first column, the IELTS equivalent the last.
        var words = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // The "Auto" in the markup is overridden here so the name column stretches and wraps while
        // the IELTS text keeps its natural width at the right edge.
        words.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        words.Children.Add(PageKit.Column(name, 0));
        words.Children.Add(PageKit.Column(new TextBlock
        {
            Text = L.T("coach.levels.ielts %@", LevelCopy.Ielts(code)),
            FontSize = 12, Foreground = Frame.Muted, Margin = new Thickness(8, 1, 0, 0),
        }, 2));
        var wordColumn = new StackPanel { Spacing = 2 };
        wordColumn.Children.Add(words);
        wordColumn.Children.Add(PageKit.Text(LevelCopy.Summary(code), 13.5, Frame.Text3, italic: true));
        wordColumn.Children.Add(PageKit.Spaced(PageKit.Serif(
            "“" + LevelCopy.Example(code) + "”", 17, null, true), 0, 6, 0, 0));
        // The Between card appears on one row at most, the level directly above the user's own.
        if (nextStep)
            wordColumn.Children.Add(PageKit.Spaced(Between(code), 0, 14, 0, 0));

        // 16 pt between the mark and the words.
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("58,16,*") };
        content.Margin = new Thickness(16, 14);
        content.Children.Add(new TextBlock
            { Text = code, FontFamily = Frame.Display, FontSize = 34,
              Foreground = mine ? Frame.Accent : nextStep ? Frame.Bark : Frame.Ink });
        content.Children.Add(PageKit.Column(wordColumn, 2));

        // A green wash marks your level, a warm one the level coming up next.
        var washed = new Border
        {
            Margin = new Thickness(5),
            CornerRadius = new CornerRadius(9),
            Background = mine ? (IBrush)PageKit.Solid(0xEEF5EF) : nextStep ? PageKit.Solid(0xFFF8EC) : Brushes.Transparent,
        };
        // The wash is added first so it paints behind the content; its 5 pt margin keeps the tint
        // inset from the row's edges.
        return new Panel { Children = { washed, content } };
    }

    // What the next level asks, and the habits the user is working on.
    static Control Between(string next)
    {
        var data = Core.CoachData.Shared;
        var card = new StackPanel { Spacing = 3, Margin = new Thickness(12, 0, 0, 0) };
        card.Children.Add(PageKit.Text(L.T("coach.levels.between %@", next), 13, Frame.Ink, FontWeight.SemiBold, italic: true));
        // The insight line shows only when the overview carries a "one-step-up" sentence with
        // text.
        if (data.Overview?.Insight("one-step-up")?.Sentence?.Text is { } insight)
            card.Children.Add(PageKit.Text(insight, 13, Frame.Text3, italic: true));
        // Only the first three habits in the "working" state are named, joined with a middle dot;
        // with none, the line is left out and the link stands alone.
        if (data.AllHabits.Where(h => h.State == "working").Take(3)
                .Select(h => h.Label).ToList() is { Count: > 0 } habits)
            card.Children.Add(PageKit.Text(string.Join(" · ", habits), 13, Frame.Text3, italic: true));
        // A quiet underlined link to the habits, after the habits named above.
        var link = new PressableBorder
        {
            Role = PressRole.Link,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
                { Text = L.T("coach.levels.workOnThese"), FontSize = 13, Foreground = Frame.Accent,
                  TextDecorations = TextDecorations.Underline },
        };
        card.Children.Add(FrameKit.Pressable(link,
            () => MainWindowModel.Shared.ShowCoach(CoachTab.Habits), null, null,
            L.T("coach.levels.workOnThese")));
        // A thin rule down the left edge of the card.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("2,*") };
        // The rule fills the 2 pt first column and stretches to the card's full height.
        grid.Children.Add(new Border { Background = PageKit.Solid(0xF0CE7C) });
        grid.Children.Add(PageKit.Column(card, 1));
        return grid;
    }
}
