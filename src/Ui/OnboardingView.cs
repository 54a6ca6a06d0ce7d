using System.ComponentModel;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorneVik.Core;
using static NorneVik.Core.OnboardingFlow;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;

namespace NorneVik.Ui;

/// Onboarding inside the settings window: every step of [OnboardingFlow] as its own
/// full pane under the kit's window title bar — back | progress | cancel — with its
/// own palette wash and that step's title, so the window reads as a sibling of the
/// settings pages. The flow advances, rewinds and counts dictations; this view only
/// ever shows where it stands, rebuilding its one giant subtree per step change.
public sealed class OnboardingView : UserControl
{
    readonly OnboardingFlow _flow = OnboardingFlow.Shared;
    readonly bool _animated;
    readonly ContentControl _host = new();
    ObScreen? _screen;
    Step? _shownStep;
    bool _shownFinishing;
    bool _wasSignedIn;
    Grid? _root;
    Control? _titleBar;
    Window? _window;

    public OnboardingView(bool animated = true)
    {
        _animated = animated;
        Content = _host;
        FontFamily = Style.Sans;
        // A learner already signed in when the flow begins reads the name the
        // app already knows — the moment isn't waiting for a sign-in click.
        _wasSignedIn = SessionStore.Shared.State.IsSignedIn;
        // Built once at construction so the view has content before it is attached.
        Rebuild();
        AttachedToVisualTree += (_, _) =>
        {
            _flow.PropertyChanged += OnFlowChanged;
            SessionStore.Shared.PropertyChanged += OnSessionChanged;
            Settings.Shared.PropertyChanged += OnSettingsChanged;
            WatchWindow(VisualRoot as Window);
            // Rebuilds on attach because flow changes while detached went unheard.
            Rebuild();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _flow.PropertyChanged -= OnFlowChanged;
            SessionStore.Shared.PropertyChanged -= OnSessionChanged;
            Settings.Shared.PropertyChanged -= OnSettingsChanged;
            // Detaching also releases the front-state reporting role if this view held it.
            WatchWindow(null);
        };
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    void OnFlowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(OnboardingFlow.CurrentStep)
            or nameof(OnboardingFlow.IsFinishing) or nameof(OnboardingFlow.IsActive)
            or nameof(OnboardingFlow.Run) or nameof(OnboardingFlow.IsUserRequested))
            Dispatcher.UIThread.Post(Rebuild);
    }

    /// Advance the moment the learner is signed in (the kit's "Signed in as <first
    /// name>" beat). Posted and guarded so it fires once — only off a signed-out
    /// flow, never mid-tour — and reads the name at that moment. A learner already
    /// signed in is read when the view is made instead (nobody fires a transition for them).
    void OnSessionChanged(object? sender, PropertyChangedEventArgs e)
        => Dispatcher.UIThread.Post(() =>
        {
            var now = SessionStore.Shared.State.IsSignedIn;
            // Advances only from SignIn on an active flow, so a sign-in later in the tour never
            // jumps the learner back.
            if (now && !_wasSignedIn && _flow.IsActive && _flow.CurrentStep == Step.SignIn)
                _flow.GoTo(Step.Setting);
            _wasSignedIn = now;
        });

    /// The refinement step's options are what the learner set above it — the voice and
    /// the "offer" one rewrite the detail text, and the translate one drops the 3 of 5
    /// card in Study. A live preview that only showed on revisit is worse than none.
    void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(Settings.Coaching) or nameof(Settings.TranslateEnabled)
            or nameof(Settings.OnboardingProfile) or nameof(Settings.PreferredLanguages))
            Dispatcher.UIThread.Post(RebuildChrome);
    }

    void Rebuild()
    {
        if (_flow.IsFinishing)
        {
            // The celebration is built once; later flow changes while finishing leave it and its
            // animation alone.
            if (_shownFinishing) return;
            _shownFinishing = true;
            // Clearing the shown step forces a full rebuild if the flow leaves finishing.
            _shownStep = null;
            _screen = null;
            Background = OB.White;
            _host.Content = Celebration(_animated);
            return;
        }

        _shownFinishing = false;
        var step = _flow.CurrentStep;
        // The same step only refreshes the chrome, keeping the live screen, its watches and its
        // DefaultAction.
        if (_shownStep == step && _root is not null)
        {
            RebuildChrome();
            return;
        }

        _shownStep = step;
        _screen = ObScreens.For(step, _animated);
        _root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        _titleBar = new OnboardingTitleBar(step);
        _root.Children.Add(_titleBar);
        Grid.SetRow(_screen, 1);
        _root.Children.Add(_screen);
        Background = BackgroundFor(step);
        _host.Content = _root;
    }

    void RebuildChrome()
    {
        if (_root is null || _shownStep is not { } step) return;
        // The title bar is always child 0 of the root, so the new one goes back into that slot.
        if (_titleBar is { } old) _root.Children.Remove(old);
        _titleBar = new OnboardingTitleBar(step);
        _root.Children.Insert(0, _titleBar);
        Background = BackgroundFor(step);
    }

    /// Each step runs in the setting it's about, so the flow reads as one move from that
    /// place to the next instead of stepping between invented colours.
    public static IBrush BackgroundFor(Step step) => OnboardingFlow.ShapeOf(step) switch
    {
        Shape.Bare => OB.White,
        Shape.Split => OB.Sand,
        _ => OnboardingFlow.IsStudy(step) || step == Step.CoachStyle ? OB.StudySand : OB.Sand,
    };

    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Return triggers the screen's own button; a text box or a button keeps its
        // own Return.
        if (e.Key != Key.Return || e.Source is TextBox or Pressable) return;
        // A disabled default button swallows nothing, so Return falls through.
        if (_screen?.DefaultAction is { IsEffectivelyEnabled: true } action)
        {
            action.PerformClick();
            e.Handled = true;
        }
    }

    /// The review's open-for-real preview: a single step in its own full-size frame —
    /// the onboarding chrome, the step's wash and title — so a slot previews the
    /// window at its real size, not a squeezed window-in-a-window.
    public static Control PreviewFrame(Step step, ObScreen screen)
    {
        // Mirrors Rebuild's layout: title bar in the auto row, screen in the star row.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Background = BackgroundFor(step) };
        TextElement.SetFontFamily(grid, Style.Sans);
        grid.Children.Add(new OnboardingTitleBar(step));
        Grid.SetRow(screen, 1);
        grid.Children.Add(screen);
        return grid;
    }

    /// The finish step: the check badge, the serif heading and the hold instruction,
    /// centred on white.
    public static Control Celebration(bool animated)
    {
        var check = new SuccessCheck(animated) { HorizontalAlignment = HorizontalAlignment.Center };
        var heading = new TextBlock
        {
            Text = L.T("onboarding.finish.title"),
            FontFamily = Style.Serif, FontSize = 26, FontWeight = FontWeight.Medium,
            Foreground = OB.Ink,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
        };
        var hold = OB.Text(L.T("onboarding.finish.hold %@",
                Settings.Shared.PrimaryDictation.DisplayString),
            13, OB.Muted, FontWeight.Normal, true, TextAlignment.Center);
        hold.HorizontalAlignment = HorizontalAlignment.Center;
        var column = new StackPanel { Spacing = 24, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(32) };
        column.Children.Add(check);
        column.Children.Add(new StackPanel { Spacing = 6, Children = { heading, hold } });
        return new ObScroll(column) { Background = OB.White };
    }

    void WatchWindow(Window? window)
    {
        if (_window is not null)
        {
            _window.Activated -= OnWindowChanged;
            _window.Deactivated -= OnWindowChanged;
            _window.PropertyChanged -= OnWindowProperty;
        }
        _window = window;
        if (window is not null)
        {
            window.Activated += OnWindowChanged;
            window.Deactivated += OnWindowChanged;
            window.PropertyChanged += OnWindowProperty;
        }
        // Reports at once, so attaching claims the reporter role and detaching clears it without
        // waiting for a window event.
        OnWindowChanged(null, EventArgs.Empty);
    }

    void OnWindowProperty(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Window.WindowStateProperty || e.Property == Visual.IsVisibleProperty)
            OnWindowChanged(sender, EventArgs.Empty);
    }

    void OnWindowChanged(object? sender, EventArgs e)
    {
        if (_window is null)
        {
            // Another view may have claimed the role since; only the current reporter clears the
            // flow's state.
            if (!ReferenceEquals(s_reporter, this)) return;
            s_reporter = null;
            _flow.IsWindowInFront = false;
            _flow.WindowInFrontProbe = null;
            return;
        }
        s_reporter = this;
        // In front means active, visible and not minimized; the probe below can be asked again
        // later.
        _flow.IsWindowInFront = _window?.IsActive == true && _window.IsVisible && _window.WindowState != WindowState.Minimized;
        _flow.WindowInFrontProbe = ProbeInFront;
    }

    /// One view at a time reports the window's front state to the flow: the last one
    /// attached to a window, cleared only by that same view.
    static OnboardingView? s_reporter;

    bool ProbeInFront()
    {
        // A hidden or minimized window is never in front, whatever the platform says.
        if (_window is not { IsVisible: true, WindowState: not WindowState.Minimized } window) return false;
        var handle = window.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        // Without a native handle it falls back to Avalonia's IsActive; with one it asks the OS
        // foreground window.
        return handle == IntPtr.Zero ? window.IsActive : GetForegroundWindow() == handle;
    }

    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
}
