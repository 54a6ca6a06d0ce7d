using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using NorneVik.Core;
using NorneVik.Ui;
namespace NorneVik.Platform;
public static class TaskbarPresence {
  // A main window is visible (WindowState needn't be Normal — a minimized
  // window is still showing), or the user asked to always keep the icon.
  public static void Apply() {
    if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return;
    // Pill windows don't count as visible windows, so the pill alone never brings the icon back.
    var show = desktop.Windows.Any(w => w.IsVisible && w is not PillWindow) || Settings.Shared.ShowTaskbarIcon;
    foreach (var w in desktop.Windows)
      if (w is PillWindow) w.ShowInTaskbar = false;   // never regardless of setting
      else w.ShowInTaskbar = show;
  }
}
