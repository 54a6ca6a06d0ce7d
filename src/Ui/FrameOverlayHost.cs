using Avalonia;
using Avalonia.Controls;
using System;
using NorneVik.Core;
using NorneVik.Platform;

namespace NorneVik.Ui;

/// <summary>
/// The modal layer: the scrim and the open overlay's pane.
///
/// Tapping the scrim closes it. The pane is interactive, so a tap on it does not fall through to the scrim.
/// Factored out of <see cref="FrameContent"/> so the onboarding wizard holds one at the chrome level, above the tab bar and title bar,
/// which the content-level instance cannot cover.
/// </summary>
public sealed class FrameOverlayHost : UserControl
{
    /// <summary>
    /// When true the host shows only the feedback overlay. The onboarding wizard uses that mode below its own scrim.
    /// </summary>
    readonly bool _gated;

    (WindowOverlay?, TransformKind, FirstDoor)? _shown;

    /// <summary>Test hook: overrides the first-door modal's installed-app snapshot. Only an <c>--ui-test</c> run sets it, so NorneVik never launches apps.</summary>
    public static Func<FirstDoor, DoorApp> PreviewDoorApps { get; set; }

    readonly MainWindowModel _model = MainWindowModel.Shared;

    public FrameOverlayHost(bool gated = false)
    {
        _gated = gated;
        Build();
        FrameKit.RebuildOn(this, Build, _model);
    }

    /// <summary>
    /// In gated mode every overlay but Feedback reads as none, so this host stays hidden for them.
    /// </summary>
    WindowOverlay? Visible => _gated && _model.Overlay != WindowOverlay.Feedback ? null : _model.Overlay;

    void Build()
    {
        var overlay = Visible;
        var key = (overlay, _model.OverlayTransform, _model.OverlayDoor);
        // Same overlay, transform and door as last time means the open sheet is kept rather than
        // rebuilt and reset.
        if (_shown is { } s && s.Item1 == key.overlay && s.Item2 == key.OverlayTransform && s.Item3 == key.OverlayDoor)
            return;

        _shown = key;
        // Hidden when nothing is open, so the empty host does not block presses on the page
        // beneath.
        IsVisible = overlay is not null;
        if (overlay is not { } o)
        {
            Content = null;
            return;
        }

        var scrim = new Border { Background = Frame.Scrim };
        scrim.PointerPressed += (_, e) =>
        {
            // Clearing the overlay triggers the rebuild hook, which hides this host.
            _model.Overlay = null;
            e.Handled = true;
        };

        Control content = o switch
        {
            WindowOverlay.Settings => new SettingsModal(),
            WindowOverlay.Feedback => new FeedbackSheet(),
            WindowOverlay.StyleGuide => new StyleGuideSheet(),
            WindowOverlay.Transform => new TransformSheet(_model.OverlayTransform),
            WindowOverlay.FirstDoor => new FirstDoorModal(_model.OverlayDoor, OnboardingAfter.Shared.TryDoor, PreviewDoorApps),
            _ => new CodeSheet(),
        };

        // The sheet centres in its pane; the margin gives each overlay the same breathing room.
        content.Margin = new Thickness(16);
        // Marks presses on the sheet handled so they never reach the scrim's close handler.
        content.PointerPressed += (_, e) => e.Handled = true;

        var inside = new Panel();
        inside.Children.Add(scrim);
        inside.Children.Add(content);
        Content = inside;
    }
}
