using System;
using System.Globalization;

namespace NorneVik.Core;

/// <summary>
/// A cooldown Groq put this install under (HTTP 429).
/// </summary>
/// <param name="Until">The moment the block lifts, on the local clock. Groq resets its daily counter at UTC midnight, so for a personal block this is the next one — a good guess, but a guess; for everyone's block it is when the relief fund's month rolls over, which the client cannot know, and it may be optimistic.</param>
/// <param name="Everyone">True when the limit is the relief fund's, which is spent for every copy that fund supports. False when it is only this install's.</param>
public sealed record DailyLimit(DateTimeOffset Until, bool Everyone)
{
    private static DailyLimit? _active;

    /// <summary>The cooldown attached to the signed-in account, when one is still in force; null when there is none or it has lapsed.</summary>
    public static DailyLimit? Active
    {
        // A cooldown recorded under another account, or under none, reads as null, as does one
        // whose Until has passed.
        get => _activeUser == SessionStore.Shared.State.User?.Id && (_active?.IsActive(DateTimeOffset.UtcNow) ?? false) ? _active : null;
        set
        {
            _active = value;
            // Captured at set time, so a later sign-in to a different account hides the stored
            // cooldown without clearing it.
            _activeUser = SessionStore.Shared.State.User?.Id;
        }
    }

    // The account the cooldown was recorded under, so signing out — or into a different account — sheds it. Live in memory only: a restart mints a new session anyway.
    private static string? _activeUser;

    public const string UserCode = "daily_limit_user";
    public const string EveryoneCode = "daily_limit_global";

    public static bool IsCode(string? code) => code == UserCode || code == EveryoneCode;

    /// <summary>
    /// Build the cooldown a failure code describes, or null when it is not one of them.
    /// </summary>
    /// <param name="retryAfter">The Retry-After from Groq, taken on trust. It is not validated against the daily session ceiling, and it is absent on some 429s; without it the date falls back to UTC midnight — right for a personal block, optimistic for the shared fund, whose reset date the client cannot know.</param>
    public static DailyLimit? From(string? code, TimeSpan? retryAfter, DateTimeOffset now)
    {
        if (!IsCode(code)) return null;
        // A zero or negative Retry-After is treated as missing. Example: at 22:30 UTC with none
        // given, the wait is 1h30m.
        var wait = retryAfter is { } r && r > TimeSpan.Zero ? r : ToUtcMidnight(now);
        return new DailyLimit(now + wait, code == EveryoneCode);
    }

    /// <summary>Time from <paramref name="now"/> to the next UTC midnight — Groq's daily reset.</summary>
    public static TimeSpan ToUtcMidnight(DateTimeOffset now)
    {
        var utc = now.ToUniversalTime();
        // Example: at 23:15+02:00 (21:15 UTC) the next UTC midnight is 2h45m away.
        return new DateTimeOffset(utc.Date, TimeSpan.Zero).AddDays(1) - utc;
    }

    /// <summary>
    /// Exclusive bound: at exactly Until the block has lifted.
    /// </summary>
    public bool IsActive(DateTimeOffset now) => now < Until;

    /// <summary>Which message to show.</summary>
    public PillMessage Message => Everyone ? PillMessage.DailyLimitEveryone : PillMessage.DailyLimit;

    /// <summary>
    /// The "come back at …" line, or null when the limit is not lifted at a modelled time.
    /// </summary>
    public string? Detail(DateTimeOffset now, TimeZoneInfo zone, CultureInfo culture, string? language = null)
    {
        // The shared fund's reset time is not modelled, so no time is promised.
        if (Everyone) return null;
        var until = TimeZoneInfo.ConvertTime(Until, zone);
        var current = TimeZoneInfo.ConvertTime(now, zone);
        var time = until.ToString(culture.DateTimeFormat.ShortTimePattern, culture);
        // Days are compared in the display zone, so a UTC-midnight reset can read as "today" or
        // "tomorrow" depending on the user's offset.
        var key = until.Date == current.Date ? "win.dailyLimit.backAt %@" : "win.dailyLimit.backTomorrowAt %@";
        return language != null ? L.In(language, key, time) : L.T(key, time);
    }

    public string? Detail(DateTimeOffset now) => Detail(now, TimeZoneInfo.Local, L.Culture);
}
