using System;
using System.Collections.Generic;
using System.Linq;

namespace NorneVik.Core;

/// <summary>
/// Grace windows for key releases. After a release, a key whose grace is still
/// unexpired gets a short window (<c>WindowMs</c>). What follows a release is
/// classified:
///   · a re-press inside the window while the window was held open — a
///     <b>caught</b> glitch;
///   · a re-press inside the window otherwise — a <b>cut</b>;
///   · a re-press after the window but within <c>NearMissMs</c> — a <b>near miss</b>.
/// Caught glitches and cuts extend the key's grace. The gaps are collected per key
/// and drained into a report for the next push.
/// </summary>
public sealed class ReleaseGrace
{
    /// <summary>The window length while a key's grace is unexpired.</summary>
    public const int WindowMs = 600;

    /// <summary>How long after a release a press still counts as a near miss.</summary>
    public const int NearMissMs = 3000;

    /// <summary>How far a glitch extends a key's grace.</summary>
    public static readonly TimeSpan ExtendBy = TimeSpan.FromHours(1);

    /// <summary>The cap on how far ahead of now a glitch may extend grace.</summary>
    public static readonly TimeSpan MaxAhead = TimeSpan.FromHours(24);

    /// <summary>Where the grace-key state lives.</summary>
    public interface IStore
    {
        double? GetDouble(string key);
        void SetDouble(string key, double value);
    }

    /// <param name="store">where the grace-key state lives.</param>
    /// <param name="pin">a window-length pin; when it returns a value, that value
    /// overrides the computed window.</param>
    public ReleaseGrace(IStore store, Func<int?> pin)
    {
        _store = store;
        _pin = pin;
    }

    private static string StoreKey(string key, string field)
        => $"releaseGrace.{key}.{field}";

    /// <summary>The key's grace expiry, expired or not; <c>null</c> when it never had one.</summary>
    public DateTimeOffset? ExpiresAt(string key)
    {
        double? value = _store.GetDouble(StoreKey(key, "expiresAt"));
        // Zero or negative stored seconds read as no grace at all, the same as a missing value.
        return value is { } seconds and > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(seconds * 1000))
            : null;
    }

    /// <summary>Total glitches recorded for the key.</summary>
    public int GlitchCount(string key) => (int)(_store.GetDouble(StoreKey(key, "glitches")) ?? 0);

    /// <summary>
    /// The window this key gets right now: <c>WindowMs</c> while its grace is
    /// unexpired, <c>0</c> otherwise. A pin overrides all of it.
    /// </summary>
    public int WindowFor(string key, DateTimeOffset now)
    {
        if (_pin() is { } pinned)
        {
            // A negative pin is clamped to 0, meaning no window, and the pin wins even while grace
            // is unexpired.
            return Math.Max(0, pinned);
        }
        return ExpiresAt(key) is { } until && now < until ? WindowMs : 0;
    }

    /// <summary>A re-press inside the window is a glitch: a
    /// <see cref="PressKind.Caught"/> when <c>inWait</c>, a
    /// <see cref="PressKind.Cut"/> otherwise. Past the window but within
    /// <c>NearMissMs</c> it is a near miss; later still, a fresh press.</summary>
    public enum PressKind
    {
        /// <summary>An ordinary press — no glitch evidence.</summary>
        Fresh,

        /// <summary>An in-window press while the window was held open.</summary>
        Caught,

        /// <summary>An in-window press while the window was not held open.</summary>
        Cut,

        /// <summary>A press shortly after the window closed.</summary>
        NearMiss,
    }

    public readonly record struct Press(PressKind Kind, int GapMs = 0)
    {
        public static readonly Press Fresh = new(PressKind.Fresh);
    }

    public Press Pressed(string key, DateTimeOffset now, bool inWait)
    {
        Press verdict = Press.Fresh;
        // Removing the release means each release classifies at most one following press; a second
        // press with no release in between is always Fresh.
        if (_lastRelease.Remove(key, out var releasedAt))
        {
            // Clamped at zero so a clock that stepped backwards yields a gap of 0 rather than a
            // negative one, which would still count as in-window.
            int gapMs = Math.Max(0, (int)Math.Round((now - releasedAt).TotalMilliseconds));
            // Bounds are inclusive: a gap of exactly 600 ms is a glitch, and exactly 3000 ms is a
            // near miss; 3001 ms is Fresh.
            if (gapMs <= WindowMs)
            {
                verdict = new Press(inWait ? PressKind.Caught : PressKind.Cut, gapMs);
                Glitch(key, now);
                Pending(inWait ? _pendingCaught : _pendingCuts, key).Add(gapMs);
            }
            else if (gapMs <= NearMissMs)
            {
                verdict = new Press(PressKind.NearMiss, gapMs);
                Pending(_pendingNearMisses, key).Add(gapMs);
            }
        }
        // The window is computed at press time, so a release reuses the length the press saw even
        // if a glitch in between extended grace; without this a release could get a longer window
        // than the press was judged against.
        _armed[key] = WindowFor(key, now);
        return verdict;
    }

    /// <summary>Records a release and returns the window length armed for it.</summary>
    public int Released(string key, DateTimeOffset now)
    {
        _lastRelease[key] = now;
        // Falls back to computing now when no press was seen for this key, such as a release whose
        // press predates this instance.
        return _armed.TryGetValue(key, out int armed) ? armed : WindowFor(key, now);
    }

    /// <summary>The report for the key's next push — and forgets its pending
    /// gaps.</summary>
    public Report ReportFor(string key, int graceMs)
        => new(key, graceMs,
               Drain(_pendingCaught, key), Drain(_pendingCuts, key), Drain(_pendingNearMisses, key),
               ExpiresAt(key));

    /// <summary>One key's state: its window length, the gaps (ms) of each kind,
    /// and its grace expiry (<c>null</c> when it has none).</summary>
    public sealed record Report(
        string Key,
        int GraceMs,
        IReadOnlyList<int> Caught,
        IReadOnlyList<int> Cuts,
        IReadOnlyList<int> NearMisses,
        DateTimeOffset? ExpiresAt);

    private readonly IStore _store;
    private readonly Func<int?> _pin;
    private readonly Dictionary<string, DateTimeOffset> _lastRelease = new();
    private readonly Dictionary<string, int> _armed = new();
    private readonly Dictionary<string, List<int>> _pendingCaught = new();
    private readonly Dictionary<string, List<int>> _pendingCuts = new();
    private readonly Dictionary<string, List<int>> _pendingNearMisses = new();

    /// <summary>
    /// Creates and stores the list on first use so later adds for the key append to the same list.
    /// </summary>
    private static List<int> Pending(Dictionary<string, List<int>> map, string key)
        => map.TryGetValue(key, out var list) ? list : map[key] = new();

    /// <summary>
    /// Removing the list hands it to the report and clears pending state, so each gap is reported
    /// once; a key with nothing pending gets a shared empty array.
    /// </summary>
    private static IReadOnlyList<int> Drain(Dictionary<string, List<int>> map, string key)
        => map.Remove(key, out var list) ? list : Array.Empty<int>();

    /// <summary>A glitch extends the key's grace by <c>ExtendBy</c> — from its
    /// unexpired expiry, or from <c>now</c> when it has none — capped at
    /// <c>MaxAhead</c> from now, and counts the glitch.</summary>
    private void Glitch(string key, DateTimeOffset now)
    {
        // Extension stacks on an unexpired expiry but restarts from now once it lapsed. Example:
        // expiry 30 min ahead gives 1 h 30 min ahead; expiry 23 h 30 min ahead would give 24 h 30
        // min, capped to 24 h.
        var base_ = ExpiresAt(key) is { } until && until > now ? until : now;
        var extended = Min(base_ + ExtendBy, now + MaxAhead);
        // Stored as fractional Unix seconds; ExpiresAt rounds back to milliseconds, so the round
        // trip keeps millisecond precision.
        _store.SetDouble(StoreKey(key, "expiresAt"), extended.ToUnixTimeMilliseconds() / 1000.0);
        // Read after the expiry write, but the two keys are independent, so the order does not
        // matter for the count.
        _store.SetDouble(StoreKey(key, "glitches"), GlitchCount(key) + 1);
    }

    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;

    /// <summary>The report as push form fields: the key, its window length, each
    /// non-empty gap list as comma separated milliseconds, and the expiry when
    /// present.</summary>
    public static IReadOnlyList<(string, string)> FormFields(Report report)
    {
        var fields = new List<(string, string)>
        {
            ("graceKey", report.Key),
            ("graceMs", report.GraceMs.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        };
        // Empty lists are omitted rather than sent as empty fields.
        if (report.Caught.Count > 0)
        {
            fields.Add(("glitchGapMs", Join(report.Caught)));
        }
        if (report.Cuts.Count > 0)
        {
            fields.Add(("cutGapMs", Join(report.Cuts)));
        }
        if (report.NearMisses.Count > 0)
        {
            fields.Add(("repressGapMs", Join(report.NearMisses)));
        }
        if (report.ExpiresAt is { } until)
        {
            // ISO-8601 UTC with second precision, a literal T and Z.
            fields.Add(("graceExpiresAt", until.UtcDateTime.ToString(
                "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)));
        }
        return fields;
    }

    private static string Join(IReadOnlyList<int> values)
        => string.Join(",", values.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>The production grace store — <c>Defaults.Standard</c>.</summary>
    public sealed class DefaultsStore : IStore
    {
        public static readonly DefaultsStore Shared = new();

        public double? GetDouble(string key) => Defaults.Standard.Get<double?>(key);

        public void SetDouble(string key, double value) => Defaults.Standard.Set(key, value);
    }

    /// <summary>In-process grace state — same contract, no persistence.</summary>
    public sealed class MemoryStore : IStore
    {
        private readonly Dictionary<string, double> _values = new();

        public double? GetDouble(string key) => _values.TryGetValue(key, out var value) ? value : null;

        public void SetDouble(string key, double value) => _values[key] = value;
    }
}
