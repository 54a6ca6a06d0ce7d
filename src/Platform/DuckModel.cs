using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorneVik.Core;

namespace NorneVik.Platform;

/// <summary>The brain's tuning values, in one place so a strip-out test points at them.</summary>
internal static class DuckingRules
{
    /// The ducked level, the level already quiet enough to leave alone, how far a read-back may
    /// drift and still be ours, and the ramp shape: 6 steps down, 12 back up, 20 ms apart.
    public const float DuckedVolume = 0.05f;
    /// <summary>
    /// Just above DuckedVolume, so a session we already left at 0.05 is never ducked a second time.
    /// </summary>
    public const float AlreadyQuiet = 0.060000002f;
    /// <summary>
    /// At 0.02, a read-back of 0.06 after writing 0.05 still counts as ours, while a user who moves
    /// it to 0.3 keeps 0.3.
    /// </summary>
    public const float Tolerance = 0.02f;
    public const int DownSteps = 6;
    public const int UpSteps = 12;
    public static readonly TimeSpan StepInterval = TimeSpan.FromMilliseconds(20);
    /// <summary>
    /// Crumb entries older than this are, by their name, too old to trust for recovery.
    /// </summary>
    public static readonly TimeSpan CrumbMaxAge = TimeSpan.FromDays(7);

    /// <summary>
    /// Whether the session belongs to another program, is audible and should be ducked.
    /// `out original` is the volume read at the time, for the restore step to put back.
    /// </summary>
    public static bool ShouldDuck(IDuckableSession s, uint ownPid, string ownName, out float original)
    {
        original = 0;
        // The checks compare typed fields, never the identifier's content.
        if (s.ProcessId == ownPid) return false;
        // Also skips other processes with the same name as this app, for example a second
        // instance.
        if (string.Equals(s.ProcessName, ownName, StringComparison.OrdinalIgnoreCase)) return false;
        if (s.IsSystemSounds || s.IsExpired || s.IsMuted) return false;
        // A session whose volume cannot be read is skipped, because there would be nothing to
        // restore it to.
        if (s.Volume is not { } v || v <= AlreadyQuiet) return false;
        original = v;
        return true;
    }

    /// <summary>
    /// Whether the scalar still has what was written. A user who moves the level mid-take is
    /// keeping that level — restoring our remembered value would undo a change they made.
    /// </summary>
    public static bool StillOurs(float applied, float now) => Math.Abs(now - applied) <= Tolerance;

    /// <summary>The values a ramp from <paramref name="from"/> to <paramref name="to"/> writes,
    /// one per step, ending at <paramref name="to"/>.</summary>
    public static float[] Ramp(float from, float to, int steps) =>
        Enumerable.Range(1, steps).Select(i => from + (to - from) * i / steps).ToArray();
}

/// <summary>
/// One line of the crumb: a session this run ducked, under what identifier, what it read just
/// before, and what was written.
/// </summary>
internal sealed record DuckCrumbEntry(
    [property: JsonPropertyName("identifier")] string Identifier,
    [property: JsonPropertyName("processName")] string ProcessName,
    [property: JsonPropertyName("original")] float Original,
    [property: JsonPropertyName("applied")] float Applied,
    [property: JsonPropertyName("writtenAt")] DateTime WrittenAt);

/// The crumb's disk format — `Json.Options`, the app's one set of serializer options.
internal static class DuckCrumbFile
{
    public static IReadOnlyList<DuckCrumbEntry> Read(string path)
    {
        try
        {
            // An absent file and a file holding JSON null both read as an empty list.
            if (!File.Exists(path)) return [];
            return JsonSerializer.Deserialize<DuckCrumbEntry[]>(File.ReadAllText(path), Json.Options) ?? [];
        }
        catch (Exception)
        {
            // An unreadable crumb is deleted, so the next read does not fail again on the same
            // file.
            Clear(path);
            return [];
        }
    }

    public static void Write(string path, IReadOnlyList<DuckCrumbEntry> entries)
    {
        // An empty list deletes the file instead of writing "[]", so the file existing means there
        // is something to recover.
        if (entries.Count == 0)
        {
            Clear(path);
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            // Written to a temporary file, flushed to disk and then moved over the target, so a
            // crash leaves either the old crumb or the new one, never half of one.
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, entries, Json.Options);
                stream.Flush(true);
            }
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("Ducking", "Couldn't write the ducking crumb: " + ex.Message);
        }
    }

    public static void Clear(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Absent is the state asked for.
        }
    }
}
