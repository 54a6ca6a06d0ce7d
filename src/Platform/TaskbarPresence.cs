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
    // Pill windows, and the overlays beside them that never take focus (the pointer's mic, the bar's
    // drag), don't count as visible windows, so the pill alone never brings the icon back.
    static bool IsOverlay(Window w) => w is PillWindow || !w.ShowActivated;
    var show = desktop.Windows.Any(w => w.IsVisible && !IsOverlay(w)) || Settings.Shared.ShowTaskbarIcon;
    foreach (var w in desktop.Windows)
      if (IsOverlay(w)) w.ShowInTaskbar = false;   // never regardless of setting
      else w.ShowInTaskbar = show;
  }
}
