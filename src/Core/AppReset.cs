namespace NorneVik.Core;

/// <summary>
/// Resetting is signing out plus clearing every preference this program has written,
/// then relaunching it as though it had never run.
///
/// It relaunches rather than just deleting and going on because settings are held
/// live in the running process, in <see cref="Defaults"/>.
/// </summary>
public static class AppReset
{
    /// <summary>The title of the reset confirmation, naming the product.</summary>
    public static string ConfirmationTitle => L.T("reset.title %@", Env.DisplayName);

    /// <summary>The confirmation text, which spells the consequence out.</summary>
    public static string ConfirmationBody => L.T("win.reset.message");

    /// <summary>Perform.</summary>
    public static void Perform()
    {
        // The order matters: sign out, then clear, then relaunch.
        SessionStore.Shared.SignOut();
        Defaults.Standard.RemoveAll();
        // Passing resuming: false keeps Relaunch from writing the show-window marker back into the
        // preferences just cleared.
        Relaunch(resuming: false);
    }

    /// <summary>Marks that the next launch must show its window.</summary>
    static readonly string ShowWindowAfterRelaunchKey = "app.showWindowAfterRelaunch";

    /// <summary>Asks the next launch to show its window even if it would otherwise start hidden.</summary>
    public static void MarkShowWindowAfterRelaunch()
    {
        // The marker is stored in Defaults so it outlives this process.
        Defaults.Standard.Set(ShowWindowAfterRelaunchKey, true);
    }

    /// <summary>Consumes the marker so ordinary later hidden launches remain hidden.</summary>
    public static bool TakeShowWindowAfterRelaunch()
    {
        // Only a stored true counts. A missing or false value returns false and removes nothing.
        if (Defaults.Standard.GetBool(ShowWindowAfterRelaunchKey) != true) return false;
        // The marker is removed on the first read, so only one launch sees it.
        Defaults.Standard.Remove(ShowWindowAfterRelaunchKey);
        return true;
    }

    /// <summary>Close the running app, then launch its executable again, exactly as though it had been started afresh.</summary>
    public static void Relaunch() => Relaunch(resuming: true);

    /// <summary>Relaunches the app.</summary>
    /// <remarks>When <paramref name="resuming"/>, the onboarding flow is told about the relaunch and the next launch shows its window; a reset passes <c>false</c>.</remarks>
    public static void Relaunch(bool resuming)
    {
        if (resuming)
        {
            OnboardingFlow.Shared.NoteRelaunch();
            // The marker is written before quitting so the new process can read it.
            Defaults.Standard.Set(ShowWindowAfterRelaunchKey, true);
        }

        var path = Environment.ProcessPath;
        // With no executable path, the method returns before App.Quit, so the app stays running.
        if (path is null) return;

        try
        {
            var pid = Environment.ProcessId;
            // The wait is a fixed two seconds; the pid is only logged. The empty "" is needed
            // because start treats its first quoted argument as a window title. The path is quoted
            // so spaces in it survive.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                // Waits out this process's exit, then starts the executable again.
                Arguments = $"/c timeout /t 2 /nobreak >nul & start \"\" \"{path}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
            });
            Log.Info("Reset", $"Relaunching after {pid} exits");
        }
        catch (Exception error)
        {
            // The reset itself is already done either way - this only decides whether the app comes back.
            Log.Error("Reset", "Couldn't schedule the relaunch: " + error.Message);
        }
        // The app quits whether or not the relaunch could be scheduled.
        App.Quit();
    }
}
