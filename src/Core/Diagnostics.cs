using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using NorneVik.Platform;

namespace NorneVik.Core;

/// <summary>
/// Uploads anonymous crash, hang, launch and audio-start reports. Each carries a random install id, the app version, the OS version and a JSON detail.
/// </summary>
public sealed class Diagnostics
{
    public static readonly Diagnostics Shared = new();

    private const string InstallIdKey = "diagnostics.installId";
    private const int MaxDetailLength = 200_000;

    /// <summary>The OS version, e.g. "Windows 10.0.26200.0" (capped at 32 characters).</summary>
    public static string OsVersion
    {
        get
        {
            var s = $"Windows {Environment.OSVersion.Version}";
            // Only the 32-character cap is enforced; longer values are truncated, not rejected.
            return s.Length > 32 ? s[..32] : s;
        }
    }

    private Diagnostics()
    {
    }

    /// <summary>A random per-install id: no Windows identity of any kind leaves the machine.</summary>
    public string InstallId
        => Defaults.Standard.GetString(InstallIdKey) is { } existing
            ? existing
            : StoreAndReturn();

    private string StoreAndReturn()
    {
        var fresh = Guid.NewGuid().ToString();
        Defaults.Standard.Set(InstallIdKey, fresh);
        return fresh;
    }

    public void StartObservingCrashes()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Non-Exception throw objects are not reported.
            if (e.ExceptionObject is not Exception exception) return;
            Log.Error("Crash", $"{exception.GetType().FullName}: {exception.Message}\n{exception.StackTrace}");
            // The process is about to die: give the upload a few seconds. Fire-and-forget if it takes longer.
            Task.Run(() => Upload("crash", Describe(exception, "unhandled"))).Wait(TimeSpan.FromSeconds(5));
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            _ = Upload("crash", Describe(e.Exception, "unobserved-task"));
            // Marking it observed stops the runtime's unobserved-exception escalation after it has
            // been reported.
            e.SetObserved();
        };
    }

    // The exception chain with each stack trace, plus the tail of the log.
    private static string Describe(Exception exception, string origin)
    {
        var chain = new List<object>();
        for (Exception? e = exception; e != null; e = e.InnerException)
        {
            chain.Add(new { type = e.GetType().FullName, message = e.Message, stack = e.StackTrace });
        }
        // Only the last 60 log lines are included, keeping the report small.
        return JsonSerializer.Serialize(new { crash = origin, exceptions = chain, log = Log.Tail(60) });
    }

    public async Task ReportLaunchHealthAsync()
    {
        var details = JsonSerializer.Serialize(new
        {
            microphonePermission = MicrophonePermission.Shared.Current.ToString(),
            globalHotkeyStatus = "notApplicable",
            hookInstalled = App.Session?.IsHookInstalled ?? false,
            microphoneCount = SafeMicrophoneCount(),
            launchesOnLogin = LaunchAtLogin.IsEnabled,
            osVersion = OsVersion,
            architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString()
        });
        await Upload("launch", details);
    }

    private static int SafeMicrophoneCount()
    {
        try
        {
            return Microphones.InputDevices().Count;
        }
        catch (Exception)
        {
            // -1 marks a device enumeration that threw, as distinct from a machine with no
            // microphones.
            return -1;
        }
    }

    /// <summary>
    /// Report that audio capture could not be started in one or more modes.
    /// </summary>
    /// <param name="failures">The ladder's failures as (mode, reason) pairs.</param>
    /// <param name="recovered">The mode that worked instead, or "none".</param>
    public void ReportAudioStartFailure(IReadOnlyList<(string Mode, string Reason)> failures, string recovered)
    {
        var details = JsonSerializer.Serialize(new
        {
            unterminated = true,
            origin = "audio-start",
            failures = failures.Select(f => new { mode = f.Mode, reason = f.Reason }).ToArray(),
            recovered,
            favouriteCount = Settings.Shared.FavouriteMicrophones.Count,
            microphoneCount = SafeMicrophoneCount()
        });
        // Fire-and-forget, like a crash report.
        _ = Upload("exception", details);
    }

    /// <summary>Send any hang breadcrumbs left behind by earlier runs.</summary>
    public async Task ReportPendingHangsAsync()
    {
        var directory = UiThreadWatchdog.BreadcrumbDirectory;
        if (!Directory.Exists(directory)) return;
        foreach (var file in Directory.EnumerateFiles(directory, "hang-*.json"))
        {
            try
            {
                var detail = await File.ReadAllTextAsync(file);
                await Upload("hang", detail);
                // The file is deleted only after the upload call returns, so a breadcrumb whose
                // read or delete throws is kept for the next launch.
                File.Delete(file);
            }
            catch (Exception ex)
            {
                Log.Error("Diagnostics", "Couldn't send a hang report: " + ex.Message);
            }
        }
    }

    private async Task Upload(string kind, string detail)
    {
        try
        {
            // Cut to 200,000 characters; a truncated detail may no longer be valid JSON.
            if (detail.Length > MaxDetailLength) detail = detail[..MaxDetailLength];
            await ServerClient.Shared.ReportDiagnosticAsync(InstallId, kind, Env.AppVersion, "release", OsVersion, detail);
        }
        catch (Exception)
        {
            // Reports lost to a network failure are simply lost.
        }
    }
}
