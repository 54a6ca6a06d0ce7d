// Stand-in for NetSparkleUpdater's SparkleUpdater (NetSparkleUpdater is not served here): reads a
// Sparkle RSS appcast, finds the items newer than the running build, downloads and verifies one,
// and starts its installer. It has no UI and no skipped-version store.

using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater;

public sealed class SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier) : IDisposable
{
    private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
    private readonly HttpClient _http = new();
    private readonly object _lock = new();
    private AppCastItem? _downloading;
    private CancellationTokenSource? _downloadCancel;

    public string AppCastUrl { get; set; } = appcastUrl;
    /// <summary>Always null here: this stand-in shows no UI of its own.</summary>
    public IUIFactory? UIFactory { get; set; }
    public UserInteractionMode UserInteractionMode { get; set; } = UserInteractionMode.DownloadNoInstall;
    /// <summary>Passed to the installer when InstallUpdate starts it.</summary>
    public string CustomInstallerArguments { get; set; } = "";
    /// <summary>When true, the installer waits for this process to exit and the app is started
    /// again after it.</summary>
    public bool RelaunchAfterUpdate { get; set; }

    public event UpdateDetectedHandler? UpdateDetected;
    public event CloseApplicationHandler? CloseApplication;
    public event DownloadEvent? DownloadFinished;
    public event DownloadErrorEvent? DownloadHadError;
    public event DownloadEvent? DownloadedFileIsCorrupt;
    public event InstallUpdateFailedHandler? InstallUpdateFailed;

    /// <summary>
    /// Fetches the appcast (unverified, as OnlyVerifySoftwareDownloads allows) and returns the
    /// items above the entry assembly's version, newest first. When there are some, UpdateDetected
    /// is raised and, unless a handler set ProhibitUpdate, the newest is downloaded (never
    /// installed: DownloadNoInstall). Nothing marks versions skipped here, so
    /// <paramref name="ignoreSkippedVersions"/> leaves nothing out.
    /// </summary>
    public async Task<UpdateInfo> CheckForUpdatesQuietly(bool ignoreSkippedVersions = false)
    {
        List<AppCastItem> newer;
        try
        {
            var xml = await _http.GetStringAsync(AppCastUrl);
            var running = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0";
            newer = Parse(xml).Where(i => CompareVersions(i.Version, running) > 0)
                .OrderByDescending(i => i.Version, Comparer<string?>.Create(CompareVersions))
                .ToList();
        }
        catch (Exception)
        {
            return new UpdateInfo(UpdateStatus.CouldNotDetermine, []);
        }
        if (newer.Count == 0) return new UpdateInfo(UpdateStatus.UpdateNotAvailable, newer);

        var args = new UpdateDetectedEventArgs(newer);
        UpdateDetected?.Invoke(this, args);
        if (args.NextAction != NextUpdateAction.ProhibitUpdate)
            _ = InitAndBeginDownload(newer[0]);
        return new UpdateInfo(UpdateStatus.UpdateAvailable, newer);
    }

    /// <summary>Each &lt;item&gt; with an &lt;enclosure url=...&gt;; the version comes from
    /// sparkle:version on the enclosure or, failing that, on the item.</summary>
    private static List<AppCastItem> Parse(string xml) =>
        XDocument.Parse(xml).Descendants("item")
            .Select(item => (item, enc: item.Element("enclosure")))
            .Where(x => x.enc?.Attribute("url") != null)
            .Select(x => new AppCastItem
            {
                Version = (string?)x.enc!.Attribute(Sparkle + "version") ?? (string?)x.item.Element(Sparkle + "version"),
                DownloadLink = (string?)x.enc.Attribute("url"),
                DownloadSignature = (string?)x.enc.Attribute(Sparkle + "edSignature"),
                UpdateSize = long.TryParse((string?)x.enc.Attribute("length"), out var n) ? n : 0,
            })
            .ToList();

    /// <summary>Compares dotted versions part by part on each part's leading digits; missing
    /// parts count as 0, so 1.2 equals 1.2.0.0.</summary>
    private static int CompareVersions(string? a, string? b)
    {
        long[] x = Parts(a), y = Parts(b);
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    private static long[] Parts(string? v) => (v ?? "").Split('.')
        .Select(p => long.TryParse(new string(p.TakeWhile(char.IsAsciiDigit).ToArray()), out var n) ? n : 0)
        .ToArray();

    public bool IsDownloadingItem(AppCastItem item)
    {
        lock (_lock)
            return _downloading != null && _downloading.DownloadLink == item.DownloadLink
                && _downloading.Version == item.Version;
    }

    /// <summary>Stops the download in flight; a cancelled download raises no event.</summary>
    public void CancelFileDownload()
    {
        lock (_lock)
        {
            _downloadCancel?.Cancel();
            _downloadCancel = null;
            _downloading = null;
        }
    }

    /// <summary>
    /// Downloads the item's enclosure to a fresh temp folder, replacing any other download in
    /// flight. Then DownloadFinished, or DownloadedFileIsCorrupt when the length differs from the
    /// feed's or the signature does not verify (the file is deleted), or DownloadHadError.
    /// </summary>
    public async Task InitAndBeginDownload(AppCastItem item)
    {
        CancellationTokenSource cancel;
        lock (_lock)
        {
            if (IsDownloadingItem(item)) return;
            _downloadCancel?.Cancel();
            _downloading = item;
            cancel = _downloadCancel = new CancellationTokenSource();
        }
        string? path = null;
        bool corrupt;
        try
        {
            if (string.IsNullOrEmpty(item.DownloadLink))
                throw new InvalidOperationException("the appcast item has no download link");
            var uri = new Uri(item.DownloadLink);
            var name = Path.GetFileName(uri.LocalPath);
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            path = Path.Combine(dir.FullName, name.Length > 0 ? name : "update.exe");
            using (var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(path);
                await response.Content.CopyToAsync(file, cancel.Token);
            }
            corrupt = (item.UpdateSize > 0 && new FileInfo(path).Length != item.UpdateSize)
                || signatureVerifier.VerifySignatureOfFile(item.DownloadSignature, path) == ValidationResult.Invalid;
        }
        catch (Exception e)
        {
            TryDelete(path);
            if (!EndDownload(cancel) && e is OperationCanceledException) return;
            DownloadHadError?.Invoke(item, path, e);
            return;
        }
        if (!EndDownload(cancel))
        {
            TryDelete(path);
            return;
        }
        if (corrupt)
        {
            TryDelete(path);
            DownloadedFileIsCorrupt?.Invoke(item, path);
        }
        else DownloadFinished?.Invoke(item, path);
    }

    /// <summary>Clears the in-flight state if it is still this download's; false when this
    /// download was cancelled or replaced meanwhile.</summary>
    private bool EndDownload(CancellationTokenSource cancel)
    {
        bool current;
        lock (_lock)
        {
            current = _downloadCancel == cancel;
            if (current)
            {
                _downloadCancel = null;
                _downloading = null;
            }
        }
        cancel.Dispose();
        return current;
    }

    private static void TryDelete(string? path)
    {
        try { if (path != null) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Starts the downloaded installer with CustomInstallerArguments and raises CloseApplication.
    /// With RelaunchAfterUpdate, a hidden PowerShell waits for this process to exit, runs the
    /// installer to its end and starts this executable again. When the installer cannot be
    /// started, InstallUpdateFailed is raised; the app is closed only if a handler returns true.
    /// </summary>
    public Task InstallUpdate(AppCastItem item, string? installPath = null)
    {
        if (installPath == null || !File.Exists(installPath))
            return Failed(InstallUpdateFailureReason.CouldNotFindDownload, installPath);
        try
        {
            Process.Start(RelaunchAfterUpdate
                ? RelaunchingStart(installPath)
                : new ProcessStartInfo(installPath, CustomInstallerArguments) { UseShellExecute = true });
        }
        catch (Exception)
        {
            return Failed(InstallUpdateFailureReason.CouldNotStartInstaller, installPath);
        }
        CloseApplication?.Invoke();
        return Task.CompletedTask;
    }

    private Task Failed(InstallUpdateFailureReason reason, string? path)
    {
        if (InstallUpdateFailed?.Invoke(reason, path) == true) CloseApplication?.Invoke();
        return Task.CompletedTask;
    }

    private ProcessStartInfo RelaunchingStart(string installer)
    {
        static string Q(string s) => "'" + s.Replace("'", "''") + "'";
        var args = string.IsNullOrWhiteSpace(CustomInstallerArguments) ? "" : $" -ArgumentList {Q(CustomInstallerArguments)}";
        var script = $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; "
            + $"Start-Process -FilePath {Q(installer)}{args} -Wait";
        if (Environment.ProcessPath is { } self) script += $"; Start-Process -FilePath {Q(self)}";
        return new ProcessStartInfo("powershell.exe")
        {
            ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-Command", script },
            UseShellExecute = false,
            CreateNoWindow = true,
        };
    }

    public void Dispose()
    {
        CancelFileDownload();
        _http.Dispose();
    }
}
