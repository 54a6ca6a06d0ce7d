/*
 * Wraps the Turnstile widget in a fixed-height, clipped box, with a hidden failure row below it
 * that holds a retry link. The public constructor hosts a live TurnstileView that reports events
 * to the caller. Preview builds the same layout around a static drawing and leaves the view null,
 * so Reload does nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Platform;
using System;

namespace NorneVik.Ui
{
    // Cloudflare's own check, shown only for a site that asks for it.
    public sealed class TurnstileBox : StackPanel
    {
        private readonly TurnstileView? _view;
        private readonly Control _failed;

        public TurnstileBox(Uri url, Action<TurnstileEvent> onEvent, Action retry)
            : this(new TurnstileView(url, onEvent), retry)
        { }

        /// <summary>
        /// Takes any Control so that Preview can reuse the layout; _view is set only when the
        /// control is a TurnstileView.
        /// </summary>
        private TurnstileBox(Control widget, Action retry)
        {
            _view = widget as TurnstileView;
            Spacing = 7;
            Margin = new Thickness(0, 0, 0, 16);

            // The height is fixed at 65 and clipped, so whatever the widget draws cannot change
            // the size of the form.
            var box = new Border { Height = 65, CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = widget };
            Avalonia.Automation.AutomationProperties.SetName(box, L.T("account.turnstile.label"));
            Children.Add(box);

            var failed = new WrapPanel { ItemSpacing = 6 };
            var failedText = OB.Text(L.T("account.turnstile.failed"), 12.5, OB.Danger, wrap: true);
            failedText.VerticalAlignment = VerticalAlignment.Center;
            failed.Children.Add(failedText);
            var reload = OB.Link(L.T("account.turnstile.retry"), retry, OB.Ink);
            // The link is underlined only if its content is a TextBlock.
            if (reload.Child is TextBlock t) t.TextDecorations = TextDecorations.Underline;
            failed.Children.Add(reload);
            failed.IsVisible = false;
            _failed = failed;
            Children.Add(failed);
        }

        public void SetFailed(bool failed) => _failed.IsVisible = failed;

        public void Reload() => _view?.Reload();

        public static TurnstileBox Preview(bool passed)
        {
            Control mark = passed
                ? (Control)OB.Glyph("\uE73E", 14, OB.Accent)
                : new Border { Width = 22, Height = 22, BorderBrush = OB.MarkLine, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(3) };

            var card = new Border { Background = OB.Hex(0xFAFAFA), BorderBrush = OB.Hex(0xE0E0E0), BorderThickness = new Thickness(1), Padding = new Thickness(16, 0) };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(mark);
            row.Children.Add(OB.Text(passed ? "Success!" : "Verify you are human", 14, OB.Ink, wrap: false));
            card.Child = row;

            // The preview's retry link does nothing.
            return new TurnstileBox(card, () => { });
        }
    }
}
