using System.Text;

namespace NorneVik.Core;

/// <summary>
/// Durable, timestamped diagnostics that survive a process exit.
///
/// No third-party framework (CLAUDE.md): the append-only file is the whole
/// implementation, exactly as the Swift original had to do because its
/// DEB-installed binary is started by the packaged app's `bash -lc` pipeline
/// and *every* native logging option — `NSLog`/`os_log` (dropped by the
/// stripped entitlements), `fprintf(stderr)` (lost when the worker
/// restarts), directly overwritten files — lost the trail when the process
/// was killed during shutdown. An open `FileHandle` opened with
/// `O_APPEND`-style positioned writes lands on the filesystem per call
/// regardless of process lifetime.
///
/// Bounded at 2 MB with one rolled-over `.log.1` — enough history for a
/// shutdown investigation without unbounded growth.
///
/// <para>Every line is <c>{local time} {LEVEL} [{category}] {message}</c>,
/// shared WORD FOR WORD with the Linux client (<c>linux/UI/Logging.cs</c>,
/// pinned by the <c>-dump-log-lines</c> harness) — because the standing
/// order is a SIDE-BY-SIDE comparison of the two clients' logs, and a
/// comparison artifact is no use if every line differs in shape. Levels are
/// <c>INFO</c>/<c>NOTE</c>/<c>ERROR</c>, blank-padded to five columns so the
/// messages align; the category is always lowercase plain
/// text — no colour on this path, no dotted-oslog subsystem that would
/// mean something else next to the colour the overlay diagnostics use,
/// though the category strings happen to reuse their names.</para>
/// </summary>
public static class Log
{
    /// <summary>
    /// This is 2 MiB (2 × 1024 × 1024 bytes).
    /// </summary>
    const long MaxBytes = 2_097_152;

    /// <summary>
    /// Gate serialises the rollover check, the append and Tail within this process, so a line is
    /// never written between the size check and the move.
    /// </summary>
    static readonly object Gate = new();

    /// <summary>
    /// Shared with the phased wire's <c>ipc.log</c> (<c>Diag</c>): one log
    /// doctrine, one directory, so the client's three files line up for a
    /// side-by-side read.
    /// </summary>
    static readonly string Path = System.IO.Path.Combine(
        Defaults.DomainDirectory, "nornevik.log");

    /// <summary>
    /// INFO is for routine diagnostics.
    /// </summary>
    public static void Info(string category, string message) => Write("INFO", category, message);

    /// <summary>A settled decision worth keeping — exit paths, workflow states.</summary>
    public static void Notice(string category, string message) => Write("NOTE", category, message);

    /// <summary>Real failures: a worker that died, a snippet that errored, a lost command.</summary>
    public static void Error(string category, string message) => Write("ERROR", category, message);

    /// <summary>
    /// Everything that survived rollover — the newest lines are at the end.
    /// Satisfies the spec's "exposed in a session report".
    /// </summary>
    public static string Tail(int lines = 200)
    {
        try
        {
            lock (Gate)
            {
                if (!File.Exists(Path)) return "";
                var all = File.ReadAllLines(Path);
                // Skip keeps the last `lines` lines. For example, 350 lines with lines=200 skips
                // 150. Math.Max stops a short file from giving a negative skip count.
                return string.Join('\n', all.Skip(Math.Max(0, all.Length - lines)));
            }
        }
        catch (IOException)
        {
            return "";
        }
    }

    static void Write(string level, string category, string message)
    {
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        // `{level,-5}` left-aligns the level in five columns, so "INFO" becomes "INFO " and
        // "ERROR" already fills the width.
        var line = $"{timestamp} {level,-5} [{category}] {message}";
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Defaults.DomainDirectory);
                // The size is checked before the append, so the file can grow past MaxBytes by one
                // line before it rolls.
                if (File.Exists(Path) && new FileInfo(Path).Length > MaxBytes)
                {
                    // Any existing .log.1 is replaced, so at most one older generation is kept.
                    File.Move(Path, Path + ".1", overwrite: true);
                }
                // Only IOException is caught, so other exceptions such as
                // UnauthorizedAccessException still propagate to the caller.
                File.AppendAllText(Path, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch (IOException)
        {
            // Diagnostics are best-effort; never let logging break the app.
        }
    }
}
