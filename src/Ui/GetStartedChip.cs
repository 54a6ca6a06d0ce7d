/*
 * Shows a bottom-right progress pill for the onboarding steps, with a checklist popover above it
 * while the pointer hovers or while it is held open. Build recreates the whole content from the
 * shared GetStarted and HistoryStore state on each hover change and on rebuilds registered through
 * FrameKit.RebuildOn for those two sources. The chip stays hidden until history has loaded and
 * again once every step is complete. Unfinished checklist rows are pressable and go through
 * Perform to the matching tab, coach page or settings section.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/*
 * The bottom-right "Get started" menu.
 */
public sealed class GetStartedChip : UserControl
{
    /// <summary>
    /// True while the chip's hover popover should be held open on purpose
    /// rather than by the cursor.
    /// </summary>
    public static bool PreviewOpen { get; set; }

    /// <summary>
    /// Set only by the constructor; when true the popover shows no matter where the pointer is.
    /// </summary>
    private readonly bool _forceOpen;
    private bool _hovering;

    public GetStartedChip(bool forceOpen = false)
    {
        _forceOpen = forceOpen;
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Bottom;
        Margin = new Thickness(0, 0, 16, 14);
        Background = Brushes.Transparent;
        // Each enter or exit rebuilds the content, so the popover is added or dropped with the
        // hover state.
        PointerEntered += (_, _) =>
        {
            _hovering = true;
            Build();
        };
        PointerExited += (_, _) =>
        {
            _hovering = false;
            Build();
        };
        // Builds once right away so the content exists before any hover or rebuild notification
        // arrives.
        Build();
        FrameKit.RebuildOn(this, Build, GetStarted.Shared, HistoryStore.Shared);
    }

    /// <summary>
    /// Run one step's action.
    /// </summary>
    public static void Perform(GetStarted.Step step)
    {
        switch (step)
        {
            case GetStarted.Step.Dictate: MainWindowModel.Shared.Show(MainTab.Home); break;
            case GetStarted.Step.OpenTip: MainWindowModel.Shared.ShowCoach(CoachTab.Tips); break;
            // Any step other than Dictate and OpenTip falls here, so a step without its own case
            // opens the Shortcuts settings.
            default: MainWindowModel.Shared.OpenSettings(SettingsSection.Shortcuts); break;
        }
    }

    private void Build()
    {
        var state = GetStarted.Shared;
        var history = HistoryStore.Shared;
        // Once the history has loaded, GetStarted reconciles its progress
        // from the real totals.
        if (history.IsLoaded) state.NoteTotals(history.Totals);
        // Shown only when history is loaded and steps remain; loaded but complete, or not yet
        // loaded, both hide it.
        IsVisible = !state.IsComplete && history.IsLoaded; // hidden before the load lands too
        // Hidden builds also drop the old children, so the next visible build starts from scratch.
        if (!IsVisible) { Content = null; return; }

        var stack = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // The chip is this popover's own hover target, so leaving it closes it,
        // unless it is held open by forceOpen or PreviewOpen.
        if (_hovering || _forceOpen || PreviewOpen)
        {
            stack.Children.Add(Pop());
        }
        stack.Children.Add(Chip());
        Content = stack;
    }

    private static Control Chip()
    {
        int done = GetStarted.Shared.Done.Count;
        int total = GetStarted.AllSteps.Length;
        var text = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        text.Children.Add(new TextBlock
        {
            Text = L.T("getStarted.title"),
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            Foreground = PageKit.Grey5F,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The meter gets the done fraction; with 2 of 5 steps done it is 0.4, and the double cast
        // keeps the division from truncating to 0.
        var meter = FrameKit.Meter((double)done / total, 4, 40);
        meter.VerticalAlignment = VerticalAlignment.Center;
        text.Children.Add(meter);
        text.Children.Add(new TextBlock
        {
            Text = L.T("getStarted.progress %lld %lld", done, total),
            FontSize = 12,
            Foreground = Frame.Ink,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(12, 7),
            Background = PageKit.PanelFill,
            BoxShadow = BoxShadows.Parse("0 2 5 0 #24000000"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = text,
        };
    }

    private static Control Pop()
    {
        var stack = new StackPanel { Spacing = 7 };
        foreach (var step in GetStarted.AllSteps)
        {
            bool done = GetStarted.Shared.Done.Contains(step);
            var row = PageKit.GlyphRow(
                PageKit.CheckDot(done),
                PageKit.Text(GetStarted.Title(step), 12, done ? Frame.Muted : Frame.Text2));
            // Finished steps are added as plain rows with no press action, so only open steps can
            // be clicked.
            if (done)
            {
                stack.Children.Add(row);
            }
            else
            {
                var captured = step;
                // The lambda captures this row's step, so pressing the row runs Perform for that
                // step.
                stack.Children.Add(FrameKit.Pressable(new PressableBorder { Child = row },
                    () => Perform(captured), tooltip: GetStarted.Title(step)));
            }
        }
        return new Border
        {
            Width = 210,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10),
            Background = Brushes.White,
            BoxShadow = BoxShadows.Parse("0 8 24 0 #29000000"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = stack,
        };
    }
}
