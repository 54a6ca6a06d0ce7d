namespace NorneVik.Core;

using System;

// Visibility and temporary hiding both come from data.
public readonly record struct BarPresence(bool ShowsChrome, DateTimeOffset? HiddenUntil)
{
    // The four "reduce distraction" durations the setting offers.
    public static readonly int[] HideSeconds = [60,300,3600,43200];

    // `now` as a parameter keeps a temporary hide testable and lets all callers share one truth.
    // The chrome shows outside fullscreen while no hide is pending; an unexpired expiry is kept,
    // an expired one is cleared.
    public static BarPresence Derive(DateTimeOffset? until,DateTimeOffset now,bool fullScreen)
        => new (!fullScreen && !(until > now),until is DateTimeOffset t && t>now ? until : null);

    // An expired hide clears the bookkeeping immediately; an unexpired expiry is kept.
    public static DateTimeOffset? Restore(DateTimeOffset? until,DateTimeOffset now)
        => until is DateTimeOffset t && t>now ? until : null;

    // Feedback always shows.
    public bool ShowsFeedback => true;
}
