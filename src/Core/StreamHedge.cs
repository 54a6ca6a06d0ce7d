using System.Runtime.ExceptionServices;

namespace NorneVik.Core;

/// <summary>
/// After key-up the streamed transcript may still be waiting on its connection. If no
/// stream handle has arrived within the hedge delay, the whole recording is also sent
/// as one batch, and whichever leg answers first wins.
/// </summary>
public static class StreamHedge
{
    public static readonly TimeSpan HedgeAfter = TimeSpan.FromMilliseconds(2500);

    /// <summary>
    /// A failed or faulted handle becomes null, which sends the batch leg instead.
    /// </summary>
    static async Task<H?> Guarded<H>(Func<Task<H>> handle) where H : class
    {
        try { return await handle(); }
        catch (Exception) { return null; }
    }

    static async Task<T> Send<H, T>(Func<H, CancellationToken, Task<T>> send, H h, CancellationToken token)
        where H : class
    {
        // Yielding keeps a send that throws synchronously from running inside Launch and breaking
        // the loop.
        await Task.Yield();          // return to the caller before the send begins
        return await send(h, token);
    }

    /// <summary>
    /// Returns the first successful result and whether it came from the streamed leg.
    /// A failure is rethrown with its original stack once no other leg is left running.
    /// </summary>
    public static async Task<(T Value, bool Streamed)> RaceAsync<H, T>(
        Func<Task<H>> handle,
        Func<H, CancellationToken, Task<T>> send,
        TimeSpan? hedgeAfter = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
        where H : class
    {
        delay ??= Task.Delay;
        var decided = new CancellationTokenSource();
        try
        {
            var handleTask = Guarded(handle);
            // Cancelled once a winner is decided, so a pending hedge delay does not outlive the
            // race.
            var hedgeTask = delay(hedgeAfter ?? HedgeAfter, decided.Token);
            var waiting = new List<Task> { handleTask, hedgeTask };
            Task<T>? streamedLeg = null, batchLeg = null;
            var handlePending = true;
            Exception? lastError = null;

            Task<T> Launch(H? h)
            {
                var leg = Send(send, h!, decided.Token);
                waiting.Add(leg);
                return leg;
            }

            try
            {
                while (waiting.Count > 0)
                {
                    var done = await Task.WhenAny(waiting);
                    waiting.Remove(done);
                    if (done == handleTask)
                    {
                        handlePending = false;
                        var h = await handleTask;
                        if (h is not null) streamedLeg = Launch(h);
                        else batchLeg ??= Launch(null);
                        continue;
                    }
                    if (done == hedgeTask)
                    {
                        // A cancelled delay is not a timeout, and a handle that already arrived
                        // makes the hedge unneeded.
                        if (handlePending && hedgeTask.IsCompletedSuccessfully)
                        {
                            Log.Notice("Session", $"streamed slices still unacknowledged {(hedgeAfter ?? HedgeAfter).TotalMilliseconds:F0} ms after key-up — sending the whole recording beside the wait");
                            batchLeg ??= Launch(null);
                        }
                        continue;
                    }
                    var leg = (Task<T>)done;
                    if (leg.IsCompletedSuccessfully)
                        return (leg.Result, leg == streamedLeg);
                    lastError = leg.Exception?.InnerException ?? new OperationCanceledException();
                    if (batchLeg is null)
                        // without a batch leg there is nothing to fall back on
                        ExceptionDispatchInfo.Capture(lastError).Throw();
                    // While another leg is still running, a failure waits for its outcome instead
                    // of surfacing.
                    if ((streamedLeg is { IsCompleted: false } ? 1 : 0) + (batchLeg is { IsCompleted: false } ? 1 : 0) == 0)
                        ExceptionDispatchInfo.Capture(lastError).Throw();
                }
                throw lastError ?? new OperationCanceledException();
            }
            finally
            {
                // the loser is allowed to drain, never to surface: its exception is observed
                decided.Cancel();
                // Reading Exception marks a loser's fault observed, so it does not raise an
                // unobserved-task event.
                foreach (var leg in new[] { streamedLeg, batchLeg })
                    if (leg is not null && !leg.IsCompleted)
                        _ = leg.ContinueWith(t => t.Exception, TaskScheduler.Default);
            }
        }
        finally
        {
            // Disposed only after Cancel in the inner finally, so no leg sees a disposed token
            // source.
            decided.Dispose();
        }
    }
}
