using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using NorneVik.Core;
using NorneVik.Platform;

namespace NorneVik.Ui;

/// <summary>
/// The overlay window the pill lives in: borderless, topmost, transparent, never in the taskbar
/// and never taking focus from the app being dictated into — a tool window at the bottom of the
/// screen holding <see cref="PillStage"/>. Its window region follows the stage's shapes, so a click
/// anywhere else lands in the app underneath; the pointer's distance from the bar is read by
/// polling, since the pointer is mostly somewhere the window cannot see.
/// </summary>
public sealed class PillWindow : Window
{
    readonly PillState _state;
    readonly PillStage _stage;
    readonly DispatcherTimer _poll;
    nint _hwnd, _front;
    bool _resident, _typing, _fading, _regionQueued, _fullScreen;
    string? _regionKey;
    BarPresence _presence = new(true, null);
    Point? _pressedAt;
    (Window Window, SpotlightShade Shade, Control Mark)? _carry;
    Dictionary<BarAnchor, Point> _places = new();
    double _placeRadius;
    BarAnchor? _carryTarget;

    public PillWindow(PillState state)
    {
        _state = state;
        _stage = new PillStage(state);
        Content = _stage;
        Title = Env.DisplayName;
        SystemDecorations = SystemDecorations.None;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        CanResize = false;
        Background = Brushes.Transparent;
        TransparencyLevelHint = PillMaterial.Hint();

        // Nothing of the session shows until it is asked for.
        state.IsSessionShown = false;
        state.BarAnchor = Settings.Shared.BarAnchor;

        _stage.ShapesChanged += QueueRegion;
        // A click is refused the activation outright too: not every host reads WS_EX_NOACTIVATE on a click.
        Win32Properties.AddWndProcHookCallback(this, (nint _, uint message, nint _, nint _, ref bool handled) =>
            (handled = message == WM_MOUSEACTIVATE && !_typing) ? MA_NOACTIVATE : 0);
        Opened += (_, _) =>
        {
            _hwnd = TryGetPlatformHandle()?.Handle ?? 0;
            SetNoActivate(_hwnd, !_typing);
            Restyle();
            _regionKey = null;
            UpdateRegion();
        };
        ActualThemeVariantChanged += (_, _) => Restyle();
        Settings.Shared.PropertyChanged += OnSettings;
        _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.1) };
        _poll.Tick += (_, _) => Tick();
        _poll.Start();
        // The bar is carried to another place by a press on it that travels; a click stays a click.
        AddHandler(PointerPressedEvent, OnCarryPressed, RoutingStrategies.Tunnel);
        AddHandler(PointerMovedEvent, OnCarryMoved, RoutingStrategies.Tunnel);
        AddHandler(PointerReleasedEvent, OnCarryReleased, RoutingStrategies.Tunnel);
        PointerCaptureLost += (_, _) => EndCarry(BarDrag.EndingFor(_carryTarget, _state.BarAnchor, true));
        SyncPresence();
    }

    /// <summary>Whether the bar and the coach's cards may show: not over a full-screen app, not while hidden for a while.</summary>
    public bool ShowsChrome => _presence.ShowsChrome;

    /// <summary>The last app other than this one that was in front — where a paste from the pill goes.</summary>
    public ForegroundApp.Snapshot? LastOtherApp { get; private set; }

    /// <summary>Shows the session on the pill, bringing the window up over everything without activating it.</summary>
    public void ShowPill()
    {
        _fading = false;
        _stage.Opacity = 1;
        _state.IsSessionShown = true;
        Place();
        SyncVisibility();
        if (_hwnd != 0) ZOrder.Raise(_hwnd);
    }

    /// <summary>Ends the session's showing; the window stays only for a resident bar.</summary>
    public void HidePill()
    {
        if (_typing) EndTyping();
        _fading = false;
        _stage.Opacity = 1;
        _state.IsSessionShown = false;
        _state.IsPointerOver = false;
        SyncVisibility();
    }

    /// <summary>
    /// Lets what is showing fade rather than vanish. Over a resident bar the surface glides back
    /// into the bar instead, since fading the window would take the bar with it.
    /// </summary>
    public void FadeOut()
    {
        if (_state.BarResident || !IsVisible) { HidePill(); return; }
        _fading = true;
        var start = PillState.Clock.Now;
        DispatcherTimer.Run(() =>
        {
            if (!_fading) return false;
            var t = (PillState.Clock.Now - start) / 0.35;
            if (t < 1) { _stage.Opacity = 1 - FloatBar.Ease(t); return true; }
            HidePill();
            return false;
        }, TimeSpan.FromMilliseconds(16));
    }

    /// <summary>From now on the bar stays on screen between sessions, as far as <see cref="ShowsChrome"/> allows.</summary>
    public void StartResidency()
    {
        _resident = true;
        SyncPresence();
    }

    /// <summary>The composer wants the keyboard: the window may be activated until <see cref="EndTyping"/>.</summary>
    public void BeginTyping()
    {
        _typing = true;
        SetNoActivate(_hwnd, false);
        Activate();
    }

    /// <summary>Typing is over: the window stops taking focus and hands it back to the app it came from.</summary>
    public void EndTyping()
    {
        if (!_typing) return;
        _typing = false;
        SetNoActivate(_hwnd, true);
        if (LastOtherApp is { } app && app.Window != 0) SetForegroundWindow(app.Window);
    }

    void Restyle()
    {
        PillMaterial.IsTranslucent = !PillMaterial.ForcedOpaque && PillMaterial.UserAllowsTransparency()
            && PillMaterial.IsTransparentSurface(ActualTransparencyLevel);
        _stage.Restyle();
    }

    void OnSettings(object? sender, PropertyChangedEventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        if (e.PropertyName == nameof(Settings.BarAnchor))
        {
            _state.BarAnchor = Settings.Shared.BarAnchor;
            Place();
        }
        else if (e.PropertyName == nameof(Settings.BarHiddenUntil)) SyncPresence();
    });

    void OnCarryPressed(object? sender, PointerPressedEventArgs e)
    {
        var p = e.GetPosition(this);
        _pressedAt = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && _state.BarResident
            && _state.Surface.AnswersBarPointer && _stage.SurfaceFrame.Contains(p) ? p : null;
    }

    void OnCarryMoved(object? sender, PointerEventArgs e)
    {
        var p = e.GetPosition(this);
        if (_carry is null && _pressedAt is { } start && BarDrag.IsDrag(start, p)) BeginCarry(e);
        if (_carry is not { } carry) return;
        // The mark hangs beside the pointer; the place it is nearest, within range, is the target.
        var at = carry.Window.PointToClient(this.PointToScreen(p)) + BarDrag.MarkOffset;
        Canvas.SetLeft(carry.Mark, at.X);
        Canvas.SetTop(carry.Mark, at.Y);
        _carryTarget = BarDrag.Target(at + new Vector(BarDrag.MarkSize, BarDrag.MarkSize) / 2, _places, _placeRadius, _carryTarget);
        Light(carry.Shade, BarDrag.Lights(_carryTarget, _placeRadius));
        e.Handled = true;
    }

    void OnCarryReleased(object? sender, PointerReleasedEventArgs e)
    {
        _pressedAt = null;
        if (_carry is null) return;
        // Handled, so the button the press began on does not take the release as its click.
        e.Handled = true;
        EndCarry(BarDrag.EndingFor(_carryTarget, _state.BarAnchor, false));
    }

    /// <summary>
    /// The press has become a carry: a dim over the bar's screen in a window of its own (the pill
    /// window keeps its size), lit at the three places the bar can stand, and the mark to carry.
    /// </summary>
    void BeginCarry(PointerEventArgs e)
    {
        _pressedAt = null;
        if ((Screens.ScreenFromWindow(this) ?? Screens.Primary) is not { } screen) return;
        var (work, scale, glass) = (screen.WorkingArea, screen.Scaling, _stage.SurfaceFrame);
        // Each place is where the glass would stand with the window pinned for that anchor, as Place pins it.
        _places = Enum.GetValues<BarAnchor>().ToDictionary(a => a, a =>
        {
            var placed = PillPlacement.Place(work, scale, new Size(PillMetrics.PanelWidth, PillMetrics.PanelHeight), 0, a);
            var layout = new BarLayout(a, placed.Size, PillMetrics.StageBottom);
            return new Point((placed.Position.X - work.X) / scale + layout.Point.X + (0.5 - layout.Pull) * glass.Width,
                (placed.Position.Y - work.Y) / scale + glass.Center.Y);
        });
        _placeRadius = Math.Max(BarDrag.MinRadius, glass.Width / 2);
        _carryTarget = null;
        var shade = new SpotlightShade();
        var mark = new CarriedMark { Width = BarDrag.MarkSize, Height = BarDrag.MarkSize };
        var window = new Window
        {
            Title = Env.DisplayName, SystemDecorations = SystemDecorations.None, WindowStartupLocation = WindowStartupLocation.Manual,
            Topmost = true, ShowActivated = false, ShowInTaskbar = false, CanResize = false,
            Background = Brushes.Transparent, TransparencyLevelHint = PillMaterial.Hint(),
            Position = work.Position, Width = work.Width / scale, Height = work.Height / scale,
            Content = new Panel { IsHitTestVisible = false, Children = { shade, new Canvas { Children = { mark } } } },
        };
        window.Opened += (_, _) =>
        {
            if (window.TryGetPlatformHandle()?.Handle is { } h) SetNoActivate(h, true);
        };
        _carry = (window, shade, mark);
        window.Show();
        // Held here, the pointer keeps reporting wherever it goes, off the window's region too.
        e.Pointer.Capture(this);
    }

    void Light(SpotlightShade shade, Dictionary<BarAnchor, BarDrag.Light> lights)
    {
        shade.Lights = _places.Select(p => (p.Value, lights[p.Key])).ToArray();
        shade.InvalidateVisual();
    }

    /// <summary>
    /// The carry is over: a landing moves the bar and keeps its new place lit a moment while the
    /// bar settles there; staying or going back just folds the dim away.
    /// </summary>
    void EndCarry(BarDrag.Ending ending)
    {
        if (_carry is not { } carry) return;
        _carry = null;
        carry.Mark.IsVisible = false;
        var hold = 0.0;
        if (ending is BarDrag.Ending.Land land)
        {
            Settings.Shared.BarAnchor = land.Anchor;
            Light(carry.Shade, BarDrag.Lights(null, _placeRadius, land.Anchor));
            hold = BarDrag.HoldAfterLanding;
        }
        var start = PillState.Clock.Now + hold;
        DispatcherTimer.Run(() =>
        {
            var t = (PillState.Clock.Now - start) / BarDrag.FoldDuration;
            if (t < 1) { carry.Shade.Opacity = 1 - Math.Clamp(t, 0, 1); return true; }
            carry.Window.Close();
            return false;
        }, TimeSpan.FromMilliseconds(16));
    }

    /// <summary>The bar's mark as it is carried: a glass disc with the mark on it.</summary>
    sealed class CarriedMark : Control
    {
        public override void Render(DrawingContext context)
        {
            var round = new RoundedRect(new Rect(Bounds.Size), Bounds.Height / 2);
            context.DrawRectangle(PillMaterial.GlassFill, PillMaterial.Hairline, round, PillMaterial.Glass);
            BarGlyphs.DrawMark(context, new Rect(Bounds.Size));
        }
    }

    /// <summary>
    /// Whether the bar shows now: residency, less a pending hide and a full-screen app in front.
    /// While the bar is hidden by hand, a session says until when.
    /// </summary>
    void SyncPresence()
    {
        _presence = BarPresence.Derive(Settings.Shared.BarHiddenUntil, DateTimeOffset.Now, _fullScreen);
        _state.ChromeSuppressed = !_presence.ShowsChrome;
        _state.HiddenNotice = _presence.HiddenUntil;
        _state.BarResident = _resident && _presence.ShowsChrome;
        if (!_state.BarResident) _state.RestBar();
        SyncVisibility();
    }

    void SyncVisibility()
    {
        var wanted = _state.IsSessionShown || _state.BarResident;
        if (wanted && !IsVisible)
        {
            Place();
            Show();
            if (_hwnd != 0) ZOrder.Raise(_hwnd);
        }
        else if (!wanted && IsVisible && !_fading) Hide();
    }

    /// <summary>The panel, on the screen under the pointer, pinned to the bottom of its work area on the bar's side.</summary>
    void Place()
    {
        var pointer = GetCursorPos(out var p) ? new PixelPoint(p.X, p.Y) : default;
        if ((Screens.ScreenFromPoint(pointer) ?? Screens.Primary) is not { } screen) return;
        var placed = PillPlacement.Place(screen.WorkingArea, screen.Scaling,
            new Size(PillMetrics.PanelWidth, PillMetrics.PanelHeight), 0, _state.BarAnchor);
        if (Width != placed.Size.Width) Width = placed.Size.Width;
        if (Height != placed.Size.Height) Height = placed.Size.Height;
        if (Position != placed.Position) Position = placed.Position;
    }

    /// <summary>
    /// One reading of the desktop: what is in front (and whether it fills its screen), which keeps
    /// the window on top and the bar's presence current; then, while shown, where the pointer is,
    /// which drives the bar's stage, the pill's hover and the message's detail.
    /// </summary>
    void Tick()
    {
        var now = PillState.Clock.Now;
        var front = ForegroundApp.Window();
        var changed = front != _front;
        _front = front;
        if (changed && front != 0 && ForegroundApp.Current() is { } app && app.ProcessId != (uint)Environment.ProcessId)
            LastOtherApp = app;
        var full = IsFullScreen(front);
        if (full != _fullScreen || _presence.HiddenUntil is { } until && until <= DateTimeOffset.Now)
        {
            _fullScreen = full;
            SyncPresence();
        }
        if (!IsVisible)
        {
            _poll.Interval = TimeSpan.FromSeconds(0.5);
            return;
        }
        if (_hwnd != 0 && ZOrder.ShouldRaise(changed, full, () => ZOrder.IsBuried(_hwnd))) ZOrder.Raise(_hwnd);
        if (GetCursorPos(out var p))
        {
            var local = this.PointToClient(new PixelPoint(p.X, p.Y));
            if (_state.BarResident && _state.Surface.AnswersBarPointer)
            {
                _state.BarModel.Update(local, _stage.Layout.Center, now, _stage.CardRect, _stage.Layout);
                _state.PublishBar(now);
            }
            var over = _state.IsSessionShown && _stage.SessionOver(local, false);
            if (_state.IsPointerOver != over) _state.IsPointerOver = over;
            _stage.UpdatePillHover(local, now);
            _stage.UpdateMessageHover(local, now);
        }
        // The bar sets its own pace by the pointer's distance; a session on screen needs the hover clocks' pace.
        var pace = _state.IsSessionShown ? Math.Min(_state.BarModel.PollInterval, FloatBar.MediumPoll) : _state.BarModel.PollInterval;
        _poll.Interval = TimeSpan.FromSeconds(pace);
    }

    /// <summary>The stage's shapes changed: the window's region follows once per frame at most.</summary>
    void QueueRegion()
    {
        if (_regionQueued) return;
        _regionQueued = true;
        Dispatcher.UIThread.Post(() => { _regionQueued = false; UpdateRegion(); }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Clips the window to the stage's shapes, each grown by its shadow's reach so no shadow is cut:
    /// only there does the window take a click; everywhere else the click reaches the app below.
    /// </summary>
    void UpdateRegion()
    {
        if (_hwnd == 0) return;
        var scale = RenderScaling;
        var shapes = _stage.RegionShapes().Select(s =>
        {
            var (r, radius, reach) = s;
            return (L: (int)Math.Floor((r.X - reach.Left) * scale), T: (int)Math.Floor((r.Y - reach.Top) * scale),
                R: (int)Math.Ceiling((r.Right + reach.Right) * scale), B: (int)Math.Ceiling((r.Bottom + reach.Bottom) * scale),
                D: (int)Math.Round(2 * (radius + reach.Left) * scale));
        }).ToArray();
        var key = string.Join(";", shapes);
        if (key == _regionKey) return;
        _regionKey = key;
        var region = CreateRectRgn(0, 0, 0, 0);
        foreach (var s in shapes)
        {
            var one = CreateRoundRectRgn(s.L, s.T, s.R + 1, s.B + 1, s.D, s.D);
            CombineRgn(region, region, one, RGN_OR);
            DeleteObject(one);
        }
        // On success the system owns the region; otherwise it is ours to free.
        if (SetWindowRgn(_hwnd, region, true) == 0) DeleteObject(region);
    }

    /// <summary>A tool window that never activates on a click, so typing stays in the app being dictated into.</summary>
    static void SetNoActivate(nint hwnd, bool on)
    {
        if (hwnd == 0) return;
        var style = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64() | WS_EX_TOOLWINDOW;
        style = on ? style | WS_EX_NOACTIVATE : style & ~WS_EX_NOACTIVATE;
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, new nint(style));
    }

    /// <summary>Whether a window covers its whole monitor — a game, a video, a presentation — and is not the desktop or ours.</summary>
    bool IsFullScreen(nint window)
    {
        if (window == 0 || window == _hwnd || !GetWindowRect(window, out var r)) return false;
        var name = new char[32];
        var length = GetClassName(window, name, name.Length);
        if (new string(name, 0, Math.Max(0, length)) is "Progman" or "WorkerW" or "Shell_TrayWnd" or "#32769") return false;
        var info = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(MonitorFromWindow(window, MONITOR_DEFAULTTONEAREST), ref info)) return false;
        return r.Left <= info.Monitor.Left && r.Top <= info.Monitor.Top && r.Right >= info.Monitor.Right && r.Bottom >= info.Monitor.Bottom;
    }

    const int GWL_EXSTYLE = -20, RGN_OR = 2;
    const uint WM_MOUSEACTIVATE = 0x21;
    const nint MA_NOACTIVATE = 3;
    const long WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
    const uint MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] struct MONITORINFO { public int Size; public RECT Monitor, Work; public uint Flags; }

    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint window, out RECT rect);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetClassNameW")] static extern int GetClassName(nint window, char[] name, int max);
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")] static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern nint GetWindowLongPtr(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern nint SetWindowLongPtr(nint window, int index, nint value);
    [DllImport("user32.dll")] static extern int SetWindowRgn(nint window, nint region, bool redraw);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint window);
    [DllImport("gdi32.dll")] static extern nint CreateRectRgn(int left, int top, int right, int bottom);
    [DllImport("gdi32.dll")] static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);
    [DllImport("gdi32.dll")] static extern int CombineRgn(nint destination, nint a, nint b, int mode);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint handle);
}
