using System.Collections.Concurrent;
using System.Diagnostics;
using NorneVik.Core;

namespace NorneVik.Platform;

/// <summary>
/// Every comparison that matters lives in <see cref="DuckingEngine"/>: this class runs the engine
/// on its own thread, serialised, and owns the one thing the engine cannot know — when the take
/// ended, and the deadline that restores when it never does.
/// </summary>
public sealed class AudioDucking
{
    public static readonly AudioDucking Shared = new();

    /// <summary>
    /// Every engine call goes through this queue, so the engine and _deadline are touched by the
    /// ducking thread alone.
    /// </summary>
    private readonly BlockingCollection<Action> _work = new();
    private readonly object _startLock = new();
    private Thread? _thread;
    private DuckingEngine? _engine;

    /// <summary>When the sounds are put back if the take never reports its end.</summary>
    private DateTime? _deadline;

    private AudioDucking() { }

    private void Post(Action action)
    {
        lock (_startLock)
        {
            // The thread starts lazily on the first post; Restore and RestoreNow depend on a null
            // thread meaning nothing was ever ducked.
            if (_thread == null)
            {
                _thread = new Thread(Run) { Name = "nornevik.ducking", IsBackground = true };
                // MTA, as the audio session COM objects are used from this thread without a
                // message pump.
                _thread.SetApartmentState(ApartmentState.MTA);
                _thread.Start();
            }
        }
        _work.Add(action);
    }

    private void Run()
    {
        // The engine is built on the ducking thread itself, so posted actions can rely on _engine
        // being set when they run.
        _engine = new DuckingEngine(
            NAudioSessions.EnumerateLive,
            CrumbPath,
            (uint)Environment.ProcessId,
            Process.GetCurrentProcess().ProcessName,
            null,
            null);

        while (true)
        {
            // With a deadline armed, the wait shrinks to the time left; a deadline already past
            // gives zero and fires on the next empty take.
            var wait = _deadline is { } deadline
                ? TimeSpan.FromMilliseconds(Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds))
                : Timeout.InfiniteTimeSpan;

            // Queued work always runs before the deadline is checked, so a Restore already queued
            // wins over the deadline restore.
            if (_work.TryTake(out var action, wait))
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Log.Error("Ducking", "Ducking step failed: " + ex.Message);
                }
                continue;
            }

            // If the wait ran out, the take never said it had finished — put the sessions back.
            if (_deadline != null)
            {
                _deadline = null;
                try
                {
                    _engine.Restore("deadline — the take never ended");
                }
                catch (Exception ex)
                {
                    Log.Error("Ducking", "Deadline restore failed: " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Takes the sound down and arms the restore deadline when anything was ducked.
    /// </summary>
    public void Duck(TimeSpan restoreAfter)
    {
        Post(() =>
        {
            // Each successful duck pushes the deadline out again; when nothing was ducked, any
            // earlier deadline stays as it was.
            if (_engine!.Duck() > 0) _deadline = DateTime.UtcNow + restoreAfter;
        });
    }

    /// <summary>Puts the sounds back — the take ended. A no-op when nothing was ever ducked.</summary>
    public void Restore()
    {
        lock (_startLock)
        {
            if (_thread == null) return;
        }
        Post(() =>
        {
            _deadline = null;
            _engine!.Restore("take ended");
        });
    }

    /// <summary>
    /// Puts the sounds back before the process exits, and waits for it up to <paramref name="timeout"/>.
    /// </summary>
    public bool RestoreNow(TimeSpan timeout)
    {
        lock (_startLock)
        {
            if (_thread == null) return true;
        }
        // Set in finally, so the caller is released even when the restore throws.
        var done = new ManualResetEventSlim();
        Post(() =>
        {
            _deadline = null;
            try
            {
                _engine!.Restore("process is ending");
            }
            finally
            {
                done.Set();
            }
        });
        // False when the restore did not finish within the timeout, for example because earlier
        // queued work was still running.
        return done.Wait(timeout);
    }

    /// <summary>
    /// Crash recovery: what a run that never came back left down. Runs on the ducking thread so it
    /// never holds up launch; without the crumb this is a no-op, because without it there is no
    /// record of which sessions were ours.
    /// </summary>
    public static void RecoverStranded()
    {
        // Checked on the caller's thread so a clean launch never starts the ducking thread.
        if (!File.Exists(CrumbPath)) return;
        Shared.Post(() =>
        {
            Shared._engine!.RecoverStranded();
        });
    }

    public static string CrumbPath => Path.Combine(Defaults.DomainDirectory, "ducked-sessions.json");
}
