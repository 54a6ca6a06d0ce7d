using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using NorneVik.Core;
using NorneVik.Ui;

namespace NorneVik.Platform;

/// <summary>
/// The microphone in use, shown as its glyph beside the pointer while a take records — the eyes are on the pointer,
/// not on the pill, when the person wonders which microphone is listening. It follows the pointer from a little below
/// and to the right, so it is never under it and never takes a click; it never takes the focus either, which belongs
/// to the app the words go to. Off when Settings.PointerMic is.
/// </summary>
public sealed class PointerMic
{
    private const double Size = 24;
    /// <summary>Where the glyph sits from the pointer's tip, in device pixels.</summary>
    private static readonly PixelVector Offset = new(18, 22);

    private readonly PillState _state;
    private Window? _window;
    private MicKind? _shownKind;
    private readonly DispatcherTimer _follow = new() { Interval = TimeSpan.FromMilliseconds(16) };

    public PointerMic(PillState state)
    {
        _state = state;
        _follow.Tick += (_, _) => Follow();
    }

    public void Start()
    {
        _state.PropertyChanged += OnChanged;
        Settings.Shared.PropertyChanged += OnChanged;
        Update();
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(PillState.Phase) or nameof(PillState.MicKind) or nameof(Settings.PointerMic))) return;
        // Settings can change from a sync off the UI thread; the window is the UI thread's.
        if (Dispatcher.UIThread.CheckAccess()) Update();
        else Dispatcher.UIThread.Post(Update);
    }

    private bool Wanted => Settings.Shared.PointerMic && _state.Phase.Kind == PillState.Kind.Recording;

    private void Update()
    {
        if (!Wanted)
        {
            _follow.Stop();
            _window?.Hide();
            return;
        }
        var window = _window ??= Build();
        if (_shownKind != _state.MicKind)
        {
            _shownKind = _state.MicKind;
            ((Border)window.Content!).Child = MicKindGlyphs.View(_state.MicKind, Brushes.White, Size, Size, 14);
        }
        Follow();
        if (!window.IsVisible) window.Show();
        _follow.Start();
    }

    private void Follow()
    {
        if (_window is null || !GetCursorPos(out var point)) return;
        _window.Position = new PixelPoint(point.X, point.Y) + Offset;
    }

    private static Window Build() => new()
    {
        SystemDecorations = SystemDecorations.None,
        Topmost = true,
        ShowActivated = false,
        ShowInTaskbar = false,
        CanResize = false,
        Focusable = false,
        SizeToContent = SizeToContent.WidthAndHeight,
        Background = Brushes.Transparent,
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
        Content = new Border
        {
            Width = Size,
            Height = Size,
            CornerRadius = new CornerRadius(Size / 2),
            Background = new SolidColorBrush(Palette.Evergreen),
            IsHitTestVisible = false,
        },
    };

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);
}
