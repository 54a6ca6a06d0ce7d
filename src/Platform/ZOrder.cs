using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace NorneVik.Platform;

/// <summary>
/// Keeps a topmost window above windows that come up over it. A topmost
/// window stays above every non-topmost window, so what is left to do is to
/// put ours back when something non-topmost has come up over it.
/// </summary>
public static class ZOrder
{
    private static readonly nint HWND_TOPMOST = new(-1);
    private const uint GW_HWNDPREV = 3;
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TOPMOST = 0x8;
    private const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_NOOWNERZORDER = 0x200;

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hWnd, uint cmd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hWnd, int index);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// Whether a window is buried: some visible window above it that is not
    /// topmost. Another topmost window above it does not count. Pure.
    /// </summary>
    public static bool IsBuried(IEnumerable<(bool Visible, bool Topmost)> above)
        => above.Any(w => w.Visible && !w.Topmost);

    /// <summary>
    /// Whether a window should be raised: never while the foreground is
    /// fullscreen; otherwise when the foreground has changed, or when it
    /// has not and the window is buried. The probe is only asked when the
    /// foreground did not change. Pure.
    /// </summary>
    public static bool ShouldRaise(bool frontChanged, bool frontIsFullScreen, Func<bool> buried)
        => !frontIsFullScreen && (frontChanged || buried());

    /// <summary>
    /// Every window above this one in the z order, nearest first: whether
    /// it is visible, and whether it is a visible topmost window.
    /// </summary>
    public static IEnumerable<(bool Visible, bool Topmost)> Above(nint window)
    {
        var current = window;
        // The 1024 cap bounds the walk if the z order keeps changing during enumeration.
        for (var i = 0; i < 1024; i++)
        {
            current = GetWindow(current, GW_HWNDPREV);
            if (current == nint.Zero) yield break;
            var visible = IsWindowVisible(current);
            // GWL_EXSTYLE holds the extended style bits; WS_EX_TOPMOST marks topmost windows. An
            // invisible window is never counted as topmost.
            yield return (visible, visible && (GetWindowLongPtr(current, GWL_EXSTYLE).ToInt64() & WS_EX_TOPMOST) != 0);
        }
    }

    public static bool IsBuried(nint window)
        => window != nint.Zero && IsBuried(Above(window));

    /// <summary>
    /// Puts the window at the top of the topmost band without moving,
    /// sizing or activating it.
    /// </summary>
    public static void Raise(nint window)
    {
        if (window == nint.Zero) return;
        // With HWND_TOPMOST this moves the window to the top of the topmost band. NOOWNERZORDER
        // leaves owner windows where they are, and NOACTIVATE keeps focus where it is.
        SetWindowPos(window, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
    }
}
