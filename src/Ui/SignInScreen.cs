/*
 * Shows either a chooser of sign-in methods beside a decorative hero pane, or one account step
 * whose view comes from AccountStepView. Go records the step, builds that step's view (or none for
 * the chooser) and calls Rebuild, and the Build override then returns the step view or a fresh
 * chooser. Go is passed to AccountStepView.Build as a callback, so a step can move to another step
 * or back to the chooser. The chooser reads SessionStore.Shared on every rebuild, so watched
 * session changes redraw its buttons, wait row and error. MiniPill is a static decorative pill
 * shown inside the hero.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// Sign-in screen: a chooser of sign-in methods beside a hero pane, or a single account
/// step (such as create or recover) once one is picked. Used inside the walkthrough and
/// on its own.
/// </summary>
public sealed class SignInScreen : ObScreen
{
    /// <summary>
    /// Picks the chooser's footer link: a skip that advances the walkthrough Flow, or a link that
    /// ends the SignInGate.
    /// </summary>
    private readonly bool _inWalkthrough;
    /// <summary>
    /// Starts as the chooser. Build decides what to show from _stepScreen, not from this value.
    /// </summary>
    private AuthStep _step = new AuthStep.Chooser();
    /// <summary>
    /// Null while the chooser is showing. Otherwise Build returns this same instance on every
    /// rebuild until Go replaces it, so session-driven rebuilds don't recreate the step view.
    /// </summary>
    private AccountScreen? _stepScreen;

    /// <summary>
    /// _inWalkthrough is assigned before the first Rebuild because Chooser reads it while building
    /// the footer.
    /// </summary>
    public SignInScreen(bool inWalkthrough, bool animated = true, AuthStep? step = null) : base(animated)
    {
        _inWalkthrough = inWalkthrough;
        // Rebuild when the session's busy state, error or browser wait changes.
        Watch(SessionStore.Shared, nameof(SessionStore.IsBusy), nameof(SessionStore.LastError),
            nameof(SessionStore.SignInBrowser));
        // Open straight on a given step; otherwise show the chooser.
        if (step != null) Go(step); else Rebuild();
    }

    /// <summary>
    /// The current step's view, or null while the chooser is showing.
    /// </summary>
    public AccountScreen? StepScreen => _stepScreen;

    /// <summary>
    /// Navigating to a Chooser step clears _stepScreen, so the following Rebuild draws the chooser
    /// again.
    /// </summary>
    private void Go(AuthStep step)
    {
        _step = step;
        _stepScreen = step is AuthStep.Chooser ? null : AccountStepView.Build(step, Go);
        Rebuild();
        // Focus is posted at Loaded priority instead of being set inline, so it runs after the
        // rebuilt content is in place. If the step has no TextBox, the null-conditional call does
        // nothing.
        if (_stepScreen != null) // the step's first text field takes focus
            Dispatcher.UIThread.Post(
                () => FirstField(_stepScreen)?.Focus(NavigationMethod.Unspecified, KeyModifiers.None),
                DispatcherPriority.Loaded);
    }

    // The first TextBox among the logical descendants.
    private static TextBox? FirstField(Control root) =>
        root.GetLogicalDescendants().OfType<TextBox>().FirstOrDefault();

    // A chosen step fills the screen as-is; otherwise the chooser is shown.
    protected override Control Build()
    {
        if (_stepScreen != null)
        {
            // The step's primary control replaces the Apple button as the screen's default action
            // for as long as the step is shown.
            DefaultAction = _stepScreen.Primary;
            return _stepScreen;
        }
        return Chooser();
    }

    /// <summary>The method chooser: Apple, Google and username sign-in, the browser-wait row,
    /// the last error, the skip or look-around link and the recovery link, beside the hero.</summary>
    private Control Chooser()
    {
        var stack = new StackPanel { Margin = new Thickness(56, 32) };
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 30) };
        var mark = Brand.Mark(22);
        // Brand.Mark can return null, in which case the brand row shows only the wordmark text.
        if (mark != null) brand.Children.Add(mark);
        brand.Children.Add(new TextBlock { Text = "NorneVik", FontFamily = OB.Serif, FontSize = 20, Foreground = OB.Ink,
            VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(brand);
        var title = OB.Text(L.T("onboarding.signIn.title"), 28, OB.Ink, FontWeight.Bold, markdown: true);
        title.Margin = new Thickness(0, 0, 0, 10);
        stack.Children.Add(title);
        var subtitle = OB.Text(L.T("onboarding.signIn.subtitle"), 15, OB.Text3, markdown: true);
        subtitle.Margin = new Thickness(0, 0, 0, 26);
        stack.Children.Add(subtitle);

        var store = SessionStore.Shared;
        Pressable? apple = null;
        // The returned task is discarded with `_ =`, so the click handler returns at once without
        // awaiting the sign-in or observing its exceptions.
        apple = OB.Button(L.T("onboarding.signIn.apple"),
            () => _ = AccountActions.SignInWithAppleAsync(),
            OB.ButtonKind.Dark, enabled: !store.IsBusy);
        var google = OB.Button(L.T("onboarding.signIn.google"),
            () => _ = AccountActions.SignInWithGoogleAsync(),
            OB.ButtonKind.White, enabled: !store.IsBusy, leading: SignInButtons.GoogleGlyph(16));
        // The username route opens the Create account step rather than signing in directly.
        var username = OB.Button(L.T("account.useUsername"),
            () => Go(new AuthStep.Create()),
            OB.ButtonKind.White, enabled: !store.IsBusy);
        // or — between the OAuth buttons and the username fallback.
        var orRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            ColumnSpacing = 12, Margin = new Thickness(0, 2),
        };
        // No column is set here, so this hairline sits in column 0, to the left of the label.
        orRow.Children.Add(new Border { Height = 1, Background = OB.Hairline, VerticalAlignment = VerticalAlignment.Center });
        var orLabel = OB.Text(L.T("account.or"), 12.5, OB.Faint);
        Grid.SetColumn(orLabel, 1);
        orRow.Children.Add(orLabel);
        var orRule = new Border { Height = 1, Background = OB.Hairline, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(orRule, 2);
        orRow.Children.Add(orRule);
        var methods = new StackPanel { Spacing = 10 };
        methods.Children.Add(apple);
        methods.Children.Add(google);
        methods.Children.Add(orRow);
        methods.Children.Add(username);
        stack.Children.Add(methods);

        // A browser waiting on its callback, with a cancel link.
        if (store.SignInBrowser is { } waiting)
        {
            var waitRow = new WrapPanel { ItemSpacing = 8, Margin = new Thickness(0, 12, 0, 0) };
            waitRow.Children.Add(OB.Text(L.T("signIn.waitingForBrowser %@", waiting), 12.5, OB.Muted, markdown: true));
            waitRow.Children.Add(OB.Link(L.T("common.cancel"), AccountActions.CancelSignIn, OB.Accent, 12.5));
            stack.Children.Add(waitRow);
        }
        // The property pattern skips both a null and a zero-length LastError, so no empty error
        // line is added.
        if (store.LastError is { Length: > 0 } err)
        {
            var error = OB.Text(err, 12.5, OB.Danger, markdown: true);
            error.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(error);
        }

        // Skip in the walkthrough; "look around first" on its own.
        var footer = _inWalkthrough
            ? OB.Link(L.T("common.skip"), Flow.Advance, OB.Muted, 14)
            : OB.Link(L.T("signIn.lookAround"), () => SignInGate.Shared.End(), OB.Muted, 13);
        footer.HorizontalAlignment = HorizontalAlignment.Center;
        footer.Margin = new Thickness(0, 16, 0, 0);
        stack.Children.Add(footer);

        // The "Lost your username?" question, below the skip link.
        var helpRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) };
        var helpLabel = OB.Text(L.T("account.lost"), 13, OB.Text3);
        helpLabel.VerticalAlignment = VerticalAlignment.Center;
        helpRow.Children.Add(helpLabel);
        // The recovery link opens the RecoverCode step through Go, just as the username button
        // opens Create.
        helpRow.Children.Add(OB.Link(L.T("account.lost.link"), () => Go(new AuthStep.RecoverCode()),
            OB.Accent, 13, null, FontWeight.SemiBold));
        stack.Children.Add(helpRow);

        // Set on every rebuild so the default action points at the newly built Apple button, not a
        // button from an earlier build.
        DefaultAction = apple;
        // The terms and privacy URLs are passed as strings into the two %@ placeholders of the
        // footer text.
        var footerNote = OB.Prose(
            L.T("onboarding.signIn.footer %@ %@", Env.TermsUrl.ToString(), Env.PrivacyUrl.ToString()),
            12.5, OB.Muted, OB.Accent, TextAlignment.Center);
        footerNote.Margin = new Thickness(56, 8, 56, 28);
        // The star row holds the scrolling stack and the Auto row pins the footer note below it,
        // so the note stays outside the scroll area.
        var left = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), Background = OB.White };
        stack.VerticalAlignment = VerticalAlignment.Center;
        left.Children.Add(new ObScroll(stack));
        Grid.SetRow(footerNote, 1);
        left.Children.Add(footerNote);
        // The two panes split the width 45 to 55. At 1000 px wide, for example, the chooser gets
        // 450 px and the hero 550 px.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("45*,55*") };
        grid.Children.Add(left);
        var hero = Hero();
        Grid.SetColumn(hero, 1);
        grid.Children.Add(hero);
        return grid;
    }

    /// <summary>The hero pane: a headline, a sample messages card and two sample pills
    /// over a soft gradient backdrop.</summary>
    private static Control Hero()
    {
        var hero = new Grid();
        // A top-to-bottom vertical gradient through three stops: at the top, the middle and the
        // bottom.
        hero.Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.FromRgb(227, 234, 238), 0), new GradientStop(Color.FromRgb(244, 241, 230), 0.5), new GradientStop(Color.FromRgb(237, 240, 226), 1) },
        };
        // Clipping keeps the radial glow added next from painting outside the hero's bounds.
        hero.ClipToBounds = true;
        // Ambient warmth toward the right.
        hero.Children.Add(new Border { Background = new RadialGradientBrush
        {
            Center = new RelativePoint(0.85, 0.4, RelativeUnit.Relative),
            GradientOrigin = new RelativePoint(0.85, 0.4, RelativeUnit.Relative),
            RadiusX = new RelativeScalar(0.6, RelativeUnit.Relative), RadiusY = new RelativeScalar(0.5, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.FromArgb(179, 247, 228, 194), 0), new GradientStop(Color.FromArgb(0, 247, 228, 194), 1) },
        }});
        // MaxWidth caps the text column at 440 px, so on a wide hero the headline wraps instead of
        // stretching.
        var text = new StackPanel { Margin = new Thickness(48, 32), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, MaxWidth = 440 };
        var headline = OB.Title(L.T("onboarding.signIn.hero"), 42, OB.Ink, emphasis: OB.Accent,
            align: TextAlignment.Center);
        headline.Margin = new Thickness(0, 0, 0, 22);
        text.Children.Add(headline);
        text.Children.Add(MessagesCard());
        // A sample voice pill and a sample tip line.
        var pill = new MiniPill { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        // The trailing false is passed straight to the TipLinePill constructor along with the two
        // localized halves.
        var tip = new TipLinePill(L.T("onboarding.sample.tipBefore"), L.T("onboarding.sample.tipAfter"), false)
        { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        text.Children.Add(pill);
        text.Children.Add(tip);
        // Wrapped in ObScroll so the headline, card and pills stay reachable when the hero is
        // shorter than its content.
        hero.Children.Add(new ObScroll(text));
        return hero;
    }

    /// <summary>A sample messages card: a header, one friend's message and an own reply.</summary>
    private static Control MessagesCard()
    {
        // A 38 px header bar with a bottom hairline, a small square icon and the card title.
        var header = new Border
        {
            Height = 38, Padding = new Thickness(14, 0),
            Background = OB.Hex(0xF6F5F1, 1),
            BorderBrush = OB.Hairline, BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9, VerticalAlignment = VerticalAlignment.Center, Children =
            {
                new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(4), Background = OB.Hex(0x9DBB8A, 1) },
                OB.Text(L.T("onboarding.signIn.messages"), 13, OB.Ink, FontWeight.SemiBold),
            }},
        };
        // A local helper that builds one message row: a fixed 30 px avatar column and a body
        // column that takes the remaining width.
        Control FriendRow(string name, string body)
        {
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
            // The avatar is top-aligned so it stays beside the name when the body wraps onto
            // several lines.
            g.Children.Add(new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(7),
                Background = OB.Hex(0xE8A89C, 1), VerticalAlignment = VerticalAlignment.Top });
            var col = new StackPanel { Spacing = 2 };
            col.Children.Add(OB.Text(name, 13, OB.Ink, FontWeight.SemiBold, markdown: true));
            col.Children.Add(OB.Text(body, 13, OB.Ink, markdown: true));
            Grid.SetColumn(col, 1);
            g.Children.Add(col);
            return g;
        }
        // The reply is set apart from the friend's message by a 1.5 px accent border.
        var reply = new Border
        {
            Padding = new Thickness(12, 10), CornerRadius = new CornerRadius(8), Background = OB.White,
            BorderBrush = OB.Accent, BorderThickness = new Thickness(1.5),
            Child = OB.Text(L.T("onboarding.signIn.reply"), 13, OB.Ink, markdown: true),
        };
        // ClipToBounds makes the header's background follow the card's 12 px rounded corners.
        return new Border
        {
            MaxWidth = 380, CornerRadius = new CornerRadius(12), Background = OB.White,
            BorderBrush = OB.Hairline, BorderThickness = new Thickness(1),
            BoxShadow = OB.Shadow(6, 28, 0.06),
            ClipToBounds = true,
            Child = new StackPanel { Children =
            {
                header,
                new StackPanel { Margin = new Thickness(14), Spacing = 12, Children =
                {
                    FriendRow("Priya", L.T("onboarding.signIn.priya")),
                    reply,
                }},
            }},
        };
    }
}

/// <summary>A small white pill: a microphone badge beside a static voice waveform.</summary>
public sealed class MiniPill : Border
{
    public MiniPill()
    {
        // Each value is one bar's height in pixels. The 12 bars at 1.6 px wide with 1.5 px gaps
        // make the waveform 12 × 1.6 + 11 × 1.5 = 35.7 px wide.
        double[] bars = { 5, 9, 12, 7, 13, 10, 6, 11, 8, 12, 6, 9 };
        var wave = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1.5,
            VerticalAlignment = VerticalAlignment.Center };
        foreach (var h in bars)
            wave.Children.Add(new Border { Width = 1.6, Height = h, CornerRadius = new CornerRadius(0.8), Background = OB.Text2 });
        // The glyph is centred inside the 16 × 16 round badge built below.
        var mic = OB.Glyph("\uE720", 8, OB.Muted);
        mic.HorizontalAlignment = HorizontalAlignment.Center;
        Padding = new Thickness(10, 7);
        // The content is 16 px tall and the padding adds 7 px above and below, for 30 px in all. A
        // radius of 16 is at least half of that, so both ends are fully rounded.
        CornerRadius = new CornerRadius(16);
        Background = OB.White;
        BoxShadow = OB.Shadow(2, 12, 0.08);
        Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
        {
            new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = OB.Well, Child = mic },
            new Border { Height = 16, Padding = new Thickness(12, 0), CornerRadius = new CornerRadius(8),
                Background = OB.Hex(0xF7F6F2, 1), BorderBrush = OB.Hairline, BorderThickness = new Thickness(1), Child = wave },
        }};
    }
}
