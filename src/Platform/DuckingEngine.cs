using NorneVik.Core;

namespace NorneVik.Platform;
/// <summary>
/// Ducks other apps' audio sessions while NorneVik records, and puts each back
/// when it's done - even when the app crashed.
///
/// The engine is I/O-free glue: <b>sessions</b> comes from whatever implements "duckable
/// session" (core audio in production, fakes in tests), the glide sleeps through
/// <b>sleep</b> (so tests don't wait), and the crumb file is where the pre-duck volumes
/// were written down before anything changed.
/// </summary>
internal sealed class DuckingEngine
{
    private readonly Func<IReadOnlyList<IDuckableSession>> _enumerate;
    private readonly string _crumbPath;
    private readonly uint _ownPid;
    private readonly string _ownName;
    private readonly Action<TimeSpan> _sleep;
    private readonly Func<DateTime> _now;

    private List<Held>? _held;
    private List<DuckCrumbEntry> _leftover = new(); // crumbs for sessions gone right now, kept for a later pass

    public DuckingEngine(
        Func<IReadOnlyList<IDuckableSession>> enumerate,
        string crumbPath,
        uint ownPid,
        string ownName,
        Action<TimeSpan>? sleep = null,
        Func<DateTime>? now = null)
    {
        _enumerate = enumerate;
        _crumbPath = crumbPath;
        _ownPid = ownPid;
        _ownName = ownName;
        _sleep = sleep ?? Thread.Sleep;
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>Whether a duck is currently in force.</summary>
    public bool IsDucked => _held is not null;

    /// <summary>Ducks every session that qualifies (see <see cref="DuckingRules.ShouldDuck"/>).
    /// Writes the crumb <i>before</i> the first volume changes, then glides. Returns how many
    /// sessions got ducked; a repeat call while already ducked does nothing and returns 0.</summary>
    public int Duck()
    {
        if (_held is not null) return 0;

        // This also folds the leftover list back in and rewrites the crumb, so this duck's entries
        // get appended to an already-settled file.
        RecoverStranded(); // a previous run's crash is still ours to fix

        var held = new List<Held>();
        foreach (var session in _enumerate())
        {
            // Only qualifying sessions report their pre-duck volume. That value is what goes back
            // on restore, whatever the glide leaves behind.
            if (DuckingRules.ShouldDuck(session, _ownPid, _ownName, out var original))
                held.Add(new Held(session, Original: original, Applied: DuckingRules.DuckedVolume));
        }
        // If nothing qualifies, no crumb is written and _held stays null. IsDucked stays false,
        // and Restore returns (0, 0).
        if (held.Count == 0) return 0;

        var stamp = _now();
        // WriteCrumb puts _leftover ahead of these entries, so crumbs for sessions that are
        // currently gone survive this rewrite.
        WriteCrumb(held.Select(t => new DuckCrumbEntry(t.Session.Identifier, t.Session.ProcessName, t.Original, t.Applied, stamp)));
        _held = held; // committed before any volume changes, so a crash from here on is recoverable

        // Six steps take five sleeps, because there is no pause after the last step. The duck is
        // quicker than the twelve-step restore.
        Glide(held.Select(t => (t.Session, t.Original, DuckingRules.DuckedVolume)).ToList(), DuckingRules.DownSteps);

        // Record what the sessions actually held after the glide - clamping and a momentarily
        // busy endpoint can nudge a volume off the target by a fraction, and the restore check
        // would then mistake that for the user moving it.
        for (var i = 0; i < _held.Count; i++)
            if (_held[i].Session.Volume is { } vol)
                _held[i] = _held[i] with { Applied = vol };

        Log.Info("Ducking", $"Ducked {held.Count} session(s): {string.Join(", ", held.Select(t => t.Session.ProcessName))}");
        return held.Count;
    }

    /// <summary>Puts every ducked session back where it was and deletes the crumb. The one way
    /// back from a duck - <paramref name="reason"/> only lands in the log. Returns how many
    /// sessions were returned and how many were left because the user had moved them.</summary>
    public (int Restored, int Skipped) Restore(string reason)
    {
        var held = _held;
        if (held is null) return (0, 0);
        _held = null; // first, so restoring twice can never double-apply anything

        var toGlide = new List<(IDuckableSession, float From, float To)>();
        var skipped = 0;
        var now = _now();

        foreach (var h in held)
        {
            if (h.Session.IsExpired || h.Session.Volume is not { } from)
            {
                // Gone already: nothing to put back here, but the crumb entry has to outlive
                // this call - once the endpoint comes back a later pass restores it via the
                // session it describes.
                _leftover.Add(new DuckCrumbEntry(h.Session.Identifier, h.Session.ProcessName, h.Original, h.Applied, now));
                continue;
            }
            // StillOurs compares the current volume against what we applied. Any other value is
            // taken as the user's choice and kept.
            if (!DuckingRules.StillOurs(h.Applied, from)) { skipped++; continue; } // the user moved it - theirs now

            toGlide.Add((h.Session, from, h.Original));
        }

        Glide(toGlide, DuckingRules.UpSteps);
        // An empty "current" still writes _leftover, so entries for vanished sessions stay on disk
        // for RecoverStranded.
        WriteCrumb(Array.Empty<DuckCrumbEntry>()); // this pass is settled, even partially if something else is gone

        Log.Info("Ducking", $"Restored {toGlide.Count} session(s) ({reason}); left {skipped} the user had moved");
        return (toGlide.Count, skipped);
    }

    /// <summary>Reads the crumb file and puts those volumes back. For a previous run that died
    /// with sessions still ducked. Should run at startup, after the first enumeration.
    /// Returns how many sessions were put back.</summary>
    public int RecoverStranded()
    {
        // WriteCrumb always writes _leftover into the file, so the two sources overlap. Distinct
        // keeps an entry from being handled twice. Entries older than CrumbMaxAge drop out here,
        // and the rewrite below removes them for good.
        var entries = DuckCrumbFile.Read(_crumbPath)
            .Concat(_leftover)
            .Where(e => _now() - e.WrittenAt < DuckingRules.CrumbMaxAge)
            .Distinct()
            .ToList();
        // Cleared before the loop so that only entries still unmatched on this pass are carried
        // forward.
        _leftover = new List<DuckCrumbEntry>();
        if (entries.Count == 0)
        {
            WriteCrumb(Array.Empty<DuckCrumbEntry>());
            return 0;
        }

        var sessions = _enumerate();
        var restored = 0;
        foreach (var entry in entries)
        {
            var matches = sessions.Where(s => s.Identifier == entry.Identifier && !s.IsExpired).ToList();
            // Several live sessions can share one identifier. Each one still holding our applied
            // volume is put back.
            if (matches.Count == 0) { _leftover.Add(entry); continue; } // gone for now - keep the crumb for later
            foreach (var session in matches)
            {
                if (session.Volume is not { } from) continue;
                if (!DuckingRules.StillOurs(entry.Applied, from)) continue; // the user moved it
                // Recovery sets the volume in one jump, without a glide. Only writes that succeed
                // are counted.
                if (session.SetVolume(entry.Original)) restored++;
            }
        }

        // Only the pre-boot entries are settled - ours are still ducked and tracked by <see cref="_held"/>.
        WriteCrumb(Array.Empty<DuckCrumbEntry>());
        if (restored > 0)
            Log.Notice("Ducking", $"Put back {restored} session volume(s) left ducked by a previous run");
        return restored;
    }

    private void WriteCrumb(IEnumerable<DuckCrumbEntry> current)
        => DuckCrumbFile.Write(_crumbPath, _leftover.Concat(current).ToList());

    /// <summary>Moves the sessions to their targets in <paramref name="steps"/> sleep-separated
    /// increments that arrive on the last one. A session that errors or expires mid-glide is
    /// left where it is - never abort the glide over one dead session.</summary>
    private void Glide(IReadOnlyList<(IDuckableSession Session, float From, float To)> moves, int steps)
    {
        if (moves.Count == 0) return;

        var ramps = moves.Select(m => DuckingRules.Ramp(m.From, m.To, steps)).ToList();
        for (var i = 0; i < steps; i++)
        {
            for (var s = 0; s < moves.Count; s++)
                moves[s].Session.SetVolume(ramps[s][i]);
            // No sleep after the final step, which already lands on the target.
            if (i < steps - 1) _sleep(DuckingRules.StepInterval);
        }
    }

    private sealed record Held(IDuckableSession Session, float Original, float Applied);
}
