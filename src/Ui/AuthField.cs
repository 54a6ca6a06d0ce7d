using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// A labelled field with inline help, the password eye, and feedback under the
/// input rather than in a banner above the form.
///
/// The text box is named after its label, so a screen reader announces
/// "Username, edit" rather than a bare edit box.
public sealed class AuthField : StackPanel
{
    public enum Tone { Plain, Good, Bad }

    private const string GlyphShow = "\uE7B3";
    private const string GlyphHide = "\uED1A";

    private readonly TextBlock _note = OB.Text("", 12.5, OB.Text3, align: TextAlignment.Left);

    public TextBox Box { get; }

    public AuthField(string label, bool secure = false, bool monospaced = false, string? note = null)
    {
        Spacing = 7;
        Margin = new Thickness(0, 0, 0, 16);

        Children.Add(OB.Text(label, 14, OB.Text3, align: TextAlignment.Left));

        Box = new TextBox
        {
            FontSize = 15,
            Height = 40,
            Padding = new Thickness(13, 9),
            CornerRadius = new CornerRadius(8),
            Background = OB.White,
            BorderBrush = OB.ChipLine,
            BorderThickness = new Thickness(1),
            Foreground = OB.Ink,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(Box, label);

        if (monospaced)
            Box.FontFamily = new FontFamily("Consolas, Cascadia Mono, monospace");

        if (secure)
        {
            Box.PasswordChar = '•';
            // The link is built with an empty action and the real toggle is attached through
            // Click, because the handler must be a local function that refreshes the eye.
            var eye = OB.Link("", () => { }, OB.Muted, 13);
            eye.Click += ToggleReveal;
            eye.Margin = new Thickness(0, 0, 4, 0);
            // Redraws the eye from the box's current reveal state, so the icon and its name always
            // match what the field shows.
            void Refresh()
            {
                var shown = Box.RevealPassword;
                var label = L.T(shown ? "account.password.hide" : "account.password.show");
                eye.Child = OB.Glyph(shown ? GlyphHide : GlyphShow, 13, OB.Muted);
                // The mask character and the glyph are not announced; the button is.
                AutomationProperties.SetName(eye, label);
                ToolTip.SetTip(eye, label);
            }

            void ToggleReveal()
            {
                Box.RevealPassword = !Box.RevealPassword;
                Refresh();
            }

            // Called once up front so the eye has its glyph and accessible name before it is ever
            // clicked.
            Refresh();

            Box.InnerRightContent = eye;
        }

        Box.GotFocus += (_, _) =>
        {
            Box.BorderBrush = OB.Accent;
            // The focused border is 1.5 against 1 at rest; the padding stays the same, so the text
            // shifts by half a pixel.
            Box.BorderThickness = new Thickness(1.5);
        };

        Box.LostFocus += (_, _) =>
        {
            Box.BorderBrush = OB.ChipLine;
            Box.BorderThickness = new Thickness(1);
        };

        Box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Handled even when no Submit is wired, so Enter never inserts anything or bubbles up
            // to another control.
            Submit?.Invoke();
            e.Handled = true;
        };

        Children.Add(Box);
        Children.Add(_note);
        SetNote(note, Tone.Plain);
    }

    /// <summary>
    /// Never null: an empty box gives an empty string, so callers can check its length directly.
    /// </summary>
    public string Text => Box.Text ?? "";

    /// Fired by Enter in the field, so the keyboard submits the same way the
    /// primary button does. The screen wires this once it knows its own action.
    public Action? Submit { get; set; }

    public void SetNote(string? text, Tone tone = Tone.Plain)
    {
        _note.Text = text ?? "";
        // Hidden when empty so a field with no note takes up no space below the input.
        _note.IsVisible = text is { Length: > 0 };
        _note.Foreground = tone switch
        {
            Tone.Good => OB.Accent,
            Tone.Bad => OB.Danger,
            _ => OB.Text3,
        };
        // Only Good is bold; Bad relies on colour alone.
        _note.FontWeight = tone == Tone.Good ? FontWeight.SemiBold : FontWeight.Normal;
    }
}
