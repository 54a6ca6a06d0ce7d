using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;
using static NorneVik.Core.OnboardingFlow;

namespace NorneVik.Ui;

/// <summary>
/// The onboarding window's own title bar, in the band the window's extended client area leaves
/// for it: the walkthrough's three sections with how far along this step is, and — only when the
/// user opened the walkthrough themselves — a way out. It is drawn over the step's wash, drags
/// the window like every other title bar of the app, and keeps clear of the system captions on
/// the right. Built anew whenever the view's chrome changes, so it reads the flow once.
/// Without a step (the sign-in page) it is the bare, draggable band.
/// </summary>
public sealed class OnboardingTitleBar : Border
{
    /// <summary>The window's extended title-bar height (MainWindow's hint).</summary>
    public const double BarHeight = 44;

    /// <summary>The width the system caption buttons take at the right edge.</summary>
    private const double CaptionsWidth = 144;

    public OnboardingTitleBar(Step? step = null)
    {
        Height = BarHeight;
        Background = Brushes.Transparent;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
        var flow = OnboardingFlow.Shared;

        // The sections only mean something on the full walkthrough; a device-setup run is the
        // permissions page alone, and the sign-in pages fall under no section.
        if (step is { } current && flow.Run == OnboardingRun.Full && StageOf(current) is { } stage)
        {
            var progress = Progress(flow, current, stage);
            Grid.SetColumn(progress, 1);
            grid.Children.Add(progress);
        }

        // An automatic first run is a gate with no way out; a walkthrough the user asked for (or a
        // device setup, which is always asked for) can be set aside and picked up later.
        if (step is not null && flow.IsUserRequested)
        {
            var cancel = OB.Link(L.T("common.cancel"), flow.DismissForNow, OB.Muted, 13);
            cancel.HorizontalAlignment = HorizontalAlignment.Right;
            cancel.Margin = new Thickness(0, 0, CaptionsWidth, 0);
            Grid.SetColumn(cancel, 2);
            grid.Children.Add(cancel);
        }

        Child = grid;
        // Buttons claim their own presses first, so only the empty band moves the window.
        PointerPressed += (_, e) => WindowDragStrip.Drag(this, e);
    }

    /// <summary>The three section names, the current one in ink and the ones passed in muted, over
    /// a thin track filled to the step's place in the walkthrough's current order.</summary>
    private static Control Progress(OnboardingFlow flow, Step step, Stage stage)
    {
        var names = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        foreach (var s in flow.Stages)
        {
            var name = OB.Text(OnboardingFlow.Title(s), 12, s == stage ? OB.Ink : s < stage ? OB.Muted : OB.Faint,
                s == stage ? FontWeight.SemiBold : FontWeight.Normal, false);
            names.Children.Add(name);
        }

        // The study steps and the coach's own step fill in the coach's tone, as their wash does.
        var study = OnboardingFlow.IsStudy(step) || step == Step.CoachStyle;
        var fraction = flow.Progress(step);
        var track = new Border
        {
            Width = 320, Height = 3, CornerRadius = new CornerRadius(1.5), Background = OB.Line,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new Border
            {
                Width = 320 * fraction, CornerRadius = new CornerRadius(1.5),
                Background = study ? OB.Study : OB.Accent, HorizontalAlignment = HorizontalAlignment.Left,
            },
        };

        var column = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        column.Children.Add(names);
        column.Children.Add(track);
        // Read out as the section and the share done, since the drawing alone says neither.
        AutomationProperties.SetName(column, $"{OnboardingFlow.Title(stage)} {fraction.ToString("P0", L.Culture)}");
        return column;
    }
}
