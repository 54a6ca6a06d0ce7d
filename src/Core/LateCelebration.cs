namespace NorneVik.Core;

/// <summary>
/// A later recheck for celebration words that were still pending when
/// the coaching result first arrived. Injected wait and fetch functions
/// keep the timing concern out of the logic.
/// </summary>
public sealed class LateCelebration
{
    private readonly List<string> _deferred = [];

    /// <summary>Drop the deferred words.</summary>
    public void Clear()
    {
        _deferred.Clear();
    }

    /// <summary>The deferred words so far, handed over and cleared.</summary>
    public IReadOnlyList<string> TakeDeferred()
    {
        var words = _deferred.ToArray();
        Clear();
        return words;
    }

    /// <summary>
    /// One recheck after a delay: fetch the result again, add any new
    /// words to the history, then show them now or defer them while the
    /// card is visible. A failure is logged and otherwise silent.
    /// </summary>
    public async Task RecheckAsync(
        CoachResult first, string? coachId, string? recordId,
        double sinceTranscript, int generation,
        Func<int> currentGeneration, Func<bool> cardVisible,
        Func<string?, string?, Task<CoachResult>> fetch,
        Action<IReadOnlyList<string>> attachHistory,
        Action<IReadOnlyList<string>> present,
        Func<TimeSpan, Task>? wait = null)
    {
        // Without a pending celebration or a coach id there is nothing to fetch, so no delay is
        // spent either.
        if (!first.CelebrationPending || coachId == null)
        {
            return;
        }
        try
        {
            // Example: a transcript 3 s old waits 5.5 s, while one 9 s old waits the 1 s minimum.
            await (wait ?? Task.Delay)(Delay(sinceTranscript));
            var late = await fetch(coachId, recordId);
            var further = NewWords(late.SaidInEnglish, first.SaidInEnglish);
            if (further.Count == 0)
            {
                return;
            }
            // The record gains the words whatever the UI can do now.
            attachHistory([.. first.SaidInEnglish, .. further]);
            // A newer dictation has taken over since this recheck started, so the words are stored
            // in history but not shown.
            if (generation != currentGeneration())
            {
                return;
            }
            // While the card is on screen the words are held for TakeDeferred instead of
            // interrupting what it shows.
            if (cardVisible())
            {
                _deferred.AddRange(further);
            }
            else
            {
                present(further);
            }
        }
        catch (Exception ex)
        {
            Log.Info("Session", $"Celebration recheck ended: {ex.Message}");
        }
    }

    /// <summary>The wait before the recheck: aimed at 8.5 seconds after
    /// the transcript, and never less than 1 second.</summary>
    public static TimeSpan Delay(double sinceTranscript) =>
        TimeSpan.FromSeconds(Math.Max(1, 8.5 - Math.Max(0, sinceTranscript)));

    /// <summary>What the late list adds over what was shown: entries
    /// the shown list lacks (ignoring case), trimmed and non-empty,
    /// first occurrence each, order kept.</summary>
    public static IReadOnlyList<string> NewWords(
        IEnumerable<string> late, IEnumerable<string> shown)
    {
        // Shown words go into the set too, and Add returning false drops both those words and
        // repeats inside the late list. Example: shown ["Hi"] and late [" hi", "ok", "OK "] give
        // ["ok"].
        var seen = new HashSet<string>(
            shown.Select(w => w.Trim()),
            StringComparer.OrdinalIgnoreCase);
        return late
            .Select(w => w.Trim())
            .Where(w => w.Length > 0 && seen.Add(w))
            .ToArray();
    }
}
