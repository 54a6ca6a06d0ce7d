using System;

namespace NorneVik.Core;

/// <summary>
/// Turns the server's canonical day key (`YYYY-MM-DD`, never a display format off the wire)
/// into local-calendar dates for on-screen badges: "most recent" is the newest key by
/// string comparison, a key's weekday reads on the user's own calendar.
/// </summary>
public static class CoachDays
{
    /// <summary>A day key's local-calendar date; nil when the string isn't the canonical key at all.</summary>
    public static DateTime? DayDate(string day)
    {
        // Checked before slicing; [..10] would throw on a shorter string. Anything after the tenth
        // character, such as a time part, is ignored.
        if (day.Length < 10)
        {
            return null;
        }
        // Invariant culture and an exact pattern, so the user's locale never changes how a key
        // parses.
        return DateTime.TryParseExact(
            day[..10],
            "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var date)
            ? date.Date
            : null;
    }

    /// <summary>
    /// The day key's own local-calendar short form: an abbreviated weekday once the day is fresh
    /// enough to read as one, the fuller month-and-day date for anything older. Two different
    /// questions get two shapes: activity's heatmap columns wear the date, the recent-scores row
    /// wears the weekday once a strip has filled in. Today is injected so the caller
    /// resolves it once per paint rather than the library reading the clock on its own.
    /// </summary>
    public static string ShortDay(string day, bool weekday = false, DateTime? today = null)
    {
        if (DayDate(day) is not { } date)
        {
            return day;
        }
        // Dropping any time part keeps the day difference a whole number.
        var calendarToday = (today ?? DateTime.Today).Date;
        // Today and the five days before it get a weekday; future keys and anything older get the
        // date. Replacing MMMM with MMM abbreviates the culture's month name.
        return weekday && (calendarToday - date).TotalDays is >= 0 and < 6
            ? date.ToString("ddd", L.Culture)
            : date.ToString(L.Culture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM"), L.Culture);
    }
}
