using System;
using System.Linq;
using Avalonia.Threading;
using NorneVik.Core;

namespace NorneVik.Platform;

/// <summary>
/// The session's view of the keyboard and mouse hook. <see cref="HookCore"/> raises its events on its own thread, which
/// must get back to its message loop at once; this hands each one to the UI thread, where the session runs. Capture
/// outcomes go the same way to <see cref="ShortcutCapture"/>, which the hook is attached to here.
/// </summary>
public sealed class HotkeyMonitor
{
    public HookCore Core { get; } = new();

    /// <summary>Runs on the UI thread, with the shortcut that fired where one applies.</summary>
    public Action<HotkeyEvent, Shortcut?>? OnEvent;

    private bool _interceptArrows;
    private bool _interceptEscape;

    public HotkeyMonitor()
    {
        Core.OnShortcutEvent = (e, shortcut) =>
        {
            // The press is timed from the hook thread, so the latency report includes the hop to the UI thread.
            if (e == HotkeyEvent.DictateDown) PressLatency.Pressed();
            Dispatcher.UIThread.Post(() => OnEvent?.Invoke(e, shortcut), DispatcherPriority.Input);
        };
        Core.OnCaptureOutcome = outcome => Dispatcher.UIThread.Post(() => ShortcutCapture.Shared.Receive(outcome));
        ShortcutCapture.Shared.Attach(Core);
    }

    /// <summary>Up and Down are taken from the app only while a card wants them.</summary>
    public bool ShouldInterceptArrows
    {
        get => _interceptArrows;
        set { _interceptArrows = value; Core.SetInterceptArrows(value); }
    }

    /// <summary>Esc is taken from the app only while a take is in flight.</summary>
    public bool ShouldInterceptEscape
    {
        get => _interceptEscape;
        set { _interceptEscape = value; Core.SetInterceptEscape(value); }
    }

    public HotkeyBindings Bindings
    {
        set => Core.SetBindings(value);
    }

    /// <summary>Installs the hooks on their own thread; false when Windows refused the keyboard hook.</summary>
    public bool Start() => Core.Install();

    public void Stop() => Core.Uninstall();

    /// <summary>
    /// Whether a dictate shortcut the hook believes held is physically down right now, read from the key state rather
    /// than from hook events — a release the hook never saw leaves it believing a hold that has ended. Null when the hook
    /// believes none held, so there is nothing to check.
    /// </summary>
    public bool? IsDictatePhysicallyHeld()
    {
        var believed = Core.BelievedHeldDictation();
        if (believed.Count == 0) return null;
        return believed.Any(IsDown);
    }

    /// <summary>A shortcut is held while its keys or button are down; the modifiers of a key or mouse chord only
    /// qualify its press.</summary>
    private static bool IsDown(Shortcut shortcut) => shortcut switch
    {
        Shortcut.ModifierChord chord => chord.Codes.Count > 0 && chord.Codes.All(IsKeyDown),
        Shortcut.Key key => IsKeyDown(key.Code),
        Shortcut.MouseButton button => IsKeyDown(MouseVk(button.Button)),
        Shortcut.MouseChord { Code: { } code } => IsKeyDown(code),
        Shortcut.MouseChord chord => IsKeyDown(MouseVk(chord.Button)),
        _ => false,
    };

    /// <summary>The virtual key of a hook button index: 0 left, 1 right, 2 middle, 3 and 4 the X buttons.</summary>
    private static ushort MouseVk(int button) => button switch
    {
        0 => 0x01,  // VK_LBUTTON
        1 => 0x02,  // VK_RBUTTON
        2 => 0x04,  // VK_MBUTTON
        3 => 0x05,  // VK_XBUTTON1
        _ => 0x06,  // VK_XBUTTON2
    };

    /// <summary>The high bit of GetAsyncKeyState is set while the key is down.</summary>
    private static bool IsKeyDown(ushort vk) => (HookCore.Interop.GetAsyncKeyState(vk) & 0x8000) != 0;
}
