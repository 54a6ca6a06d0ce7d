using System.Text.Json;

namespace NorneVik.Core;

/// <summary>One poll of the coach endpoint: either progress so far or the finished result.</summary>
public abstract record CoachPoll
{
    /// <summary>Mid-flight: cursor, lead/also cards, the final result if any.</summary>
    public sealed record Snapshot(CoachSnapshot Value) : CoachPoll;
    /// <summary>Terminal: the finished result.</summary>
    public sealed record Result(CoachResult Value) : CoachPoll;

    /// <summary>A payload with a <c>snapshot</c> object is progress; anything else is read
    /// as a flat result.</summary>
    public static CoachPoll FromElement(JsonElement root) =>
        root.TryGetProperty("snapshot", out var s) && s.ValueKind == JsonValueKind.Object
            ? new Snapshot(CoachSnapshot.FromElement(s))
            : new Result(CoachResult.FromElement(root));
}

/// <summary>A progress payload: cursor, lead, also (in lead-then-also order), final.</summary>
public sealed record CoachSnapshot(
    CoachCursor Cursor,
    CoachTip? Lead,
    IReadOnlyList<CoachAside> Also,
    CoachResult? Final)
{
    /// <summary>Tolerant: an aside that fails to parse is skipped rather than failing the
    /// whole snapshot.</summary>
    public static CoachSnapshot FromElement(JsonElement e) => new(
        CoachCursor.FromElement(e.GetProperty("cursor")),
        e.TryGetProperty("lead", out var lead) && lead.ValueKind == JsonValueKind.Object
            ? CoachTipConverter.FromElement(lead) : null,
        e.TryGetProperty("also", out var also) && also.ValueKind == JsonValueKind.Array
            ? also.EnumerateArray().Select(Lenient).OfType<CoachAside>().ToArray()
            : [],
        e.TryGetProperty("final", out var final) && final.ValueKind == JsonValueKind.Object
            ? CoachResult.FromElement(final) : null);

    private static CoachAside? Lenient(JsonElement e)
    {
        try { return CoachAsideConverter.FromElement(e); }
        catch (Exception ex) when (ex is KeyNotFoundException
                                        or InvalidOperationException
                                        or JsonException) { return null; }
    }
}

/// <summary>The running state folded from snapshots. Stale snapshots are ignored, so the
/// reduce tolerates repeated or skipped frames.</summary>
public sealed record CoachStreamState(
    CoachCursor Cursor,
    CoachTip? Lead,
    IReadOnlyList<CoachAside> Also,
    CoachResult? Final)
{
    public static readonly CoachStreamState Initial = new(CoachCursor.Start, null,
        Array.Empty<CoachAside>(), null);

    public bool IsDone => Cursor.Phase == CoachPhase.Done;
    public bool IsAnswered => IsDone && Final is not null;
    public bool IsFailed => Cursor.Phase == CoachPhase.Failed;

    /// <summary>The lead card's identity, as the id it would carry as an aside.</summary>
    public static string KeyOf(CoachTip tip) => CoachAside.Demoting(tip).Id;

    /// <summary>The reopened card's row in the new list: the first row with the opened
    /// row's key, otherwise the opened index clamped to the new list.</summary>
    public static int Reopened(
        IReadOnlyList<string> oldKeys, int opened, IReadOnlyList<string> newKeys)
    {
        // The key lookup only runs when the opened index is in range of the old list; a key that
        // moved rows still maps to its first new row.
        if (opened >= 0 && opened < oldKeys.Count)
            for (var j = 0; j < newKeys.Count; j++)
                if (newKeys[j] == oldKeys[opened]) return j;
        // With an empty new list this yields 0, not -1, so callers get an index even when there is
        // no row; a negative opened index also clamps to 0.
        return Math.Max(0, Math.Min(opened, newKeys.Count - 1));
    }

    /// <summary>A snapshot is accepted unless it is behind us, and its asides are
    /// de-duplicated against the lead and each other so a repeated frame cannot double
    /// a card.</summary>
    public static CoachStreamState Reduce(CoachStreamState state, CoachSnapshot snapshot)
    {
        // A snapshot at the same cursor is still accepted, so a repeated frame replaces the state
        // rather than being dropped; only a strictly older cursor is ignored.
        if (snapshot.Cursor < state.Cursor) return state;
        var seen = new HashSet<string>();
        if (snapshot.Lead is { } lead) seen.Add(KeyOf(lead));
        // HashSet.Add returns false for a key already present, so the first aside with an id wins
        // and any aside matching the lead is dropped, keeping lead-then-also order.
        var also = snapshot.Also.Where(a => seen.Add(a.Id)).ToArray();
        // Final is kept only once the phase is Done, so a result sent early on an unfinished frame
        // is never treated as the answer.
        return new CoachStreamState(snapshot.Cursor, snapshot.Lead, also,
            snapshot.Cursor.Phase == CoachPhase.Done ? snapshot.Final : null);
    }
}

/// <summary>The coach failed or ran past its deadline without an answer.</summary>
public sealed class CoachStreamFailedException(string message) : Exception(message);

/// <summary>The polling loop that drives a coach request to its answer.</summary>
public static class CoachStream
{
    /// <summary>One minute until the stream is given up on.</summary>
    public static readonly TimeSpan Deadline = TimeSpan.FromSeconds(60);

    /// <summary>How many times an unavailable service is retried.</summary>
    public const int MaxRescues = 2;

    public sealed record Outcome(
        CoachResult? Result,
        /// <summary>Milliseconds until progress was first reported, or null if it never
        /// was.</summary>
        int? LeadMs);

    /// <summary>Polls until the answer, the deadline, or a stop. Transport is the caller's.
    /// A stop yields an outcome without a result; a failure or the deadline throws
    /// <see cref="CoachStreamFailedException"/>.</summary>
    public static async Task<Outcome> RunAsync(
        Func<CoachCursor, bool, CancellationToken, Task<CoachPoll>> poll,
        Func<CoachStreamState, bool> progress,
        Func<DateTime> now,
        CancellationToken stop)
    {
        var state = CoachStreamState.Initial;
        var started = now();
        int? leadMs = null;
        var fresh = false;
        var rescues = 0;

        while (true)
        {
            if (stop.IsCancellationRequested) return new(null, leadMs);
            // The deadline is measured against the injected clock, so a poll that is already
            // running is not cut short; the check happens only between polls.
            if (now() - started >= Deadline)
                throw new CoachStreamFailedException("coach stream deadline");

            CoachPoll chunk;
            try
            {
                chunk = await poll(state.Cursor, fresh, stop);
                // The busy flag applies to exactly one poll after a retry; any successful poll
                // clears it.
                fresh = false;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                return new(null, leadMs); // the caller stopped.
            }
            catch (ServerException e) when (e.Kind == ServerErrorKind.Unavailable && rescues < MaxRescues)
            {
                // The service is busy: retry, flagging the next poll.
                rescues++;
                // continue skips the snapshot handling, but the loop still checks stop and the
                // deadline before the retry.
                fresh = true;
                continue;
            }
            catch (ServerException e) when (e.Kind == ServerErrorKind.CoachGone)
            {
                // The session is gone. Serve the lead we have, or rethrow.
                if (state.Lead is not { } lead) throw;
                // The fallback builds a result from the lead and whatever asides have been folded
                // so far, with the language fixed as "en".
                return new(new("en", lead, state.Also), leadMs);
            }

            switch (chunk)
            {
                case CoachPoll.Result r: return new(r.Value, leadMs);
                case CoachPoll.Snapshot { Value: var snap }:
                {
                    state = CoachStreamState.Reduce(state, snap);
                    // Done without a Final is a failure too, so a finished stream can never return
                    // a null result through this path.
                    if (state.IsFailed || (state.IsDone && !state.IsAnswered))
                        throw new CoachStreamFailedException("coach failed");
                    if (state.IsAnswered) return new(state.Final, leadMs);

                    // Stop is checked again after the await so a late snapshot does not report
                    // progress once the caller has stopped.
                    if (stop.IsCancellationRequested) return new(null, leadMs);
                    // The latency is recorded only the first time the progress callback accepts a
                    // state; the callback still runs on every accepted snapshot.
                    if (progress(state) && leadMs is null)
                        leadMs = (int)(now() - started).TotalMilliseconds;
                    break;
                }
            }
        }
    }
}
