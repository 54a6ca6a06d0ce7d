/*
 * Onboarding screen that draws a desktop mockup with the floating bar scaled up, lets the pointer
 * drive the bar's stage and hovered button, and can play a scripted demo. Pointer handlers and the
 * demo both go through Set, which edits the BarModel of the shared PillState and publishes it. The
 * _playing flag makes the pointer handlers stand aside while Play runs. Build puts the same host
 * into a new desktop on every rebuild and adds a link that replays the demo and a two-by-two
 * legend of the buttons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// The drawn desktop shows the floating bar: hover the rest state to open it,
/// then the four buttons explained.
/// </summary>
public sealed class FloatingBarScreen : ObScreen
{
    /// <summary>
    /// Pointer distance from the anchor is divided by this before stage lookup, so a point 40 units
    /// away is passed to StageFor as 10.
    /// </summary>
    private const double Reach = 4;
    private const double PillWidth = 600, PillHeight = 130;
    private const double Zoom = 1.6;

    public FloatingBarScreen(bool animated = true) : base(animated)
    {
        // The bar takes no pointer input, so events land on the host, but positions are still
        // measured in the bar's own coordinates.
        _bar = new PillStage(_state) { IsHitTestVisible = false };
        var host = new Panel
        {
            Width = PillWidth, Height = PillHeight,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
            // 1.6x the real bar, scaled from bottom center.
            RenderTransformOrigin = new RelativePoint(0.5, 1, RelativeUnit.Relative),
            RenderTransform = new ScaleTransform(Zoom, Zoom),
            // Transparent so hit testing covers the whole host, not just the
            // pill.
            Background = Brushes.Transparent,
        };
        host.Children.Add(_bar);
        _host = host;

        // While the demo plays, pointer moves are ignored so they cannot overwrite the scripted
        // stages.
        host.PointerMoved += (_, e) =>
        {
            if (!_playing) Hover(e.GetPosition(_bar));
        };
        host.PointerExited += (_, _) =>
        {
            // Leaving the host returns the bar to Rest with nothing hovered.
            if (!_playing) Set(BarStage.Rest, null);
        };
        Rebuild();
    }

    private readonly PillStage _bar;
    private readonly Panel _host;
    private bool _playing;
    private bool _played;
    /// <summary>
    /// Not session-shown and bar-resident; every Set writes into this state's BarModel.
    /// </summary>
    private readonly PillState _state = new(isSessionShown: false) { BarResident = true };

    /// <summary>The bar's resting anchor (bottom center) within the host.</summary>
    private Point Anchor => FloatBar.AnchorIn(new Size(PillWidth, PillHeight), PillMetrics.StageBottom);

    /// <summary>Holds the bar at one stage and hover.</summary>
    public void PreviewBar(BarStage stage, ButtonId? hovered) => Set(stage, hovered);

    /// <summary>Travel only — the Zoom transform scales the drawing, not this.</summary>
    private void Hover(Point point)
    {
        // The scaled distance is checked against the wake and open entry thresholds, and a button
        // is hit-tested only when the resulting stage is open.
        var stage = FloatBar.StageFor(
            FloatBar.Distance(point, Anchor) / Reach, FloatBar.WakeEnter, FloatBar.OpenEnter);
        Set(stage, stage.IsOpen ? FloatBar.ButtonAt(point, Anchor) : null);
    }

    private void Set(BarStage stage, ButtonId? hovered)
    {
        // Each call also clears the sheet, the label button and its warm-until time, so the
        // preview shows only the chosen stage and hover. The hover start is set one clock unit
        // before the time used for publishing.
        var bar = _state.BarModel;
        var now = PillState.Clock.Now;
        bar.Stage = stage;
        bar.Sheet = null;
        bar.Hovering = hovered == null ? null : new BarModel.Hover(hovered.Value, now - 1, true);
        bar.LabelButton = null;
        bar.LabelWarmUntil = null;
        _state.PublishBar(now);
    }

    protected override Control Build()
    {
        // The host is reused across rebuilds, and an Avalonia control can have only one parent, so
        // it is removed from the previous desktop first.
        if (_host.Parent is Panel oldHost) oldHost.Children.Remove(_host);
        var stage = DrawnDesktop.Make(PillWidth, 200, _host, null, false);

        // The task is discarded; Play returns at once if a demo is already running.
        var showMe = OB.Link(L.T("onboarding.bar.showMe"), () => _ = Play(), OB.Accent, 13.5);
        var tryRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0),
        };
        tryRow.Children.Add(OB.Glyph("\uE962", 13, OB.Muted));
        tryRow.Children.Add(OB.Text(L.T("onboarding.bar.try"), 13.5, OB.Text3));
        tryRow.Children.Add(showMe);

        // A two-column, two-row grid; each Legend call places one cell by row and column.
        var legend = new Grid
        {
            Width = PillWidth, ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 26, RowSpacing = 10,
            Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
        };
        Legend(0, 0, "\uE720", L.T("onboarding.bar.dictate"), L.T("onboarding.bar.dictate.detail"));
        Legend(0, 1, "\uE8C8", L.T("onboarding.bar.paste"), L.T("onboarding.bar.paste.detail"));
        Legend(1, 0, "\uE9E9", L.T("onboarding.bar.settings"), L.T("onboarding.bar.settings.detail"));
        // This title is formatted with the environment's display name.
        Legend(1, 1, "\uE8A7", L.T("onboarding.bar.mark %@", Env.DisplayName), L.T("onboarding.bar.mark.detail"));

        // A new continue button is created on each build and stored as the screen's default
        // action.
        DefaultAction = OB.Button(L.T("common.continue"), Flow.Advance, OB.ButtonKind.Dark, true);
        DefaultAction.Width = 300;
        DefaultAction.HorizontalAlignment = HorizontalAlignment.Center;

        DefaultAction.Margin = new Thickness(0, 20, 0, 0);

        var body = new StackPanel();
        body.Children.Add(ObShapes.CardHeading(L.T("onboarding.bar.title"), L.T("onboarding.bar.subtitle")));
        body.Children.Add(stage);
        body.Children.Add(tryRow);
        body.Children.Add(legend);
        body.Children.Add(DefaultAction);
        return ObShapes.Card(body);

        // Builds a round icon beside a title and detail stack and adds the cell to the legend grid
        // it captures.
        void Legend(int row, int col, string glyph, string title, string detail)
        {
            var icon = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14), Background = OB.White,
                VerticalAlignment = VerticalAlignment.Top,
            };
            icon.Child = new TextBlock
            {
                Text = glyph, FontFamily = Icons.Font, FontSize = 13, Foreground = OB.Ink,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var text = new StackPanel { Spacing = 2 };
            text.Children.Add(OB.Text(title, 13.5, OB.Ink, FontWeight.SemiBold, true));
            text.Children.Add(OB.Text(detail, 12.5, OB.Text3, FontWeight.Normal, true));

            var cell = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10,
            };
            cell.Children.Add(icon);
            Grid.SetColumn(text, 1);
            cell.Children.Add(text);
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, col);
            legend.Children.Add(cell);
        }
    }

    /// <summary>
    /// Plays the bar once: wake, open, then a hover over each working button.
    /// </summary>
    private async Task Play()
    {
        // Does nothing while a demo runs or when animation is off; the finally block clears the
        // flag even if an await throws.
        if (_playing || !Animated) return;
        _playing = true;
        try
        {
            Set(BarStage.Rest, null);
            await Task.Delay(300);
            // t takes 0.2, 0.4, 0.6, 0.8 and 1.0. The 1.0001 bound allows for floating-point drift
            // so the last step is not skipped. That makes five wake frames over about 450 ms.
            for (var t = 0.2; t <= 1.0001; t += 0.2)
            {
                Set(BarStage.Wake(t), null);
                await Task.Delay(90);
            }

            Set(BarStage.Open, null);
            await Task.Delay(500);
            // Hover the three working buttons in turn, starting at Dictate.
            var order = new[] { ButtonId.Dictate, ButtonId.Paste, ButtonId.Settings };
            foreach (var id in order)
            {
                Set(BarStage.Open, id);
                await Task.Delay(1100);
            }

            Set(BarStage.Open, null);
            await Task.Delay(500);
            // Ending at Rest leaves the bar where pointer hovering expects to start.
            Set(BarStage.Rest, null);
        }
        finally
        {
            _playing = false;
        }
    }

    protected override void OnShown()
    {
        // _played is never cleared, so the automatic demo runs only on the first OnShown of this
        // instance.
        if (!Animated || _played) return;
        _played = true;
        // Let the screen land, then demo the bar once per visit.
        DispatcherTimer.RunOnce(() => _ = Play(), TimeSpan.FromMilliseconds(900));
    }
}
