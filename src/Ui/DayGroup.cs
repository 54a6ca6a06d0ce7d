namespace NorneVik.Ui;

/// <summary>A calendar day plus its header text, used to group history rows client-side.</summary>
public sealed record DayGroup<T>(DateTime Day, string Label, IReadOnlyList<T> Items);

public static class DayGroup
{
    /// <summary>Splits an already-ordered list into consecutive calendar-day runs and labels them.</summary>
    public static IReadOnlyList<DayGroup<T>> Group<T>(IEnumerable<T> items,
                                                      Func<T, DateTimeOffset> date,
                                                      DateTime? today = null)
    {
        // Passing today lets callers pin the reference day; any time part is dropped so equality
        // with run days holds.
        var now = (today ?? DateTime.Today).Date;
        var runs = new List<(DateTime Day, List<T> Items)>();
        foreach (var item in items)
        {
            // Grouping uses the machine's local day, so an entry at 23:30 UTC can fall on the next
            // local day depending on the offset.
            var day = date(item).LocalDateTime.Date;
            // Only adjacent items are compared, so input must already be ordered by day; a day
            // that reappears after a different one starts a second run rather than merging.
            if (runs.Count > 0 && runs[^1].Day == day)
                runs[^1].Items.Add(item);
            else
                runs.Add((day, new List<T> { item }));
        }

        return runs.Select(g => new DayGroup<T>(g.Day, Label(g.Day, now), g.Items)).ToArray();
    }

    public static string Label(DateTime day, DateTime today)
    {
        // Month-day and long-date patterns come from L.Culture, so order and punctuation of the
        // date follow that culture.
        var fmt = L.Culture.DateTimeFormat;
        // Weekday first, then a date short enough to stay on one line even in narrow windows.
        var rest = day.Year == today.Year
            ? day.ToString(fmt.MonthDayPattern, L.Culture)                          // “jun. 30.”
            : day.ToString(fmt.LongDatePattern
                                .Replace("dddd, ", "").Replace("dddd ", "").Replace("dddd", "")
                                .Trim(' ', ','), L.Culture);                       // “30. jun. 2025.”
        // Today and yesterday win over the weekday name but keep the same short date after the
        // separator.
        if (day == today) return L.T("history.day.today") + " · " + rest;
        if (day == today.AddDays(-1)) return L.T("history.day.yesterday") + " · " + rest;
        return day.ToString("dddd", L.Culture) + " · " + rest;          // “srijeda · 28. lip.”
    }
}
