using System.Diagnostics;

namespace NorneVik.Core;

/// <summary>
/// How long after the key-down each step of starting a dictation is reached.
/// Marks are taken relative to the press and reported together in the log.
/// </summary>
public static class PressLatency
{
    /// <summary>
    /// Zero means no press is pending; a timestamp is assumed never to be 0.
    /// </summary>
    static long PressedAt;

    /// <summary>
    /// Not synchronised: Mark, Report and Forget are expected on one thread, unlike PressedAt,
    /// which is read and swapped atomically.
    /// </summary>
    static readonly List<(string Label, long At)> Marks = new();

    /// <summary>
    /// Marks more than five seconds after the press drop the press instead of being recorded.
    /// </summary>
    static readonly TimeSpan Stale = TimeSpan.FromSeconds(5);

    public static void Pressed()
    {
        // A second press before Report restarts the clock but keeps marks already taken, which are
        // then measured from the new press and can come out negative.
        Interlocked.Exchange(ref PressedAt, Stopwatch.GetTimestamp());
    }

    public static void Mark(string label)
    {
        var pressed = Interlocked.Read(ref PressedAt);
        // Marks with no pending press are ignored.
        if (pressed == 0) return;
        // A press that was never reported would otherwise make the next report read minutes.
        if (Stopwatch.GetElapsedTime(pressed) > Stale) { Forget(); return; }
        // The raw timestamp is stored; the offset from the press is worked out only when
        // reporting.
        Marks.Add((label, Stopwatch.GetTimestamp()));
    }

    public static void Report()
    {
        // Clearing the press first means a second Report, or a Mark arriving during this one,
        // finds nothing pending.
        var pressed = Interlocked.Exchange(ref PressedAt, 0);
        // A press with no marks logs nothing.
        if (pressed == 0 || Marks.Count == 0) { Marks.Clear(); return; }
        var detail = string.Join(" · ", Marks.Select(m =>
            $"{m.Label} {Stopwatch.GetElapsedTime(pressed, m.At).TotalMilliseconds:F0} ms"));
        Marks.Clear();
        Log.Info("Latency", "press → " + detail);
    }

    /// <summary>Drops the pending press and its marks.</summary>
    public static void Forget()
    {
        Interlocked.Exchange(ref PressedAt, 0);
        Marks.Clear();
    }
}
