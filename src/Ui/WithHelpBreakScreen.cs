/*
 * Builds the pause screen shown before the translate path. A centred title and a subtitle name the
 * user's language, above a fixed-size art panel where that language's label and the word English
 * sit tilted on either side. Below them is a continue button. Pressing the button calls
 * Flow.Advance, and it is also set as the screen's DefaultAction. ShoreLabel is public and static
 * and takes the flow as a parameter, so it works without a screen instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

// The pause before the translate path: the user's language and English on either side of the art.
public sealed class WithHelpBreakScreen : ObScreen
{
    public WithHelpBreakScreen(bool animated = true) : base(animated) => Rebuild();

    /// <summary>The label for the user's language: its short autonym when the language code is
    /// known, otherwise its name.</summary>
    public static string ShoreLabel(OnboardingFlow flow)
    {
        var code = flow.TranslateLanguage;
        // With no language code, the screen falls back to the display name; otherwise it uses the
        // short autonym from the SpokenLanguageList entry for that code.
        return code == null ? flow.TranslateLanguageName : SpokenLanguageList.ItemFor(code).ShortAutonym;
    }

    protected override Control Build()
    {
        var title = OB.Title(L.T("onboarding.withHelp.title"), 68, color: OB.Slate,
            align: TextAlignment.Center);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.MaxWidth = 760;
        var subtitle = OB.Text(L.T("onboarding.withHelp.subtitle %@", Flow.TranslateLanguageName), 18, OB.Text3,
            FontWeight.Normal, true, TextAlignment.Center);
        subtitle.HorizontalAlignment = HorizontalAlignment.Center;
        subtitle.MaxWidth = 620;
        subtitle.Margin = new Thickness(0, 8, 0, 0);

        // Stretch.Uniform scales the art to fit the panel without distorting it. The mask keeps it
        // fully opaque down to 72% of its height before it fades out.
        var art = OB.Art("ob-firstlang-art", Stretch.Uniform);
        // The art fades out toward its bottom edge.
        art.OpacityMask = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Colors.Black, 0),
                new GradientStop(Colors.Black, 0.72),
                new GradientStop(Colors.Transparent, 1),
            },
        };
        // Margins and top-left alignment place this label high on the left of the art, rotated 6
        // degrees anticlockwise.
        var shore = new TextBlock
        {
            Text = ShoreLabel(Flow), FontSize = 20, FontWeight = FontWeight.Medium, Foreground = OB.Text2,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(34, 82, 0, 0), RenderTransform = new RotateTransform(-6),
        };
        // Mirrors the language label on the right side, tilted 5 degrees the other way.
        var english = new TextBlock
        {
            Text = "English", FontFamily = OB.Serif, FontStyle = FontStyle.Italic, FontSize = 22,
            Foreground = OB.Slate,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 76, 6, 0), RenderTransform = new RotateTransform(5),
        };
        // Panel overlays its children, so both labels are drawn on top of the art; its fixed size
        // keeps the label margins in the same place relative to the art.
        var burst = new Panel
        {
            Width = 375, Height = 300, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0),
            Children = { art, shore, english },
        };

        var cont = OB.Button(L.T("common.continue"), Flow.Advance, OB.ButtonKind.Dark, true, 40, true);
        cont.Width = 320;
        cont.HorizontalAlignment = HorizontalAlignment.Center;
        cont.Margin = new Thickness(0, 18, 0, 0);
        DefaultAction = cont;

        var content = new StackPanel();
        content.Children.Add(title);
        content.Children.Add(subtitle);
        content.Children.Add(burst);
        content.Children.Add(cont);
        return ObShapes.Card(content);
    }
}
