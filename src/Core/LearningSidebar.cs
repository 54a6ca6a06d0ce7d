using System.Collections.Specialized;

namespace NorneVik.Core;

/// <summary>
/// The Learning Sidebar's model. Holds the latest `/sidebar` payload, which
/// both floating presentations — the compact pill popover and
/// the full-size sidebar window — render by observing this
/// singleton.
///
/// With the live overlay transcript removed, the
/// sidebar no longer follows the *live* dictation. It has two refresh sources
/// already on the client, so there is no new polling and no new endpoint call:
///   - after a dictation clip (history-entry-saved) — and only then, not while
///     dictating, so the countable distribution cannot shift under the speaker
///     mid-use. That is the whole point of the sidebar as distinct from the
///     History expand strip. A burst of saves debounces into one
///     fetch.
///   - on sign-in, which is what reveals History at all.
/// </summary>
public sealed class LearningSidebar : Observable
{
    /// <summary>Singleton accessor.</summary>
    public static readonly LearningSidebar Shared = new();

    /// <summary>
    /// The constructor is private so that Shared stays the only instance and every presentation
    /// observes the same payload.
    /// </summary>
    private LearningSidebar() { }

    public LearningSidebarPayload Payload
    {
        get => _payload;
        // SetProperty raises the change notification that the observing views re-render on.
        private set => SetProperty(ref _payload, value);
    }
    LearningSidebarPayload _payload = LearningSidebarPayload.Empty;

    /// <summary>
    /// How long after a committed take the refresh waits. The take's history
    /// save lands a beat before the dictation has scored — the quaternary
    /// insight extraction is asynchronous (src/dictation_score.py) —
    /// so re-reading immediately would render a measure that is
    /// one dictation stale.
    /// </summary>
    public static readonly TimeSpan AfterDictation = TimeSpan.FromSeconds(8);

    /// <summary>
    /// In-flight refresh, cancelled when a newer save supersedes it — so a
    /// burst of saves produces exactly one fetch, and that fetch reads the
    /// newest committed state (each read is the pure fold over what is local
    /// by then).
    /// </summary>
    CancellationTokenSource? _pending;

    bool _started;

    /// <summary>True once fixture data is pinned; refreshes then do nothing.</summary>
    bool _pinnedFixture;

    /// <summary>
    /// The newest committed entry's id. A save is what ADDS an entry; the
    /// one-slot dictation history (history-store.js) *replaces* the single
    /// entry on a later take, so a change that leaves the id in place is a
    /// rewrite of the same take, not a new dictation.
    /// </summary>
    Guid? _newestEntry;

    /// <summary>
    /// The user the shown payload belongs to. `/sidebar` is send-bearer,
    /// so a change of user must drop the previous user's measure before diffing
    /// — otherwise signing out and back in (or into another account) with the
    /// same newest-entry id would skip the refresh and keep the old user's
    /// countable distribution up until the next save.
    /// </summary>
    string? _userId;

    /// <summary>The sidebar turned on: compare-main subscribes it here.</summary>
    public void Start()
    {
        // A second Start would subscribe the handlers twice and trigger a duplicate refresh on
        // every save.
        if (_started) return;
        _started = true;
        // These baselines are seeded before subscribing, so the first change is compared against
        // the state at Start rather than against null.
        _newestEntry = HistoryStore.Shared.Entries.FirstOrDefault()?.Id;
        _userId = SessionStore.Shared.State.User?.Id;
        HistoryStore.Shared.Entries.CollectionChanged += OnHistoryChanged;
        SessionStore.Shared.PropertyChanged += OnSessionChanged;
        Refresh();
    }

    void OnHistoryChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        var newest = HistoryStore.Shared.Entries.FirstOrDefault()?.Id;
        // If the newest id is unchanged, this is a rewrite of the same take or an unrelated
        // collection change, so no refresh is scheduled.
        if (newest == _newestEntry) return;
        _newestEntry = newest;
        // When history is emptied the new id is null. In that case the baseline is updated but no
        // fetch is scheduled.
        if (newest is not null) Refresh(after: AfterDictation);
    }

    void OnSessionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a State change can carry a different user, so other property notifications are
        // ignored.
        if (e.PropertyName != nameof(SessionStore.State)) return;
        var user = SessionStore.Shared.State.User?.Id;
        if (user == _userId) return;
        // The shown payload is the previous user's — drop it before diffing |
        // see `_userId`. Unless fixture data is pinned on purpose.
        _userId = user;
        // The old user's payload is cleared right away rather than left up until the fetch
        // completes.
        if (!_pinnedFixture) Payload = LearningSidebarPayload.Empty;
        Refresh();
    }

    /// <summary>
    /// Re-read `/sidebar` now (or just after `after`), superseding any refresh
    /// already pending. Safe to call freely — it never overlaps itself, the
    /// unmounted state is shown for free (the refresh simply does not run),
    /// and anonymous/offline readers get the empty payload rather than an
    /// error surface.
    /// </summary>
    public void Refresh(TimeSpan? after = null)
    {
        // Cancelling here before swapping in the new source is what collapses a burst of calls
        // into a single load.
        _pending?.Cancel();
        var cts = new CancellationTokenSource();
        _pending = cts;
        // This call is fire-and-forget. LoadAsync swallows fetch failures itself, and
        // LoadAfterAsync turns a cancelled delay into a plain return.
        _ = LoadAfterAsync(after ?? TimeSpan.Zero, cts.Token);
    }

    async Task LoadAfterAsync(TimeSpan delay, CancellationToken token)
    {
        try
        {
            if (delay > TimeSpan.Zero) await Task.Delay(delay, token);
        }
        catch (TaskCanceledException)
        {
            return; // a newer refresh won
        }
        // This check covers a cancellation that lands after the delay finished or when there was
        // no delay, because Task.Delay with zero never throws.
        if (token.IsCancellationRequested) return;
        await LoadAsync(token);
    }

    async Task LoadAsync(CancellationToken token)
    {
        if (_pinnedFixture) return;
        if (!SessionStore.Shared.State.IsSignedIn)
        {
            // Nothing to measure without an identity, and the payload's
            // learner is the session's. Say so rather than leaving the
            // previous user's measure up.
            Payload = LearningSidebarPayload.Empty;
            return;
        }
        LearningSidebarPayload payload;
        try
        {
            payload = await ServerClient.Shared.FetchLearningSidebarAsync();
        }
        catch (Exception ex)
        {
            Log.Info("LearningSidebar", "sidebar unavailable: " + ex.Message);
            payload = LearningSidebarPayload.Empty;
        }
        // This check runs again after the await because a fixture may have been pinned, or a newer
        // refresh started, while the fetch was in flight. Either one means this result must be
        // dropped.
        if (_pinnedFixture || token.IsCancellationRequested) return;
        Payload = payload;
    }

    /// <summary>
    /// Show a specific payload, pinned so refreshes (and profile switches) no
    /// longer replace it. For the screenshot harness's fixture modes
    /// (SCREENSHOT_FIXTURE=sidebar / sidebar-empty / history), which must show
    /// a deterministic measure rather than whatever ~/.nornevik/ happens to
    /// hold.
    /// </summary>
    public void AdoptFixture(bool empty = false, LearningSidebarPayload? payload = null)
    {
        _pinnedFixture = true;
        // The pending load is cancelled so that an in-flight fetch cannot overwrite the fixture.
        _pending?.Cancel();
        Payload = empty ? LearningSidebarPayload.Empty : (payload ?? Fixture);
    }

    /// <summary>
    /// Fixed payload so the sidebar renders with real content in the unmounted
    /// app and under the screenshot harness (the class of UI that
    /// needed an unmount is exactly the class the capture API cannot see).
    /// Mirrors the Swift fixture.
    /// </summary>
    public static LearningSidebarPayload Fixture => new(
        BelowThreshold: false,
        CoachedWords: 5210,
        WorkingOn:
        [
            new LearningSidebarPayload.Working("fx-article", "article", "Articles", "Articles", 4, 9),
            new LearningSidebarPayload.Working("fx-plural", "plural-agreement", "Singular vs plural", "Plural nouns", 2, 5),
            new LearningSidebarPayload.Working("fx-collocation", "collocation", "Word pairings", "Word pairings", 3, 0),
        ],
        FixedHabits:
        [
            new LearningSidebarPayload.Fixed("fx-tense", "tense-form", "Tense forms", "Past tense", 2, "2026-10-01"),
            new LearningSidebarPayload.Fixed("fx-uncountable", "countability", "Countable vs uncountable", "Uncountables", 5, "2026-09-09"),
        ]);
}
