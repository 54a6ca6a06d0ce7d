/*
 * Loads app.ico from beside the executable on the first call and caches the result; a missing or
 * unreadable file caches null.
 */
using Avalonia.Controls;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// Loads the multi-size .ico once, for use as every window's title-bar icon.
/// </summary>
public static class AppIcon
{
    private static WindowIcon? _icon;
    private static bool _tried;

    public static WindowIcon? Load()
    {
        if (_tried) return _icon;
        // Set before the attempt, so a failed load is never retried or logged twice.
        _tried = true;
        var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        try
        {
            if (System.IO.File.Exists(path))
                _icon = new WindowIcon(path);
            else
                Log.Error("App", "Missing Assets/app.ico — run scripts/make-icons.ps1");
        }
        catch (Exception ex)
        {
            Log.Error("App", $"Couldn't load the app icon: {ex.Message}");
        }
        return _icon;
    }
}
