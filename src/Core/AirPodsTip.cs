using System.Diagnostics.CodeAnalysis;

namespace NorneVik.Core;

/// <summary>
/// One-time tip pure rules: device-name classification, show eligibility and display cap over explicit clocks
/// and counters, with <see cref="MarkShown"/> as the writer of the two defaults the rules read.
/// </summary>
public static class AirPodsTip
{
    /// <summary>Maximum times the tip is ever surfaced.</summary>
    public const int MaxTimes = 3;

    /// <summary>Minimum time between two tip offers.</summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromDays(1);

    private const string CountKey = "tips.airPods.count";
    private const string LastKey = "tips.airPods.lastShown";

    /// <summary>Whether the raw device name names AirPods (case-insensitive <c>airpods</c> or <c>air pods</c>).</summary>
    public static bool IsAirPods(string? deviceName)
    {
        // A null name becomes an empty string, which matches nothing, so IsDue is false for an
        // unknown device.
        var name = deviceName?.ToLowerInvariant() ?? "";
        return name.Contains("airpods") || name.Contains("air pods");
    }

    /// <summary>Pure eligibility rule with an explicit clock and counter sample; under cap and past the minimum interval since the last offer.</summary>
    public static bool IsDue(string? deviceName, int timesShown, DateTimeOffset? lastShown, DateTimeOffset now) =>
        IsAirPods(deviceName)
        && timesShown < MaxTimes
        && (lastShown is not { } last || now - last >= MinInterval);

    /// <summary>Eligibility against the current defaults and the wall clock (one read of counter and timestamp, then the pure rule).</summary>
    public static bool ShouldShow(string? deviceName) =>
        IsDue(deviceName, Defaults.Standard.Get<int?>(CountKey) ?? 0, LastShown(), DateTimeOffset.Now);

    /// <summary>Increments the cap counter and records the offer time, both as raw scalars under the tip's private keys.</summary>
    public static void MarkShown()
    {
        // The read and the write are separate steps; two calls made at the same moment can both
        // read the same count.
        Defaults.Standard.Set(CountKey, (Defaults.Standard.Get<int?>(CountKey) ?? 0) + 1);
        // Stored in whole Unix seconds, so sub-second precision is dropped; this cannot matter
        // against a one-day interval.
        Defaults.Standard.Set(LastKey, DateTimeOffset.Now.ToUnixTimeSeconds());
    }

    /// <summary>The stored last-offer time, or <c>null</c> when the tip has never been offered.</summary>
    private static DateTimeOffset? LastShown() =>
        Defaults.Standard.Get<long?>(LastKey) is { } seconds
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : null;
}
