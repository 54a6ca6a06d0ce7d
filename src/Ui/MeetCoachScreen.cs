using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using CoachKind = NorneVik.Core.OnboardingFlow.CoachReadKind;
using NorneVik.Core;
using Step = NorneVik.Core.OnboardingFlow.Step;

namespace NorneVik.Ui;

// Either a tip rendered the way the coach card shows it, or a short coach
// note while reading or when the take is clean. Before the first reading
// there is nothing to render: the field alone.
public sealed class MeetCoachScreen : ObScreen
{
    public MeetCoachScreen(bool animated = true) : base(animated)
    {
        // Rebuild runs whenever the practice text, the takes or the coach reading change, so the
        // stage always matches the current CoachReading.Kind.
        Watch(Flow, nameof(OnboardingFlow.Practice), nameof(OnboardingFlow.Takes), nameof(OnboardingFlow.CoachReading));
        // The dictation setting is watched as well, presumably because the practice field and the
        // hint depend on it.
        Watch(Settings.Shared, nameof(Settings.Dictation));
        Rebuild();
    }

    protected override Control Build()
    {
        var stage = new Panel
        {
            Width = 420,
            VerticalAlignment = VerticalAlignment.Top,
            Children =
            {
                // VideoCall with the question in the panel — drawn as body
                // text in that window.
                OnboardingScenes.VideoCall(L.T("onboarding.meet.question"),
                    new PracticeField(Step.MeetCoach, minHeight: 44)),
            },
        };

        // The coach stage.
        if (Flow.CoachReading.Kind == CoachKind.Tip)
            stage.Children.Add(new Sticker(L.T("onboarding.sticker.firstTip"), true, 34, -24));

        // The stage and whatever the coach shows, side by side; they wrap
        // on a narrow card.
        var faces = new WrapPanel
        {
            ItemSpacing = 20,
            LineSpacing = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { stage },
        };

        // Any kind other than these, and a Tip whose Tip is null, falls through the switch without
        // adding anything. In that case the stage is shown alone.
        switch (Flow.CoachReading.Kind)
        {
            case CoachKind.Reading:
                faces.Children.Add(CoachNote(L.T("onboarding.meet.reading")));
                break;
            case CoachKind.Clean:
                faces.Children.Add(CoachNote(L.T("onboarding.meet.clean")));
                break;
            // The card is given the take's text only when a MeetCoach take exists; otherwise it
            // gets null.
            case CoachKind.Tip when Flow.CoachReading.Tip is { } t:
                // The same CoachCard the writing screen shows, with the take
                // it read; no dismiss button in the card.
                faces.Children.Add(new CoachCardView(
                    t,
                    Flow.Takes.TryGetValue(Step.MeetCoach, out var take) ? take.Text : null)
                { Width = 340, VerticalAlignment = VerticalAlignment.Top });
                break;
        }

        var hint = PracticeParts.Hint(Step.MeetCoach);
        hint.Margin = new Thickness(0, 18, 0, 0);
        // The callback stores the button the parts report as DefaultAction, so this screen's
        // default follows whatever Buttons picks.
        var buttons = PracticeParts.Buttons(Step.MeetCoach, b => DefaultAction = b);
        buttons.Margin = new Thickness(0, 22, 0, 0);

        var card = new StackPanel
        {
            Children =
            {
                ObShapes.CardHeading(L.T("onboarding.meet.title"), L.T("onboarding.meet.subtitle")),
                faces,
                hint,
                buttons,
            },
        };

        return ObShapes.Card(card);
    }

    private static Control CoachNote(string text)
    {
        var note = OB.Text(text, 14, OB.Text3, wrap: true);
        // The note goes in column 1 beside the ✦ glyph. The glyph stays in column 0 by default,
        // and the Auto column keeps it at its natural width.
        Grid.SetColumn(note, 1);

        return new Border
        {
            Width = 300,
            Padding = new Thickness(18),
            CornerRadius = new CornerRadius(14),
            Background = OB.White,
            BorderBrush = OB.Hairline,
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 8,
                Children =
                {
                    OB.Text("✦", 14, OB.Study),
                    note,
                },
            },
        };
    }
}
