/*
 * Shows a small, centred, topmost window once per settings store, pointing the user to the
 * notification-area icon. ShowIfNeeded records the shown flag in Settings.Shared before calling
 * Show. Show builds the window on the UI thread and fills it with View, whose button closes that
 * same window.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorneVik.Core;
using NorneVik.Platform;

namespace NorneVik.Ui;

/// A one-time pointer to where the app lives once its window closes.
public static class TrayHint
{
    public static void ShowIfNeeded()
    {
        // The flag is set before the window is built, so a second call never shows it again, even
        // if the first attempt fails partway.
        if (Settings.Shared.TrayHintShown)
            return;
        Settings.Shared.TrayHintShown = true;
        Show();
    }

    public static void Show()
    {
        // Posted so callers on any thread can use it, since Avalonia windows must be created and
        // shown on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            var window = new Window
            {
                Title = "",
                SizeToContent = SizeToContent.WidthAndHeight,
                CanResize = false,
                ShowInTaskbar = false,
            };
            window.Topmost = true;
            window.Background = Palette.Page;
            window.FontFamily = Style.Sans;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Passing window.Close as the done callback means the "got it" button closes the very
            // window that hosts the view.
            window.Content = View(window.Close);
            window.Show();
            window.Activate();
        });
    }

    /// <summary>
    /// Takes a callback rather than a window, so the view can be placed in any host. The callback
    /// runs when the primary button is clicked.
    /// </summary>
    public static Control View(Action done)
    {
        var gotIt = Widgets.PrimaryButton(L.T("menuBarHint.gotIt"), done);
        var root = new StackPanel
        {
            Width = 372,
            Spacing = 20,
            Margin = new Thickness(24, 12, 24, 24),
        };
        root.Children.Add(new TrayCornerIllustration(true));

        var text = new StackPanel { Spacing = 6 };
        text.Children.Add(new TextBlock
        {
            Text = L.T("menuBarHint.title %@", Env.DisplayName),
            TextWrapping = TextWrapping.Wrap,
            FontSize = Style.TitleSize,
            FontWeight = FontWeight.SemiBold,
            Foreground = Palette.Ink,
        });
        text.Children.Add(new TextBlock
        {
            Text = L.T("win.trayHint.body"),
            FontSize = Style.BodySize,
            Foreground = Palette.Secondary,
            LineHeight = 20,
            TextWrapping = TextWrapping.Wrap,
        });
        root.Children.Add(text);

        var buttons = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(gotIt);
        root.Children.Add(buttons);
        return root;
    }
}
