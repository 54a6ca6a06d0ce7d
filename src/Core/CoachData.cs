using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorneVik.Core;

/// <summary>
/// The Coach tab's data: one overview + skill network, then each habit's own summary,
/// blurb and clusters fanned out in parallel as the response lands. Shared by its own tab and
/// the settings panel below it, so the panel's sentences need no fetch of their own. Core, no
/// UI: the rendering lives in the Orbit stage.
///
/// **Display-user safe.** A second signed-in account reads its own numbers and tends its own
/// clusters: <see cref="Reset"/> keys off the signed-in user id, and every request cancels the
/// one that preceded it. The screenshot demonstration pins its own data instead
/// (<see cref="AdoptFixture"/>), so refreshes and settling polls stand down while it shows.
/// </summary>
public sealed class CoachData : Observable
{
    /// <summary>The app's one instance; the Coach tab and the settings panel share it.</summary>
    public static readonly CoachData Shared = new();

    /// <summary>
    /// CEFR reads bands: the scores response carries the number, never the word. Lowest first,
    /// so a skill's player lands on the first one they haven't reached yet.
    /// </summary>
    public static readonly IReadOnlyList<string> Bands = new[] { "A1", "A2", "B1", "B2", "C1", "C2" };

    /// <summary>How long an ordinary revisit waits before asking the server again.</summary>
    public static readonly TimeSpan Staleness = TimeSpan.FromMinutes(5);

    /// <summary>How many times a habit re-asks while its clusters are still settling.</summary>
    private const int MaxPolls = 5;

    /// <summary>The quiet pause between two settling polls.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(6);

    private LearningOverview? _overview;
    private SkillsList? _skills;
    private ServerClient.ScoresResponse? _scores;
    /// <summary>
    /// Detail per habit id, once that habit's summary has landed: per id, so a tap mid-load
    /// lights up as soon as ITS call returns, never waiting on the others.
    /// </summary>
    private readonly Dictionary<string, SkillDetailPayload> _details = new();
    /// <summary>
    /// In-flight clusters-settling polls, keyed by habit id: replaced when a poll lands,
    /// dropped when the tab goes away.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _polls = new();
    private bool _isLoading;
    private DateTimeOffset? _fetchedAt;
    private bool _pinned;
    /// <summary>
    /// Bumps on every reset: an await that wakes to a changed value lands nowhere, so a late
    /// partial result never repopulates what a sign-out or a pin just cleared.
    /// </summary>
    private int _generation;
    private bool _started;
    private string? _userId;

    /// <summary>The ten-second scan.</summary>
    public LearningOverview? Overview
    {
        get => _overview;
        private set => SetProperty(ref _overview, value);
    }

    /// <summary>The skill network: edges, habits, strengths.</summary>
    public SkillsList? Skills
    {
        get => _skills;
        private set => SetProperty(ref _skills, value);
    }

    /// <summary>The score history behind the subtitle and the headline history.</summary>
    public ServerClient.ScoresResponse? Scores
    {
        get => _scores;
        private set => SetProperty(ref _scores, value);
    }

    /// <summary>Habit details, keyed by skill id: per habit, so each lights up as its call lands.</summary>
    public IReadOnlyDictionary<string, SkillDetailPayload> Details => _details;

    /// <summary>True while a first load is in flight.</summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    private CoachData()
    {
    }

    /// <summary>
    /// Starts following the account: sign-out and a different account each reset the tab
    /// rather than show (or keep tending) the previous user's network. Called on every tab
    /// entry; only the first subscribes.
    /// </summary>
    public void Start()
    {
        // Every tab entry calls this, so only the first call subscribes; a second subscription
        // would reset and refresh twice per account change.
        if (_started)
        {
            return;
        }
        _started = true;
        // Captures the current account before subscribing, so the first state change is compared
        // against it rather than against null.
        _userId = SessionStore.Shared.State.User?.Id;
        SessionStore.Shared.PropertyChanged += OnSessionChanged;
    }

    private void OnSessionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other session properties change without touching the account, so only State is
        // considered.
        if (e.PropertyName != nameof(SessionStore.State))
        {
            return;
        }
        var id = SessionStore.Shared.State.User?.Id;
        // Same id, including both null, means nothing changed; a token refresh on the same account
        // must not wipe the tab.
        if (id == _userId)
        {
            return;
        }
        _userId = id;
        // Reset bumps the generation first, so loads started under the old account drop their
        // results. When the new id is null, RefreshAsync takes the signed-out path and clears.
        Reset();
        _ = RefreshAsync();
    }

    /// <summary>
    /// Drops every loaded network and cancels everything in flight under its old identity.
    /// The fixture pin outranks it, so the documented screenshot run is not undone by a
    /// sign-out.
    /// </summary>
    public void Reset()
    {
        // While pinned, neither an account change nor any other caller may clear the fixture.
        if (_pinned)
        {
            return;
        }
        // Bumped before anything is cleared, so any await that wakes afterwards sees the change
        // and discards its result.
        _generation++;
        foreach (var poll in _polls.Values)
        {
            poll.Cancel();
        }
        // Cancelling each pending delay ends that habit's poll chain; the sources are not reused.
        _polls.Clear();
        Overview = null;
        Skills = null;
        Scores = null;
        _details.Clear();
        Raise(nameof(Details));
        _fetchedAt = null;
        // Cleared here because the finally of an older load sees a changed generation and leaves
        // the flag alone. Without this, IsLoading would stay true and block every later refresh.
        IsLoading = false;
    }

    /// <summary>Reloads unless the last load is recent enough to stand, as the other tabs do.</summary>
    public async Task RefreshIfStaleAsync()
    {
        // A null timestamp always reloads. The fixture's MaxValue gives a negative age, so the
        // pinned tab never reads as stale.
        if (_fetchedAt is { } at && DateTimeOffset.UtcNow - at < Staleness)
        {
            return;
        }
        await RefreshAsync();
    }

    /// <summary>
    /// One overview call gives the skill network first, then each habit's own summary, blurb
    /// and clusters fan out in parallel as the response lands. Errors keep whatever is on
    /// screen: a first-load failure leaves the empty state behind, which says how it goes.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_pinned)
        {
            return;
        }
        if (!SessionStore.Shared.State.IsSignedIn)
        {
            // The sign-out path reaches Reset() through the account event; a signed-out caller
            // of ANY entry into the tab clears too, so nothing shows without an account.
            Overview = null;
            Skills = null;
            Scores = null;
            _details.Clear();
            _fetchedAt = null;
            Raise(nameof(Details));
            return;
        }
        // A second caller returns at once instead of waiting for the load in flight, so it cannot
        // await fresh data.
        if (IsLoading)
        {
            return; // already in flight
        }
        IsLoading = true;
        // Captured before the first await, so the check after it can tell whether a reset happened
        // in between.
        var generation = _generation;
        try
        {
            var started = DateTimeOffset.UtcNow;
            var client = ServerClient.Shared;
            // The three calls are independent; a failed optional one just leaves its
            // facet honestly empty. The generation check after the await keeps a late landing
            // from repopulating what a sign-out just cleared.
            var overviewTask = Quietly(client.FetchLearningOverviewAsync());
            var skillsTask = Quietly(client.FetchSkillsAsync(90));
            var scoresTask = Quietly(client.FetchScoresAsync());
            // Quietly swallows every exception, cancellation included, so WhenAll always completes
            // and each result is either a value or null.
            await Task.WhenAll(overviewTask, skillsTask, scoresTask);
            // The pin is checked as well, because adopting the fixture does not bump the
            // generation.
            if (_pinned || generation != _generation)
            {
                return;
            }
            // A null result keeps whatever that facet already showed, rather than blanking it.
            if (overviewTask.Result is { } overview) Overview = overview;
            if (skillsTask.Result is { } skills) Skills = skills;
            if (scoresTask.Result is { } scores) Scores = scores;
            // Stamped even when all three calls failed, so the next retry through
            // RefreshIfStaleAsync waits out the full Staleness window.
            _fetchedAt = DateTimeOffset.UtcNow;
            Log.Info("Coach", $"coach loaded in {(int)(DateTimeOffset.UtcNow - started).TotalMilliseconds} ms");
        }
        finally
        {
            // A generation change means the reset already owns the flags.
            if (generation == _generation)
            {
                // Only the load that still owns the current generation may clear the flag.
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Turns a failed fetch into null, so one missing facet cannot fault the others. The class
    /// constraint lets null mean "unavailable".
    /// </summary>
    private static async Task<T?> Quietly<T>(Task<T> fetch) where T : class
    {
        try
        {
            return await fetch;
        }
        catch (Exception e)
        {
            Log.Info("Coach", $"{typeof(T).Name} unavailable: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// One habit's own summary + blurb + clusters: all three land
    /// in one payload, so the detail panel never waits on the full corpus sweep. Its own request
    /// failing is just that one panel coming up incomplete when it arrives in time.
    /// </summary>
    /// <remarks>
    /// `clusters.pending` hangs a bounded poll off this same habit: re-ask after a quiet pause
    /// until the response reports the sweep settled, or the bound runs out: retry on success
    /// rather than on a thrown error, so a tend that fails stops quietly.
    /// </remarks>
    public async Task LoadDetailAsync(string id, int attempt = 0)
    {
        if (_pinned)
        {
            return;
        }
        // A detail that lands after a reset or a pin is discarded, like the overview.
        var generation = _generation;
        SkillDetailPayload detail;
        try
        {
            detail = await ServerClient.Shared.FetchSkillDetailAsync(id);
        }
        catch (Exception e)
        {
            Log.Info("Coach", $"habit {id} unavailable: {e.Message}");
            // A failure stores nothing and starts no poll; any earlier detail for this id stays.
            return;
        }
        if (_pinned || generation != _generation)
        {
            return;
        }
        _details[id] = detail;
        Raise(nameof(Details));
        // Each landing replaces any older pending poll for this id, so a habit has at most one
        // chain. A manual tap therefore restarts the count from its own attempt.
        if (_polls.Remove(id, out var previous))
        {
            previous.Cancel();
        }
        // The first call is attempt 0, so a habit makes at most MaxPolls + 1 = 6 fetches, about 30
        // s of pauses.
        if (!detail.ClustersPending || attempt >= MaxPolls)
        {
            return;
        }
        var cts = new CancellationTokenSource();
        _polls[id] = cts;
        try
        {
            // Cancelled by Reset or by a newer landing for the same id; either way this chain ends
            // quietly.
            await Task.Delay(PollInterval, cts.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }
        // The next attempt re-checks the pin and generation itself.
        await LoadDetailAsync(id, attempt + 1);
    }

    /// <summary>
    /// The most recent day's CEFR reading, spelled out ("B1"...), or nothing before the first
    /// scored day, on any platform: the headline chip and the subtitle never
    /// disagree, and the history series behind them carries no band of its own.
    /// </summary>
    public string? Band => Scores?.Window.Overall is { } overall ? ScoreBands.Label(overall) : null;

    /// <summary>
    /// The band the first scored day of the history read, with that day's key, when the latest
    /// reading stands in a higher band. Nothing when the latest band is no higher, when the
    /// latest day is unscored, or without scored history.
    /// </summary>
    public (string From, string To)? StartBand
    {
        get
        {
            if (Band is not { } latest
                || Scores?.Series.FirstOrDefault(day => day.Overall is not null) is not { } start)
            {
                return null;
            }
            // Overall is non-null here, because the search above only accepts scored days.
            var first = ScoreBands.Label(start.Overall!.Value);
            // A label outside Bands yields -1 and is rejected below.
            var firstIndex = Bands.ToList().IndexOf(first);
            var latestIndex = Bands.ToList().IndexOf(latest);
            // Equal bands, or a first band above the latest, give nothing; only a rise is
            // reported.
            if (firstIndex < 0 || latestIndex < 0 || firstIndex >= latestIndex)
            {
                return null;
            }
            // The tuple holds the first day's band label and that day's key.
            return (first, start.Day);
        }
    }

    /// <summary>Every habit in the loaded network, blurbed or not.</summary>
    public IReadOnlyList<SkillSummary> AllHabits =>
        Skills?.Habits.Select(c => c.Skill).ToArray()
        ?? Array.Empty<SkillSummary>();

    /// <summary>
    /// A habit by id, blurbed or not: the detail's own summary once it lands, else its place in
    /// the network. The title header needs the ~blurb metaphor on first paint, before
    /// this habit's own call has finished.
    /// </summary>
    public SkillSummary? Habit(string id)
        => (_details.TryGetValue(id, out var detail) ? detail.Summary : null)
           ?? Skills?.AllSkills.FirstOrDefault(s => s.Id == id);

    // ===================== Screenshot fixture =====================

    /// <summary>
    /// Pins the tab to the committed sample fixtures and switches off every refresh and
    /// polling loop, so the showcase screenshot renders the network deterministically, on any
    /// platform, with no network call.
    /// </summary>
    public void AdoptFixture(
        LearningOverview overview,
        SkillsList skills,
        ServerClient.ScoresResponse scores,
        IReadOnlyDictionary<string, SkillDetailPayload> details)
    {
        // Set first, so any refresh or poll woken by the property changes below already sees the
        // pin and stands down.
        _pinned = true;
        Overview = overview;
        Skills = skills;
        Scores = scores;
        _details.Clear();
        foreach (var (id, detail) in details)
        {
            _details[id] = detail;
        }
        // Never stale while pinned: RefreshIfStaleAsync never reaches the server.
        _fetchedAt = DateTimeOffset.MaxValue;
        Raise(nameof(Details));
    }
}
