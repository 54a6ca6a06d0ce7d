/*
 * Reads and writes four settings under fixed keys in Defaults.Standard; the three boolean flags
 * read as false when nothing is stored. Only the dogfood flag raises DogfoodUpdatesChanged, and
 * only when the stored value actually changes.
 */
using System;

namespace NorneVik.Core;

public static class ServerFlags
{
    private const string DogfoodKey = "flags.dogfoodUpdates";
    private const string ReleaseGraceKey = "flags.releaseGraceMs";
    private const string ArchiveKey = "flags.archiveRecordings";
    private const string DiagnosticsKey = "flags.advancedDiagnostics";

    public static bool DogfoodUpdates => Defaults.Standard.GetBool(DogfoodKey) ?? false;

    public static void Update(bool? dogfoodUpdates)
    {
        // A null argument leaves the setting untouched and raises no event.
        if (dogfoodUpdates is not { } v) return;
        // Compared before Set because DogfoodUpdates reads the store; an unset key counts as
        // false, so passing false then raises no event.
        var changed = v != DogfoodUpdates;
        Defaults.Standard.Set(DogfoodKey, v);
        if (changed) DogfoodUpdatesChanged?.Invoke(v);
    }

    public static int? ReleaseGraceMs => Defaults.Standard.Get<int?>(ReleaseGraceKey);

    public static void UpdateReleaseGrace(int? value)
    {
        // Null removes the key so ReleaseGraceMs reads null again, unlike the boolean updaters,
        // where null changes nothing.
        if (value is { } i) Defaults.Standard.Set(ReleaseGraceKey, i);
        else if (Defaults.Standard.Has(ReleaseGraceKey)) Defaults.Standard.Remove(ReleaseGraceKey);
    }

    public static bool ArchiveRecordings => Defaults.Standard.GetBool(ArchiveKey) ?? false;

    public static void UpdateArchiveRecordings(bool? value)
    {
        if (value is { } v) Defaults.Standard.Set(ArchiveKey, v);
    }

    public static bool AdvancedDiagnostics => Defaults.Standard.GetBool(DiagnosticsKey) ?? false;

    public static void UpdateAdvancedDiagnostics(bool? value)
    {
        if (value is { } v) Defaults.Standard.Set(DiagnosticsKey, v);
    }

    /// <summary>
    /// Handlers receive the newly stored value.
    /// </summary>
    public static event Action<bool>? DogfoodUpdatesChanged;
}
