namespace NorneVik.Core;

/// <summary>Retry policy for a transient transcription failure: exponential backoff
/// 2s then 4s, capped at 10s per wait (Retry-After is honoured only up to that cap),
/// at most 3 attempts, both bounded by a hard 45s window.</summary>
public static class DictationRetry
{
    /// <summary>Total attempts per dictation: the first try plus two retries.</summary>
    public const int Attempts = 3;

    /// <summary>Hard wall for the whole retry sequence.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(45);

    /// <summary>Per-wait cap, applied to Retry-After and the exponential steps alike.</summary>
    public static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(10);

    /// <summary>The delay to wait before issuing the next attempt, or null to stop
    /// retrying now (attempt cap reached or the wall would be exceeded).
    /// <paramref name="attempt"/> is the attempt that just failed;
    /// retryAfter is the response's Retry-After when present; elapsed is wall-clock
    /// since the first attempt began.</summary>
    public static TimeSpan? NextDelay(int attempt, TimeSpan? retryAfter, TimeSpan elapsed)
    {
        // Without Retry-After the wait is 2s after attempt 1 and 4s after any later attempt.
        var delay = retryAfter ?? TimeSpan.FromSeconds(attempt == 1 ? 2 : 4);
        if (delay > MaxDelay) delay = MaxDelay;
        // A negative Retry-After is clamped to zero, so the next attempt is sent at once.
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
        // The wait is counted against the window: at 40s elapsed a 5s wait reaches 45s and stops
        // retrying, and attempt 3 always stops regardless of time.
        return attempt >= Attempts || elapsed + delay >= Window ? null : delay;
    }
}
