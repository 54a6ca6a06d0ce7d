using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorneVik.Core;

/// Building the report the feedback forms send.
public static class FeedbackReport
{
    public enum Kind { Bug, Idea, Other }

    /// The most log lines a report carries.
    public const int LogLines = 200;

    public static string WireValue(this Kind kind) => kind switch { Kind.Bug => "bug", Kind.Idea => "idea", _ => "other" };
    public static string Title(this Kind kind) => kind switch { Kind.Bug => L.T("feedback.kind.bug"), Kind.Idea => L.T("feedback.kind.idea"), _ => L.T("feedback.kind.other") };

    /// The JSON body of a report: the context, the user's text and an optional screenshot.
    public static byte[] Envelope(string surface, Kind kind, string whatsWrong,
        bool includeDiagnostics, byte[]? screenshotJpeg = null, string? page = null,
        bool habitOpen = false, string? log = null)
    {
        var context = Context(surface, kind, includeDiagnostics, page, habitOpen);
        if (includeDiagnostics)
        {
            // A null log means the read did not finish in time, and the status says so instead of
            // the log going missing without a trace.
            if (log != null) context["log"] = log;
            else context["log_status"] = LogStillReading;
        }
        var body = new JsonObject
        {
            ["surface"] = surface,
            ["context"] = context,
            ["whats_wrong"] = whatsWrong.Trim(),
        };
        // An empty screenshot array is left out, as though none had been given.
        if (screenshotJpeg is { Length: > 0 }) body["screenshot"] = Convert.ToBase64String(screenshotJpeg);
        return JsonSerializer.SerializeToUtf8Bytes(body);
    }

    /// The context object. With diagnostics off only the surface, kind, version and platform go.
    public static JsonObject Context(string surface, Kind kind, bool full, string? page = null, bool habitOpen = false)
    {
        var context = new JsonObject
        {
            ["surface"] = surface,
            ["kind"] = kind.WireValue(),
            ["app_version"] = Env.AppVersion,
            ["platform"] = "windows",
        };
        // Everything below depends on settings and device state, and goes only when the user
        // allows diagnostics.
        if (!full) return context;

        var settings = Settings.Shared;
        var session = SessionStore.Shared.State;
        context["build"] = "release";
        context["windows"] = Diagnostics.OsVersion;
        context["install_id"] = Diagnostics.Shared.InstallId;
        context["microphone_permission"] = Platform.MicrophonePermission.Shared.Current.ToString().ToLowerInvariant();
        context["session"] = session.Stage switch
        {
            SessionStore.Stage.SignedOut => "signed_out",
            SessionStore.Stage.NeedsSubscription => "needs_subscription",
            _ => "ready:" + (session.Subscription?.EntitledBy ?? "?"),
        };
        if (page != null) context["page"] = page;
        context["habit_open"] = habitOpen;
        context["languages"] = new JsonArray(settings.PreferredLanguages.Select(l => (JsonNode)l!).ToArray());
        context["formatting"] = FormattingLevelInfo.WireValue(settings.Formatting);
        context["coaching"] = settings.Coaching;
        context["progress_scores"] = settings.ProgressScores;
        context["context_accuracy"] = settings.ContextAccuracy;
        context["dictation_key"] = string.Join(", ", settings.Dictation.Select(s => s.DisplayString));
        // Which microphone delivered, and how it was chosen.
        var resolution = Platform.MicrophoneSelection.Shared;
        // A fallback device is reported as such even when a favourite was ticked.
        context["microphone_chosen"] = resolution.Resolved.IsFallback ? "fallback"
            : resolution.TickedUid == null ? "system_default" : "favourite";
        context["microphone_in_use"] = resolution.Resolved.Device?.Name;
        context["lid_closed"] = Platform.LidState.IsClosed;
        context["advanced_diagnostics"] = ServerFlags.AdvancedDiagnostics;
        context["duck_audio"] = settings.QuietOtherAudio;
        context["pointer_mic"] = settings.PointerMic;
        context["net_takes"] = NetTrace.Shared.Report();
        // Only the most recent history entry is described, and the keys are absent when there is
        // none.
        if (HistoryStore.Shared.Entries.FirstOrDefault() is { } last)
        {
            context["last_text_chars"] = last.Text.Length;
            context["last_duration_s"] = (int)Math.Round(last.Duration);
            context["last_failed"] = last.Failed;
            // The age is truncated to whole seconds.
            context["last_age_s"] = (int)(DateTimeOffset.Now - last.CreatedAt).TotalSeconds;
        }
        return context;
    }

    /// How long a feedback post waits to read the log.
    public static readonly TimeSpan LogWait = TimeSpan.FromSeconds(3);

    /// The status a report carries in place of a log that was not read within LogWait.
    public static string LogStillReading => $"still_reading_after_{(int)LogWait.TotalSeconds}s";

    /// The log read's result if it finished successfully within the wait, otherwise null.
    public static async Task<string?> LogWithinAsync(Task<string> read, TimeSpan wait) =>
        await Task.WhenAny(read, Task.Delay(wait)).ConfigureAwait(false) == read && read.IsCompletedSuccessfully
            ? read.Result : null;

    public static readonly TimeSpan LogWindow = TimeSpan.FromMinutes(15);

    /// The recent part of the last 2000 lines of the log.
    public static string ReadRecentLog() => RecentLog(Log.Tail(2000), DateTime.Now);

    /// The recent part of a log: the lines written within LogWindow of now, at most the last LogLines of them.
    /// Lines without a timestamp go with the line before.
    public static string RecentLog(string log, DateTime now)
    {
        var since = now - LogWindow;
        var kept = new List<string>();
        // Lines before the first timestamp are dropped.
        var current = false;
        foreach (var line in log.Split('\n'))
        {
            // Only a line starting with a 23-character timestamp in this exact format sets whether
            // lines are kept; it decides for the following untimestamped lines as well.
            if (line.Length >= 23 && DateTime.TryParseExact(line[..23], "yyyy-MM-dd HH:mm:ss.fff",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var at))
                current = at >= since;
            // The trailing CR is removed so that logs with CRLF line endings join cleanly with
            // "\n".
            if (current && line.Length > 0) kept.Add(line.TrimEnd('\r'));
        }
        // Within the window, the newest lines are kept, up to LogLines of them.
        return string.Join("\n", kept.TakeLast(LogLines));
    }

    /// The mailto: URI for a report the server would not take, where a mail program is the way out.
    public static Uri MailDraft(Kind kind, string text)
    {
        var system = string.Join("\n", Env.DisplayName + " " + Env.AppVersion, "Windows " + Diagnostics.OsVersion,
            "Install " + Diagnostics.Shared.InstallId);
        var subject = Uri.EscapeDataString(Env.DisplayName + " feedback (" + kind.WireValue() + ")");
        // Both parts are escaped separately so that "&" or "?" in the user's text cannot break the
        // query.
        var body = Uri.EscapeDataString(text + "\n\n—\n" + system);
        return new Uri($"mailto:support@dictation.example?subject={subject}&body={body}");
    }
}
