/*
 * Shows a modal sheet for redeeming a code: signed-in users get a redeem field plus any error
 * stored on the shared session, and signed-out users get a button that opens the account settings.
 * Build assembles the whole content tree from current state. It runs again after a successful
 * redemption and through the rebuild hook registered on the shared session.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using NorneVik.Core;

namespace NorneVik.Ui;

// Redeem a code for a signed-in user; signed-out users get the gentle
// nudge with a jump into the account section. Rebuilds on session
// change.
public sealed class CodeSheet : UserControl
{
    public CodeSheet()
    {
        Width = 420;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        // The flag is static, so every CodeSheet shares it; resetting it here starts each new
        // sheet in the unredeemed state.
        _redeemed = false;
        // Clears any error left from an earlier attempt, since Build shows LastError whenever it
        // is non-empty.
        SessionStore.Shared.LastError = null;
        Build();
        FrameKit.RebuildOn(this, Build, SessionStore.Shared);
    }

    private void Build()
    {
        var session = SessionStore.Shared;
        var content = new StackPanel { Margin = new Thickness(22) };

        content.Children.Add(new TextBlock
        {
            Text = L.T("code.title"), FontFamily = Frame.Display, FontSize = Frame.SheetTitleSize,
            Foreground = Frame.Ink, Margin = new Thickness(0, 0, 36, 0),
        });
        content.Children.Add(new TextBlock
        {
            Text = L.T(_redeemed ? "code.redeemed" : "code.subtitle"),
            FontSize = 13,
            Foreground = _redeemed ? Frame.Accent : Frame.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 16),
        });

        if (session.State.IsSignedIn)
        {
            // On success the flag is set and the sheet rebuilt, so the subtitle switches to the
            // redeemed text in the accent color.
            content.Children.Add(RedeemField.Build(
                "DW-XXXX-XXXX", prominent: true,
                onRedeemed: () => { _redeemed = true; Build(); }));
            if (session.LastError is { Length: > 0 } err)
                content.Children.Add(new TextBlock
                {
                    Text = err, FontSize = 12, Foreground = Frame.Danger,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
                });
        }
        else
        {
            content.Children.Add(FrameKit.Button(L.T("frame.user.signIn"),
                () => MainWindowModel.Shared.OpenSettings(SettingsSection.Account),
                FrameKit.ButtonKind.Dark));
        }

        content.Children.Add(new TextBlock
        {
            Text = L.T("code.later"),
            FontSize = 12, Foreground = Frame.Muted, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 0),
        });

        var overlay = new Panel();
        overlay.Children.Add(content);
        overlay.Children.Add(FrameKit.CloseButton(
            () => MainWindowModel.Shared.Overlay = null));
        // Each Build replaces the whole content, so nothing from a previous build is kept.
        Content = FrameKit.ModalSurface(overlay, 14);
    }

    // Reset whenever a new sheet is made; set once a code is redeemed.
    private static bool _redeemed;
}
