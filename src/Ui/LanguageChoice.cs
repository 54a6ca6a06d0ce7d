using Avalonia.Controls;
using Avalonia.Threading;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>Choosing the app <see cref="AppLanguage"/> at runtime (a row, a
/// segment or the first-run pick): when the choice needs a restart, the user
/// is asked and consent <see cref="AppReset.Relaunch"/>es now; declining keeps
/// the chosen language staged, complete after the next start.</summary>
public static class LanguageChoice {
    /// <param name="code">The language code to apply.</param>
    /// <param name="owner">The window that holds the dialog, or null.</param>
    public static void Choose(string code, Window? owner = null)
    {
        // Returns at once when the language switch is refused or applies without a restart; only a
        // staged switch that needs a restart reaches the dialog.
        if (!AppLanguage.Choose(code) || !AppLanguage.PendingRestart)
            return;
        // Posted to the UI thread because Choose may be called from any thread, and the dialog is
        // awaited without blocking the caller.
        Dispatcher.UIThread.Post(async () =>
        {
            // Only an accepted alert relaunches. Declining leaves the choice staged, and it takes
            // effect on the next start.
            if (await Alert.ShowAsync(owner, L.T("language.restart.title"),
                    L.T("language.restart.message"),
                    L.T("language.restart.now"), L.T("language.restart.later")))
                AppReset.Relaunch();
        });
    }
}
