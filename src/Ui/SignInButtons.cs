using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;
using Path = Avalonia.Controls.Shapes.Path;

namespace NorneVik.Ui;

/// <summary>
/// The shared face of the sign-in options: the Apple and Google identity buttons, with a cancellable
/// waiting ribbon beneath while a browser sign-in is pending. Apple's button is a black pill with the
/// white label; Google's is a white pill with the four-color "G" icon beside the ink label.
/// </summary>
public static class SignInButtons {
    /// <summary>Both buttons share one size.</summary>
    public const double ButtonWidth = 240;
    public const double ButtonHeight = 40;

    /// <summary>The options plus the waiting ribbon, on the passed alignment.</summary>
    public static Control Build(HorizontalAlignment alignment = HorizontalAlignment.Left) {
        var store = SessionStore.Shared;
        var column = new StackPanel { Spacing = 12, HorizontalAlignment = alignment };
        var buttons = new StackPanel { Spacing = 10, HorizontalAlignment = alignment };
        var apple = AppleButton(() => AccountActions.SignInWithAppleAsync());
        var google = GoogleButton(() => AccountActions.SignInWithGoogleAsync());
        // Read once at build time, so the buttons do not re-enable by themselves when the store
        // stops being busy; the caller has to build them again.
        apple.IsEnabled = google.IsEnabled = !store.IsBusy;
        buttons.Children.Add(apple);
        buttons.Children.Add(google);
        column.Children.Add(buttons);
        // The ribbon appears only while a browser sign-in is pending; method is the browser's name
        // that fills the waiting caption.
        if (store.SignInBrowser is { } method) {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                HorizontalAlignment = alignment };
            row.Children.Add(Widgets.Caption(L.T("signIn.waitingForBrowser %@", method)));
            row.Children.Add(Widgets.Link(L.T("common.cancel"), AccountActions.CancelSignIn));
            column.Children.Add(row);
        }
        return column;
    }

    /// <summary>Apple's black style: the white label on a black pill, with the pointing-hand cursor
    /// every button here gets.</summary>
    public static Button AppleButton(Action onClick) {
        var button = Shell(onClick, Brushes.Black, border: null, foreground: Brushes.White);
        button.Content = Label(L.T("win.signIn.apple.button"), Brushes.White, null);
        AutomationName(button, L.T("win.signIn.apple.button"));
        return button;
    }

    /// <summary>Google's light style: its "G" icon beside the ink label on a 1px `#747775` hairline
    /// pill.</summary>
    public static Button GoogleButton(Action onClick) {
        var ink = Palette.Dynamic(0x1F1F1F, 0xE3E3E3);
        var button = Shell(onClick, Palette.Dynamic(0xFFFFFF, 0x131314),
            Palette.Dynamic(0x747775, 0x8E918F), ink);
        button.Content = Label(L.T("signIn.google.button"), ink, GoogleGlyph(16));
        AutomationName(button, L.T("signIn.google.button"));
        return button;
    }

    /// <summary>
    /// One shell for both styles: with no border brush the border thickness is 0, otherwise a 1px
    /// hairline.
    /// </summary>
    static Button Shell(Action onClick, IBrush background, IBrush? border, IBrush foreground) {
        var button = new Button {
            Width = ButtonWidth,
            Height = ButtonHeight,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Background = background,
            Foreground = foreground,
            BorderBrush = border,
            BorderThickness = new Thickness(border is null ? 0 : 1),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The handler runs on every click, including a second click while a sign-in is already
        // pending; Build disables both buttons only from the store's busy state at build time.
        button.Click += (_, _) => onClick();
        // Avalonia doesn't dim a disabled button here — fade explicitly instead.
        button.PropertyChanged += (_, e) => {
            if (e.Property == InputElement.IsEnabledProperty) {
                button.Opacity = button.IsEnabled ? 1 : 0.5;
            }
        };
        return button;
    }

    /// <summary>The label beside an optional leading mark, centered in the button.</summary>
    static Control Label(string text, IBrush foreground, Control? glyph) {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // A null glyph leaves only the label, which is how the Apple button is built.
        if (glyph is not null) { row.Children.Add(glyph); }
        row.Children.Add(new TextBlock {
            Text = text, FontSize = 16, FontWeight = FontWeight.Medium,
            Foreground = foreground, VerticalAlignment = VerticalAlignment.Center,
        });
        return row;
    }

    static void AutomationName(Control control, string name) {
        AutomationProperties.SetName(control, name);
    }

    /// <summary>Google's four-color "G" in its 48-unit geometry, fitted into a square of the given
    /// side.</summary>
    public static Control GoogleGlyph(double size) {
        // Each ring sector (red, blue, yellow, green) drawn in its brand color at its published position.
        (uint Color, string Data)[] segments = [
            (0xEA4335, "M24 9.5c3.54 0 6.71 1.22 9.21 3.6l6.85-6.85C35.9 2.38 30.47 0 24 0 14.62 0 6.51 5.38 2.56 13.22l7.98 6.19C12.43 13.72 17.74 9.5 24 9.5z"),
            (0x4285F4, "M46.98 24.55c0-1.57-.15-3.09-.38-4.55H24v9.02h12.94c-.58 2.96-2.26 5.48-4.78 7.18l7.73 6c4.51-4.18 7.09-10.36 7.09-17.65z"),
            (0xFBBC05, "M10.53 28.59c-.48-1.45-.76-2.99-.76-4.59s.27-3.14.76-4.59l-7.98-6.19C.92 16.46 0 20.12 0 24c0 3.88.92 7.54 2.56 10.78l7.97-6.19z"),
            (0x34A853, "M24 48c6.48 0 11.93-2.13 15.89-5.81l-7.73-6c-2.15 1.45-4.92 2.3-8.16 2.3-6.26 0-11.57-4.22-13.47-9.91l-7.98 6.19C6.51 42.62 14.62 48 24 48z"),
        ];
        // The canvas keeps the glyph's native 48-unit coordinates, and the Viewbox scales it
        // uniformly, so GoogleGlyph(16) draws at a third of its size.
        var canvas = new Canvas { Width = 48, Height = 48 };
        foreach (var (color, data) in segments) {
            canvas.Children.Add(new Path {
                Data = Geometry.Parse(data),
                Fill = new SolidColorBrush(Color.FromUInt32(0xFF000000 | color)),
            });
        }
        return new Viewbox {
            Width = size, Height = size, Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center, Child = canvas,
        };
    }
}
