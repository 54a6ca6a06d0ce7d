using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using NorneVik.Core;
using NorneVik.Platform;
using System;
using System.ComponentModel;

namespace NorneVik.Ui;

// The bordered app window: fixed default size with minimum and maximum bounds.
public sealed class MainWindow : Window
{
    private string _mode;            // onboarding | signin | frame
    private Guid? _card;             // open Suggestions Card zoom, whatever the frame
    public const double MinimumWidth = 900;
    public const double MinimumHeight = 560;

    // The largest useful width. Height stays unlimited.
    public const double MaximumWidth = 1480;

    private const bool TestIsolationAllowsCapture = false;

    private readonly ContentControl _host = new();
    private readonly Panel _root = new();      // FrameRoot + pinned modal layer
    private readonly MainWindowModel _model = MainWindowModel.Shared;
    private bool _closed;

    public MainWindow()
    {
        Title = Env.DisplayName;
        Width = 1200; Height = 780;
        MinWidth = MinimumWidth;
        MinHeight = MinimumHeight;
        MaxWidth = MaximumWidth;
        RequestedThemeVariant = ThemeVariant.Light;
        Background = Frame.Gradient;
        FontFamily = Style.Sans;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = AppIcon.Load();
        // The top bar is the application's own title bar: extend the client
        // area into the decorations and prefer the native system captions.
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.PreferSystemChrome;
        // The extended system-caption hit target is 44 px high.
        ExtendClientAreaTitleBarHeightHint = Frame.TitlebarHeight;
        _root.Children.Add(_host);
        Content = _root;
        // Model changes may be raised off the UI thread, so every rebuild is posted to the
        // dispatcher rather than run inline.
        PropertyChangedEventHandler onChanged = (_, _) => Dispatcher.UIThread.Post(Rebuild);
        _model.PropertyChanged += onChanged;
        OnboardingFlow.Shared.PropertyChanged += onChanged;
        SignInGate.Shared.PropertyChanged += onChanged;
        FeedbackModel.CaptureWindow = Capture;
        // Refresh microphone permission on foreground and reconcile the
        // cloud-reported plan/device allowance while the application is in view.
        Activated += (_, _) =>
        {
            MicrophonePermission.Shared.Refresh();
            if (DateTime.UtcNow - _lastAccountRefresh > TimeSpan.FromMinutes(1)
                && SessionStore.Shared.State.IsSignedIn)
            {
                // The timestamp is set before the refresh starts, so repeated focus events within
                // the minute do not start overlapping refreshes.
                _lastAccountRefresh = DateTime.UtcNow;
                _ = SessionStore.Shared.RefreshAsync();
            }
        };
        Opened += (_, _) =>
        {
            TaskbarPresence.Apply();
            ClampToScreen();
            LearningSidebar.Shared.Refresh();
        };
        Closing += (_, _) => TrayHint.ShowIfNeeded();
        Closed += (_, _) =>
        {
            _closed = true;
            _model.PropertyChanged -= onChanged;
            OnboardingFlow.Shared.PropertyChanged -= onChanged;
            SignInGate.Shared.PropertyChanged -= onChanged;
            // Clear the hook only if it still points at this window's Capture, so a newer window
            // that has since set its own delegate keeps it.
            if (FeedbackModel.CaptureWindow == Capture) FeedbackModel.CaptureWindow = null;
            // This runs at Background priority, so taskbar presence is reapplied once the close
            // has finished.
            Dispatcher.UIThread.Post(TaskbarPresence.Apply, DispatcherPriority.Background);
        };
        Rebuild();
    }

    // Escape dismisses an open overlay.
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Escape acts only if no child has already handled the key, and it consumes the key only
        // when an overlay was actually open.
        if (!e.Handled && e.Key == Key.Escape && _model.Overlay != null)
        {
            _model.Overlay = null;
            e.Handled = true;
        }
    }

    // Keep a default-sized window on a small or scaled display by shrinking
    // it to the screen's working area.
    private void ClampToScreen()
    {
        var screen = Screens.ScreenFromWindow(this);
        if (screen == null) return;
        var work = screen.WorkingArea.Size.ToSize(screen.Scaling);
        // The minimum is lowered to fit the working area, so a screen smaller than 900 by 560 does
        // not leave the window larger than the display.
        MinWidth = Math.Min(MinimumWidth, work.Width);
        MinHeight = Math.Min(MinimumHeight, work.Height);
        if (Width > work.Width) Width = work.Width;
        if (Height > work.Height) Height = work.Height;
    }

    // Renders the window itself. null while hidden or not yet laid out.
    private Bitmap? Capture()
    {
        if (!IsVisible) return null;
        var size = Bounds.Size;
        // A bitmap needs at least one pixel on each side, so an unlaid-out window yields null
        // instead.
        if (size.Width < 1 || size.Height < 1) return null;
        var scale = RenderScaling;
        // Pixel size and DPI both scale with RenderScaling. At 1.5 scaling, a 1200 by 780 window
        // gives an 1800 by 1170 bitmap at 144 DPI.
        var bitmap = new RenderTargetBitmap(
            new PixelSize((int)(size.Width * scale), (int)(size.Height * scale)),
            new Avalonia.Vector(96 * scale, 96 * scale));
        bitmap.Render(this);
        return bitmap;
    }

    public void ShowAt(MainTab? tab)
    {
        // A null tab shows the window on whatever tab the model already holds.
        if (tab is { } target) _model.Show(target);
        Show();
        Activate();
    }

    // Rebuilds only when the mode changes, so hover/pressed states die naturally
    // at a boundary and ordinary navigation is in-place.
    private void Rebuild()
    {
        // Posted rebuilds can still arrive after Closed, and building views into a closed window
        // is skipped.
        if (_closed) return;
        var mode = OnboardingFlow.Shared.IsActive ? "onboarding"
            : SignInGate.Shared.IsActive ? "signin" : "frame";
        if (mode != _mode)
        {
            // Assigning new content replaces the whole screen, which is why this happens only when
            // the mode changes.
            _mode = mode;
            _host.Content = mode switch
            {
                "onboarding" => Gated(new OnboardingView()),
                "signin" => Gated(new SignInPage()),
                _ => new FrameRoot(),
            };
        }
        // The card is tracked separately from the mode, so opening or closing a card adds or
        // removes only the overlay and never rebuilds the screen under it.
        if (_model.SuggestionsCardEntry != _card)
        {
            _card = _model.SuggestionsCardEntry;
            while (_root.Children.Count > 1) _root.Children.RemoveAt(1);
            if (_card is { } card)
            {
                _root.Children.Add(new SuggestionsCardModal(card,
                    () => _model.SuggestionsCardEntry = null));
            }
        }
    }

    // Onboarding/sign-in are hard gates: no tab bar, no overlay, no back-out.
    private static Control Gated(Control screen)
    {
        var overlays = new Ui.FrameOverlayHost(gated: true);
        var grid = new Grid { Background = Palette.Page };
        grid.Children.Add(screen);
        grid.Children.Add(overlays);
        return grid;
    }

    // Reconcile the cloud-reported plan/devices when the window gains focus,
    // no more often than once a minute so idle focus changes cost nothing.
    private static DateTime _lastAccountRefresh = DateTime.UtcNow;
}
