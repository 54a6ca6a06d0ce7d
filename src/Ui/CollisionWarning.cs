using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// The warning shown on a shortcut row when the shortcut collides with another, with
/// a button to use the suggested shortcut instead. One presentation for every caller,
/// so the wording and the button stay the same.
public static class CollisionWarning
{
    /// A warning row for each shortcut of the binding that has a collision.
    public static IEnumerable<Control> For(ShortcutBinding binding, Action<string> onChange)
    {
        // Each shortcut index of the binding is checked on its own, so a binding with several
        // shortcuts can show several warnings.
        var shortcuts = ShortcutBindingInfo.Current(binding);
        for (int i = 0; i < shortcuts.Count; i++)
            if (Row(binding, i, onChange) is { } row) yield return row;
    }

    /// The warning for one shortcut of the binding, or null when it has no collision.
    /// Using the suggestion assigns it in place of that shortcut.
    public static Control? Row(ShortcutBinding binding, int index, Action<string> onChange)
        => ShortcutCollisions.AdviceFor(binding, index) is not { } advice
            ? null
            : Build(advice, advice.Suggestion is { } suggestion
                ? () => onChange(ShortcutBindingInfo.Assign(binding, suggestion, index)) : null);

    /// <summary>
    /// The suggestion button appears only when there is both a suggestion and an action to run.
    /// Otherwise the row shows just the message.
    /// </summary>
    public static Control Build(ShortcutCollisions.Advice advice, Action? useSuggestion)
    {
        var glyph = Icons.Glyph("\uE7BA", 11, Palette.Vocabulary, 14);
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.Margin = new Thickness(0, 1, 6, 0);
        // The text goes into column 1, beside the icon in the Auto column, so the message wraps
        // without flowing under the icon.
        var text = new StackPanel { Spacing = 6, [Grid.ColumnProperty] = 1 };
        text.Children.Add(new TextBlock { Text = advice.Collision.Message, FontSize = 12, Foreground = Palette.Vocabulary, TextWrapping = TextWrapping.Wrap });
        if (advice.Suggestion is { } suggestion && useSuggestion is not null)
            text.Children.Add(Button(L.T("win.shortcuts.collision.useInstead %@", suggestion.DisplayString), useSuggestion));
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        row.Children.Add(glyph);
        row.Children.Add(text);
        // The row is named with the collision message so that screen readers announce the warning
        // itself.
        AutomationProperties.SetName(row, advice.Collision.Message);
        return row;
    }

    static Control Button(string label, Action onClick)
    {
        // This is a bordered surface rather than a Button control. PointerPressed is the click
        // handler, and the hand cursor and automation name mark it as clickable.
        var button = new Border
        {
            Padding = new Thickness(10, 4),
            CornerRadius = new CornerRadius(6),
            BorderBrush = Palette.Hairline,
            BorderThickness = new Thickness(1),
            Background = Palette.Surface,
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            Child = new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.Medium, Foreground = Palette.Ink },
        };
        AutomationProperties.SetName(button, label);
        // The press is marked handled so the shortcut row below does not also react to the click.
        button.PointerPressed += (_, e) => { onClick(); e.Handled = true; };
        return button;
    }
}
