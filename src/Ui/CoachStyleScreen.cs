using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// How the coach shows itself, asked once coaching was ticked: the display (one correction line
/// per take, or every finding with its rule opened out), each drawn as the card it makes, then how
/// long a card holds on screen, in seconds for the display picked. Both are the Settings page's
/// own preferences, written as they are picked; the step only asks them earlier.
/// </summary>
public sealed class CoachStyleScreen : ObScreen
{
    public CoachStyleScreen(bool animated = true) : base(animated)
    {
        // The dwell's seconds depend on the display, so either choice redraws both rows.
        Watch(Settings.Shared, nameof(Settings.CoachDisplay), nameof(Settings.CoachDwell));
        Rebuild();
    }

    protected override Control Build()
    {
        var settings = Settings.Shared;
        var display = settings.CoachDisplay;

        // The two displays side by side, each over a sample of the card it gives: the starter's
        // card is the single correction line, the full one opens the rule out below it.
        var displays = new UniformGrid { Rows = 1, Margin = new Thickness(-6, 0, -6, 18) };
        foreach (var option in CoachDisplayInfo.All)
        {
            var picked = option == display;
            var choice = OB.ChoiceCard(option.Title(), picked, () => settings.CoachDisplay = option,
                true, OB.Mark.Radio, option.Blurb());
            var sample = CoachCardSketch.Build(option == CoachDisplay.Full);
            sample.Margin = new Thickness(4, 12, 0, 0);
            sample.Opacity = picked ? 1 : 0.55;
            displays.Children.Add(new StackPanel { Margin = new Thickness(6, 0), Children = { choice, sample } });
        }

        var dwellHeading = OB.Caps(L.T("settings.coach.dwell.title"));
        dwellHeading.Margin = new Thickness(0, 0, 0, 8);
        var dwells = new UniformGrid { Rows = 1, Margin = new Thickness(-4, 0, -4, 10) };
        foreach (var option in CoachDwellInfo.All)
        {
            var on = settings.CoachDwell == option;
            var title = L.T("settings.coach.dwell.option %@ %lld", option.Title(), (int)option.Seconds(display));
            var label = OB.Text(title, 13.5, on ? OB.White : OB.Ink, FontWeight.Normal, false, TextAlignment.Center);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            var button = new Pressable
            {
                Role = PressRole.RadioButton, IsChecked = on,
                Height = 32, Margin = new Thickness(4, 0), CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1), Child = label,
            };
            // Built per choice and rebuilt on every pick, so the closure's `on` is always current.
            button.Paint = st =>
            {
                button.Background = on ? OB.Study : st.Hover ? OB.Hex(0xFAF9F6) : OB.White;
                button.BorderBrush = on ? OB.Study : OB.ChipLine;
            };
            button.Click += () => settings.CoachDwell = option;
            AutomationProperties.SetName(button, title);
            dwells.Children.Add(button);
        }
        var dwellBlurb = OB.Text(settings.CoachDwell.Blurb(display), 13, OB.Text3);
        dwellBlurb.Margin = new Thickness(0, 0, 0, 16);

        var next = OB.Button(L.T("common.continue"), Flow.Advance, OB.ButtonKind.Dark, height: 34);
        next.HorizontalAlignment = HorizontalAlignment.Right;
        DefaultAction = next;

        var body = new StackPanel { Children = { displays, dwellHeading, dwells, dwellBlurb, next } };
        return ObShapes.Card(new StackPanel
        {
            Children =
            {
                ObShapes.CardHeading(L.T("settings.coach.display.title")),
                OB.Card(body, 600),
            },
        });
    }
}
