using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Avalonia.Threading;

namespace NorneVik.Core;

/// <summary>
/// Detects a hung UI thread and releases the machine's shared resources.
///
/// A breadcrumb is written so the next launch can report what could not be
/// sent from the stalled process. If the UI thread recovers, the breadcrumb
/// is rewritten with a recovered outcome and reported instead.
/// </summary>
public sealed class UiThreadWatchdog
{
    public static readonly UiThreadWatchdog Shared = new();

    private static readonly TimeSpan Threshold = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    private readonly object _lock = new();
    /// <summary>
    /// Starting at construction time gives the UI thread a full threshold before its first beat is
    /// due.
    /// </summary>
    private long _lastBeat = Stopwatch.GetTimestamp();
    private bool _started;
    private readonly Dictionary<string, string> _context = [];
    private Uri? _endpoint;
    private Dictionary<string, string> _report = [];

    private UiThreadWatchdog() { }

    public static string BreadcrumbDirectory
    {
        get { return Path.Combine(Defaults.DomainDirectory, "hangs"); }
    }

    public void Start(string installId)
    {
        lock (_lock)
        {
            // A second call returns early, so only one timer and one watchdog thread ever exist.
            if (_started)
            {
                return;
            }
            _started = true;
            _endpoint = new Uri(Env.ServerUrl, "api/v1/diagnostics");
            _report = new Dictionary<string, string>
            {
                ["installId"] = installId,
                ["appVersion"] = Env.AppVersion,
                ["buildType"] = "release",
                ["osVersion"] = Diagnostics.OsVersion,
            };
        }

        // The beat belongs to the UI thread, so it proves the UI thread
        // rather than the process.
        new DispatcherTimer(Interval, DispatcherPriority.Background, (_, _) =>
        {
            lock (_lock)
            {
                _lastBeat = Stopwatch.GetTimestamp();
            }
        }).Start();

        // A background thread cannot keep the process alive once the app exits normally.
        new Thread(Run) { Name = "nornevik.watchdog", IsBackground = true }.Start();
    }

    /// <summary>
    /// Record what is in flight, so a later report says what held the thread
    /// rather than only that it stopped.
    /// </summary>
    public void Note(string key, string? value)
    {
        lock (_lock)
        {
            // A null value is stored as is; the key stays in the map until it is overwritten.
            _context[key] = value!;
        }
    }

    private void Run()
    {
        while (true)
        {
            Thread.Sleep(Interval);
            TimeSpan silence;
            lock (_lock)
            {
                // The silence is measured from a Stopwatch timestamp, so wall-clock changes do not
                // move it.
                silence = Stopwatch.GetElapsedTime(_lastBeat);
            }
            if (silence <= Threshold)
            {
                continue;
            }
            // A second look after one and a half intervals keeps a single late beat from tripping
            // the watchdog.
            Thread.Sleep(Interval * 1.5);
            TimeSpan still;
            Dictionary<string, string> held;
            lock (_lock)
            {
                still = Stopwatch.GetElapsedTime(_lastBeat);
                // The context is copied under the lock so Trip can serialize it while Note keeps
                // writing.
                held = new Dictionary<string, string>(_context);
            }
            // The UI thread beat while we waited; the next interval decides
            // from a fresh threshold.
            if (still <= silence)
            {
                // Any beat during the wait resets the timestamp, so the new silence is shorter
                // than the first reading.
                continue;
            }
            Trip(still, held);
        }
    }

    private void Trip(TimeSpan silence, Dictionary<string, string> context)
    {
        Log.Error("Watchdog", "UI thread unresponsive for " + (int)silence.TotalSeconds + "s — checking recovery before releasing the hook and overlay");

        Dictionary<string, object> fields = new()
        {
            ["secondsUnresponsive"] = (int)silence.TotalSeconds,
            ["trippedAt"] = DateTime.UtcNow.ToString("O"),
            ["outcome"] = "unresponsive",
            ["stackCapture"] = "FailFast; dump collection depends on Windows Error Reporting policy",
        };
        if (context.Count > 0)
        {
            fields["held"] = context;
        }
        string detail = JsonSerializer.Serialize(fields);

        // The name holds whole seconds, so two trips within one second write to the same file.
        string file = Path.Combine(BreadcrumbDirectory, "hang-" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ".json");
        try
        {
            Directory.CreateDirectory(BreadcrumbDirectory);
            File.WriteAllText(file, detail);
        }
        catch (IOException)
        {
            // No breadcrumb means no pickup next launch, which is better than
            // blocking the release that follows.
        }

        WatchdogRecovery.Complete(
            () =>
            {
                lock (_lock)
                {
                    // Recovery means a beat arrived within the threshold, measured at the moment
                    // of the check.
                    return Stopwatch.GetElapsedTime(_lastBeat) < Threshold;
                }
            },
            () =>
            {
                try
                {
                    NorneVik.Platform.AudioDucking.Shared.RestoreNow(TimeSpan.FromSeconds(1));
                }
                catch (Exception)
                {
                    // Restore is best-effort.
                }
            },
            () =>
            {
                if (Send(detail))
                {
                    // The breadcrumb is deleted only after the server accepted the report, so a
                    // failed send leaves it for the next launch.
                    try { File.Delete(file); } catch (IOException) { /* left for the next launch */ }
                }
            },
            () =>
            {
                // The fields dictionary is mutated in place, so later serializations carry the new
                // outcome.
                fields["outcome"] = "recovered";
                string recovered = JsonSerializer.Serialize(fields);
                Log.Info("Watchdog", "UI thread answered again; keeping the app alive");
                // The file is rewritten before sending, so a failed send still leaves a recovered
                // report behind.
                try { File.WriteAllText(file, recovered); } catch (IOException) { /* ignored */ }
                if (Send(recovered))
                {
                    try { File.Delete(file); } catch (IOException) { /* ignored */ }
                }
            },
            () =>
            {
                // The breadcrumb stays for the next launch to report.
                fields["outcome"] = "aborted";
                try
                {
                    // The aborted outcome is written before teardown, since FailFast ends the
                    // process without further cleanup.
                    File.WriteAllText(file, JsonSerializer.Serialize(fields));
                }
                catch (IOException)
                {
                    // No breadcrumb, no pickup — still better than blocking.
                }
                try
                {
                    App.Session?.ReleaseSystemSurfaces();
                }
                catch (Exception)
                {
                    // A failed teardown does not prevent shell termination.
                }
            },
            () => Environment.FailFast("NorneVik UI thread unresponsive for " + (int)silence.TotalSeconds + "s"));
    }

    private bool Send(string detail)
    {
        Uri? endpoint;
        Dictionary<string, string> fields;
        lock (_lock)
        {
            endpoint = _endpoint;
            fields = new Dictionary<string, string>(_report);
        }
        // With no endpoint, Start has not run, so nothing is sent and the breadcrumb is kept.
        if (endpoint == null)
        {
            return false;
        }
        fields["kind"] = "hang";
        fields["detail"] = detail;

        try
        {
            using (HttpClient http = new())
            {
                // A short timeout keeps a stalled server from holding up the release that follows
                // the send.
                http.Timeout = TimeSpan.FromSeconds(3);
                using (StringContent content = new(JsonSerializer.Serialize(fields), Encoding.UTF8, "application/json"))
                using (HttpRequestMessage request = new(HttpMethod.Post, endpoint))
                {
                    request.Content = content;
                    ServerClient.AddClientHeaders(request);
                    // The synchronous Send runs on the watchdog thread, because the UI thread
                    // cannot be relied on here.
                    return http.Send(request).IsSuccessStatusCode;
                }
            }
        }
        catch (Exception)
        {
            // The next launch retries from the breadcrumb.
            return false;
        }
    }
}
