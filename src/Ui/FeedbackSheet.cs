/*
 * Shows the feedback modal over the shared FeedbackModel, drawing either the entry form or a
 * thank-you view depending on the model's phase. Controls write straight back to the model, and
 * the model's change notices drive redraws: a Text change only refreshes the send button, while
 * any other change runs Build on the UI thread. The sheet listens only while it is in the visual
 * tree. The send button from the latest form is kept in a field so it can be updated without a
 * rebuild.
 */
using Avalonia;
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using NorneVik.Core;

namespace NorneVik.Ui;

// Feedback: kind chips, message, optional screenshot, one-click diagnostic
// switch, send. Rebuilds when the model changes.
public sealed class FeedbackSheet : UserControl
{
    /// <summary>
    /// The model is the shared instance, so its state outlives this control and is picked up again
    /// by the next sheet.
    /// </summary>
    private readonly FeedbackModel _model = FeedbackModel.Shared;

    /// <summary>
    /// Send button from the most recent Form call; null until one has run.
    /// </summary>
    private Border? _send;

    public FeedbackSheet()
    {
        Width = 520;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        Build();
        // Subscribing on attach and unsubscribing on detach keeps a closed sheet from still
        // reacting to, and being kept alive by, the shared model's event.
        AttachedToVisualTree += (_, _) => _model.PropertyChanged += OnModelChanged;
        DetachedFromVisualTree += (_, _) => _model.PropertyChanged -= OnModelChanged;
    }

    /// <summary>
    /// Work is posted to the UI thread, so notices raised on another thread still touch controls on
    /// it, and the work runs after the current handler returns.
    /// </summary>
    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Text only feeds the send button's enabled state; every other
        // change rebuilds the content.
        if (e.PropertyName == "Text")
            Dispatcher.UIThread.Post(UpdateSend);
        else
            Dispatcher.UIThread.Post(Build);
    }

    private void UpdateSend()
    {
        // Returns without doing anything before any form has been built.
        if (_send is null) return;
        _send.IsEnabled = _model.CanSend;
        // Half opacity gives the disabled look; enabled state and opacity both follow CanSend.
        _send.Opacity = _model.CanSend ? 1 : 0.5;
    }

    private void Build()
    {
        var stack = new StackPanel { Spacing = 14, Margin = new Thickness(24) };

        stack.Children.Add(new TextBlock
        {
            Text = L.T("feedback.title"),
            FontFamily = Frame.Display,
            FontSize = Frame.SheetTitleSize,
            Foreground = Frame.Ink,
            Margin = new Thickness(0, 0, 36, 0), // off the close button
        });

        // The Sent phase replaces the form with the thank-you view; every other phase, including
        // Sending and Failed, shows the form.
        if (_model.Phase == FeedbackModel.PhaseKind.Sent) Sent(stack);
        else Form(stack);

        var overlay = new Panel();
        overlay.Children.Add(stack);
        overlay.Children.Add(FrameKit.CloseButton(Close));
        Content = FrameKit.ModalSurface(overlay, 14);
    }

    /// <summary>
    /// Clearing the main window's overlay closes the sheet; the close button, Cancel and Done all
    /// use it, and it leaves the model untouched.
    /// </summary>
    private static void Close() => MainWindowModel.Shared.Overlay = null;

    // ----- form -----

    private void Form(StackPanel stack)
    {
            // Chips.
            var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // One chip per Kind value, highlighted when it matches Selected; clicking stores that
            // kind in the model, and unless that notice is named Text, the resulting rebuild shows
            // the new highlight and placeholder.
            foreach (var k in Enum.GetValues<NorneVik.Core.FeedbackReport.Kind>())
            {
                var captured = k;
                chips.Children.Add(FrameKit.SegmentChip(
                    NorneVik.Core.FeedbackReport.Title(k),
                    _model.Selected == k,
                    () => _model.Selected = captured));
            }
            stack.Children.Add(chips);

            // Message editor: Ctrl+Enter sends.
            var editor = new TextBox
            {
                Text = _model.Text,
                Watermark = FeedbackModel.Placeholder(_model.Selected),
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 96,
                FontSize = 13.5,
                Foreground = Frame.Ink,
                Background = Brushes.White,
                BorderBrush = Frame.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 9),
                VerticalContentAlignment = VerticalAlignment.Top,
            };
            // Each keystroke writes to the model; the resulting Text notice only updates the send
            // button, so this TextBox is not replaced while typing. A null Text is stored as
            // empty.
            editor.TextChanged += (_, _) => _model.Text = editor.Text ?? "";
            // Registered on the tunnelling route, so Ctrl+Enter reaches this handler before the
            // TextBox inserts a newline, and marking it handled stops that newline; plain Enter
            // still falls through and adds a line.
            editor.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Control))
                {
                    _model.Send();
                    e.Handled = true;
                }
            }, RoutingStrategies.Tunnel);
            stack.Children.Add(editor);

            // Screenshot row, only when the capture took.
            if (_model.Screenshot is { } shot) stack.Children.Add(ScreenshotRow(shot));

            // Diagnostics row.
            stack.Children.Add(FrameKitRow(
                L.T("feedback.diagnostics.title"), L.T("feedback.diagnostics.detail"),
                FrameKit.Switch(_model.IncludeDiagnostics,
                    on => _model.IncludeDiagnostics = on,
                    L.T("feedback.diagnostics.title"))));

            // On failure the banner shows the model's message, or an empty string when none is
            // set, plus a link that calls EmailInstead.
            if (_model.Phase == FeedbackModel.PhaseKind.Failed)
            {
                var banner = new StackPanel { Spacing = 6 };
                banner.Children.Add(Widgets.ErrorBanner(
                    L.T("feedback.failed %@", _model.FailureMessage ?? "")));
                var mailto = FrameKit.LinkButton(L.T("feedback.emailInstead"), _model.EmailInstead);
                mailto.HorizontalAlignment = HorizontalAlignment.Left;
                banner.Children.Add(mailto);
                stack.Children.Add(banner);
            }

            // Footer: privacy line · Cancel · Send.
            var footer = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Margin = new Thickness(0, 4, 0, 0),
            };
            footer.Children.Add(new TextBlock
            {
                Text = L.T("feedback.footer"),
                FontSize = 12,
                Foreground = Frame.Muted,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });
            var cancel = FrameKit.Button(L.T("common.cancel"), Close, FrameKit.ButtonKind.Soft);
            cancel.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(cancel, 1);
            footer.Children.Add(cancel);

            // While sending, the label becomes an ellipsis and opacity is forced to full, so the
            // button reads as busy rather than disabled whatever CanSend returns.
            var sending = _model.Phase == FeedbackModel.PhaseKind.Sending;
            _send = FrameKit.Button(sending ? "…" : L.T("feedback.send"),
                _model.Send, FrameKit.ButtonKind.Dark, enabled: _model.CanSend);
            if (sending) _send.Opacity = 1; // spinner state, not disabled
            _send.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(_send, 2);
            footer.Children.Add(_send);

            stack.Children.Add(footer);
    }

    // A trailing-switch row (the dictionary-setting shape).
    private static Control FrameKitRow(string title, string detail, Control trailing)
    {
        // Title and detail fill the star column; the trailing control goes in the Auto column with
        // a left gap. The row sets the trailing control's column and margin itself, overwriting
        // any it had.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var texts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13.5,
            FontWeight = FontWeight.SemiBold,
            Foreground = Frame.Ink,
        });
        texts.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 12.5,
            Foreground = Frame.Text3,
            TextWrapping = TextWrapping.Wrap,
        });
        row.Children.Add(texts);
        Grid.SetColumn(trailing, 1);
        trailing.Margin = new Thickness(16, 0, 0, 0);
        row.Children.Add(trailing);
        return row;
    }

    private Control ScreenshotRow(Avalonia.Media.Imaging.Bitmap shot)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // ClipToBounds keeps the filled image inside the rounded corners; the thumbnail is dimmed
        // to 0.55 while the screenshot is excluded.
        var thumb = new Border
        {
            Width = 84, Height = 54,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            BorderBrush = Frame.Line, BorderThickness = new Thickness(1),
            Opacity = _model.IncludeScreenshot ? 1 : 0.55,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Image { Source = shot, Stretch = Avalonia.Media.Stretch.UniformToFill },
        };
        row.Children.Add(thumb);

        var texts = new StackPanel
        {
            Spacing = 2, Margin = new Thickness(12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(texts, 1);
        texts.Children.Add(new TextBlock
        {
            Text = L.T("feedback.screenshot.title"), FontSize = 13, FontWeight = FontWeight.SemiBold,
            Foreground = Frame.Ink,
        });
        texts.Children.Add(new TextBlock
        {
            Text = L.T("feedback.screenshot.optIn %@", Env.DisplayName),
            FontSize = 12, Foreground = Frame.Muted, TextWrapping = TextWrapping.Wrap,
        });
        row.Children.Add(texts);

        // Flipping the switch writes IncludeScreenshot; a rebuild from that notice redraws the
        // thumbnail at its new opacity.
        var toggle = FrameKit.Switch(_model.IncludeScreenshot,
            on => _model.IncludeScreenshot = on, L.T("feedback.screenshot.title"));
        Grid.SetColumn(toggle, 2);
        row.Children.Add(toggle);

        return new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = Frame.GroupFill,
            Padding = new Thickness(12, 10),
            Child = row,
        };
    }

    /// <summary>
    /// Shows a header with an accent icon and title, a detail line formatted with the model's
    /// SentSeq, and a Done button that closes the sheet.
    /// </summary>
    private void Sent(StackPanel stack)
    {
            // Icon + title over the detail text.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            header.Children.Add(Icons.Glyph("\ue73e", 18, Frame.Accent, 26));
            var title = new TextBlock
            {
                Text = L.T("feedback.thanks.title"), FontSize = 15, FontWeight = FontWeight.SemiBold,
                Foreground = Frame.Ink, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            Grid.SetColumn(title, 1);
            header.Children.Add(title);
            stack.Children.Add(header);
            stack.Children.Add(new TextBlock
            {
                Text = L.T("feedback.thanks.detail %lld", _model.SentSeq),
                FontSize = 13, Foreground = Frame.Text3, TextWrapping = TextWrapping.Wrap,
            });
            var done = FrameKit.Button(L.T("common.done"), Close, FrameKit.ButtonKind.Dark);
            done.HorizontalAlignment = HorizontalAlignment.Right;
            stack.Children.Add(done);
    }
}
