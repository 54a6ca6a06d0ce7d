using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Layout;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// The pre-workspace sign-in flow: the onboarding title bar over the current sign-in screen.
/// </summary>
public sealed class SignInPage : UserControl {
    public SignInPage(bool animated = true, AuthStep? step = null) {
        Background = OB.White;
        var content = new Grid();
        var screen = new SignInScreen(false, step: step, animated: animated);
        Screen = screen;
        Grid.SetRow(screen, 1); // Beneath the title bar's row.
        content.RowDefinitions = new RowDefinitions("Auto,*");
        content.Children.Add(new OnboardingTitleBar());
        content.Children.Add(screen);
        Content = content;
    }

    /// <summary>The sign-in screen this page shows.</summary>
    public SignInScreen Screen { get; }

    static readonly Regex MarkdownLink =
        new(@"\[([^\]]+)\]\(([^)\s]+)\)");

    /// <summary>The legal notice's markdown: [text](URL) links among plain caption runs. A link
    /// without an absolute URL shows as plain text, and a short punctuation run right after a link
    /// stays joined to it.</summary>
    internal static WrapPanel LegalNotice(string markdown, HorizontalAlignment alignment) {
        // Text without spaces, such as a script written without word gaps, gets no gap between
        // runs so the pieces read as one line.
        var panel = new WrapPanel { HorizontalAlignment = alignment,
            ItemSpacing = markdown.Contains(' ') ? 3 : 0, LineSpacing = 2 };
        Control? lastLink = null;
        int position = 0;
        void AddText(string text) {
            text = text.Trim();
            if (text.Length == 0) { return; }
            // Only a run of one or two characters with no letters or digits, such as "." or ").",
            // is treated as trailing punctuation.
            if (text.Length <= 2 && !text.Any(char.IsLetterOrDigit) && lastLink is not null) {
                var link = lastLink;
                // The run joins the link only if the link is still the last child; if text came in
                // between, the punctuation stands on its own.
                if (panel.Children.Count > 0 && ReferenceEquals(panel.Children[^1], link)) {
                    // Punctuation right after its link: keep the pair together.
                    panel.Children.Remove(link);
                    panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { link, Widgets.Caption(text) } });
                    return;
                }
            }
            panel.Children.Add(Widgets.Caption(text));
        }
        foreach (Match match in MarkdownLink.Matches(markdown)) {
            AddText(markdown[position..match.Index]);
            // Only absolute URIs become links; a relative or malformed target drops to a plain
            // caption run.
            if (Uri.TryCreate(match.Groups[2].Value, UriKind.Absolute, out var url)) {
                panel.Children.Add(lastLink = Widgets.Link(match.Groups[1].Value, () => OpenUrl(url)));
            } else {
                AddText(match.Groups[1].Value); // No URL to open: the bare text stands alone.
            }
            // Advances past the whole match so the next plain run starts right after the closing
            // parenthesis.
            position = match.Index + match.Length;
        }
        // The tail after the last link; with no links at all, this is the whole notice.
        AddText(markdown[position..]);
        return panel;
    }

    internal static void OpenUrl(Uri url) {
        // The shell hands the URL to the default browser.
        try {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                FileName = url.ToString(), UseShellExecute = true,
            });
        } catch (Exception exception) {
            Log.Error("App", $"Couldn't open {url}: {exception.Message}");
        }
    }
}
