using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using NorneVik.Core;

namespace NorneVik.Ui;

// The take's row: the app the take happens in (with the sticker once a take is done) beside the
// card to read aloud.
internal static class TakeRow
{
    /// <summary>
    /// Lays out the app and the read-aloud card side by side. They wrap onto two lines when there
    /// is too little width. The app panel has a fixed width, so the sticker can overlap it.
    /// </summary>
    public static Control Make(Control app, double appWidth, string? sticker, Control card,
        double cardTop)
    {
        var page = new Panel { Width = appWidth, VerticalAlignment = VerticalAlignment.Top };
        page.Children.Add(app);
        // The sticker appears only when a text is given, which is after a take.
        if (sticker != null)
            page.Children.Add(new Sticker(sticker, false, 30, -26));
        // The card's top margin is overwritten, so any margin set earlier is lost.
        card.Margin = new Thickness(0, cardTop, 0, 0);
        return new WrapPanel
        {
            ItemSpacing = 20, LineSpacing = 20, HorizontalAlignment = HorizontalAlignment.Center,
            Children = { page, card },
        };
    }

    // The take screens' step line and action row, as PracticeParts builds them for the step.
    public static void AddFooter(StackPanel content, OnboardingFlow.Step step, string instruction,
        Action<Pressable> setDefault)
    {
        // The hint is added before the buttons, and the spacing above each is fixed here rather
        // than by `PracticeParts`.
        var hint = PracticeParts.Hint(step, instruction);
        hint.Margin = new Thickness(0, 18, 0, 0);
        content.Children.Add(hint);
        var buttons = PracticeParts.Buttons(step, setDefault);
        buttons.Margin = new Thickness(0, 22, 0, 0);
        content.Children.Add(buttons);
    }
}
