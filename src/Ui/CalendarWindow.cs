/*
 * Builds a mock calendar window for an onboarding step, with a fixed-width week strip on the left
 * and an event details column on the right, wrapped in a DrawnWindow. The caller's booked flag
 * switches both halves together. When booked, the week gains a highlighted ten o'clock block, and
 * the detail rows show a start time and room instead of dashes. Starts works out the shown date
 * from the current day, using the same weekday mapping that Week uses for its columns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorneVik.Ui;

// The onboarding calendar app: a small week view beside the details of the event the take books.
public static class CalendarWindow
{
    /// <summary>
    /// Week splits this width into four equal day columns of 37.5 each.
    /// </summary>
    private const double WeekWidth = 150;
    private const double RowHeight = 40;
    private const double HeaderHeight = 26;

    private static readonly IBrush Blue = OB.Hex(0x2F6FE0);
    private static readonly IBrush BlueTint = OB.Hex(0xE5EEFB);

    /// <summary>
    /// bookedDay is a zero-based week column where 0 is Monday; it picks both the highlighted
    /// column and the weekday that Starts looks for. The caller's field goes last in the details,
    /// under the note.
    /// </summary>
    public static Control Make(Control field, bool booked, int bookedDay = 2)
    {
        var details = new StackPanel { Spacing = 8, Margin = new Thickness(14) };
        details.Children.Add(OB.Text(L.T("onboarding.app.designSync"), 15, OB.Ink, FontWeight.Bold, true));
        var invitee = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        invitee.Children.Add(OB.Text(L.T("onboarding.app.invite"), 12, OB.Faint));
        invitee.Children.Add(new Border
        {
            Padding = new Thickness(6, 2), CornerRadius = new CornerRadius(4),
            Background = BlueTint, Child = OB.Text("Dana Reyes", 12, Blue),
        });
        details.Children.Add(invitee);
        // An unbooked row shows a dash, and DetailRow's strong flag draws it faint.
        details.Children.Add(DetailRow(L.T("onboarding.app.starts"),
            booked ? Starts(bookedDay) : "—", booked));
        details.Children.Add(DetailRow(L.T("onboarding.app.room"),
            booked ? L.T("onboarding.app.smallRoom") : "—", booked));
        var note = OB.Text(L.T("onboarding.app.note"), 12, OB.Faint, FontWeight.Normal, true);
        note.Margin = new Thickness(0, 2, 0, 0);
        details.Children.Add(note);
        details.Children.Add(field);

        var window = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), MinHeight = 236 };
        window.Children.Add(new Border
        {
            Width = WeekWidth,
            Background = OB.Hex(0xFBFAF7),
            BorderBrush = OB.Hairline, BorderThickness = new Thickness(0, 0, 1, 0),
            Child = Week(booked, bookedDay),
        });
        Grid.SetColumn(details, 1);
        window.Children.Add(details);
        return new DrawnWindow(L.T("onboarding.app.calendar"), window,
            OB.Hex(0xF0EFEB), OB.Muted, true, true);
    }

    // The start shown for the booked event: the next occurrence of the booked weekday, at ten.
    public static string Starts(int bookedDay, DateTime? now = null)
    {
        var day = (now ?? DateTime.Now).Date;
        // Maps bookedDay to DayOfWeek (0 becomes Monday = 1), then counts days forward modulo 7.
        // For example, bookedDay 2 is Wednesday; from a Monday that gives (3 - 1 + 7) % 7 = 2 days
        // ahead.
        int daysAhead = ((1 + bookedDay) % 7 - (int)day.DayOfWeek + 7) % 7;
        // A result of 0 means the booked weekday is today, so the date moves to the same weekday
        // next week; the hour is always 10.
        var moment = day.AddDays(daysAhead == 0 ? 7 : daysAhead).AddHours(10);
        return moment.ToString("ddd", L.Culture) + ", " + moment.ToString("M", L.Culture)
            + " · " + moment.ToString("t", L.Culture);
    }

    private static Control DetailRow(string label, string value, bool strong)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("44,*"), ColumnSpacing = 8 };
        row.Children.Add(OB.Text(label, 12, OB.Faint));
        var text = OB.Text(value, 12.5, strong ? OB.Ink : OB.Faint,
            strong ? FontWeight.Medium : FontWeight.Normal, true);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return row;
    }

    // The week view: four named days with their events drawn as blocks.
    private static Control Week(bool booked, int bookedDay)
    {
        // Each block is col - 4 wide and offset by 2, leaving a 2-unit gap on both sides of its
        // column.
        var col = WeekWidth / 4;
        const double Rows = 5;
        // AbbreviatedDayNames starts at Sunday, so index (1 + d) % 7 makes column 0 Monday,
        // matching the mapping in Starts.
        string[] days = L.Culture.DateTimeFormat.AbbreviatedDayNames;

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*"), Height = HeaderHeight };
        for (int d = 0; d < 4; d++)
        {
            var label = OB.Text(days[(1 + d) % 7], 10,
                d == bookedDay && booked ? OB.AccentText : OB.Muted, FontWeight.SemiBold,
                align: TextAlignment.Center);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(label, d);
            header.Children.Add(label);
        }

        // Five rows of 40 give a 200-high canvas; ClipToBounds hides anything drawn past it.
        var canvas = new Canvas { Width = WeekWidth, Height = Rows * RowHeight, ClipToBounds = true };
        for (int r = 0; r < Rows; r++)
        {
            // Draws one hairline at the top of each row, at tops 0, 40, 80, 120 and 160.
            canvas.Children.Add(new Border
            {
                Width = WeekWidth, Height = 1, Background = OB.Hairline, Opacity = 0.7,
                [Canvas.TopProperty] = r * RowHeight,
            });
        }
        // Fixed filler events in the Monday, Thursday and Tuesday columns; the Thursday block
        // spans 124 to 180, crossing a row line.
        Block(2, 84, 30, BlueTint);
        Block(col * 3 + 2, 124, 56, OB.Hex(0xF6DFA2), 0.7);
        Block(col + 2, 4, 24, BlueTint);
        if (booked)
        {
            // Top 41 puts the block just under the hairline at 40, and a height of 38 keeps it
            // inside the second row.
            var tint = new Border
            {
                Width = col - 4, Height = 38, CornerRadius = new CornerRadius(4),
                Background = OB.AccentTint, BorderBrush = OB.Accent, BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = new DateTime(2000, 1, 1, 10, 0, 0).ToString("H:mm", L.Culture), FontSize = 8.5,
                    FontWeight = FontWeight.SemiBold, Foreground = OB.AccentText, Margin = new Thickness(3),
                },
            };
            Canvas.SetLeft(tint, col * bookedDay + 2);
            Canvas.SetTop(tint, 41);
            canvas.Children.Add(tint);
        }

        var week = new StackPanel();
        week.Children.Add(header);
        week.Children.Add(new Border { Height = 1, Background = OB.Hairline });
        week.Children.Add(canvas);
        return week;

        // Captures col and canvas from the enclosing method, which is why it can be called above
        // its declaration.
        void Block(double x, double y, double h, IBrush fill, double opacity = 1)
        {
            var block = new Border
            {
                Width = col - 4, Height = h, CornerRadius = new CornerRadius(4),
                Background = fill, Opacity = opacity,
            };
            Canvas.SetLeft(block, x);
            Canvas.SetTop(block, y);
            canvas.Children.Add(block);
        }
    }
}
