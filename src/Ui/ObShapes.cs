using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;
namespace NorneVik.Ui;

/// <summary>Shared screen shapes, so every step builds its layout here instead of re-deriving it.
/// <b>Split</b> = a white left pane (back link, the step's content, then the Skip link and continue
/// button pinned below, with the help pill at its bottom-left) beside a sand pane holding the art,
/// divided <b>45 % / 55 %</b>.
/// <b>Card</b> = the step's content centered over a contour pattern, with the back link top-left and
/// the Skip link top-right.</summary>
public static class ObShapes
{
    // ───────────────────────────────────────────────────────────────────────────────── Split

    /// <summary>The 45 / 55 split. <paramref name="left"/> renders under the back link in a scrolling
    /// area; the continue button sits pinned below it, with <paramref name="secondary"/> (when given)
    /// right under it. <paramref name="setDefault"/> is given the continue button so this shape owns
    /// the step-default assignment. <paramref name="right"/> fills the sand pane.</summary>
    public static Control Split(ObScreen screen, Pressable continueButton, Control left, Control right,
                                Action<Pressable> setDefault, Pressable? secondary = null)
    {
        // The flow is read once per build, so the back and skip links reflect the step current at
        // the time this shape is made.
        var flow = OnboardingFlow.Shared;

        // Left: the back link, then the step's own content.
        var content = new StackPanel();
        if (flow.CanGoBack)
        {
            var back = OB.Link(L.T("common.back"), flow.GoBack, OB.Ink, 14, "\uE72B");
            back.Margin = new Thickness(0, 0, 0, 26);
            content.Children.Add(back);
        }
        content.Children.Add(left);
        content.Margin = new Thickness(56, 44, 56, 16);

        var actions = new StackPanel { Spacing = 8 };
        actions.Margin = new Thickness(56, 12, 56, 44);
        // On gated and survey steps, Skip appears above continue only while continue is disabled,
        // and is decided when the layout is built; enabling the button later does not remove the
        // link, nor does disabling it later add one.
        if (OnboardingFlow.IsGated(flow.CurrentStep) || OnboardingFlow.IsSurvey(flow.CurrentStep))
        {
            if (!continueButton.IsEnabled)
            {
                var skip = OB.Link(L.T("common.skip"), flow.Advance, OB.Muted, 14);
                skip.HorizontalAlignment = HorizontalAlignment.Center;
                actions.Children.Add(skip);
            }
        }
        continueButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        actions.Children.Add(continueButton);
        if (secondary is not null)
        {
            secondary.HorizontalAlignment = HorizontalAlignment.Center;
            secondary.Margin = new Thickness(0, 6, 0, 0);
            actions.Children.Add(secondary);
        }
        // Called after the button is placed so the step's default action always points at the
        // button actually shown.
        setDefault(continueButton);

        // The content scrolls; the actions stay pinned below it.
        var leftGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), Background = OB.White };
        // The content is wrapped in a Panel before scrolling so its margin lives inside the
        // scrolled area rather than on the scroller.
        leftGrid.Children.Add(new ObScroll(new Panel { Children = { content } }));
        Grid.SetRow(actions, 1);
        leftGrid.Children.Add(actions);

        // The help pill floats over the left pane's bottom-left corner.
        var help = HelpPill();
        help.Margin = new Thickness(12);
        help.HorizontalAlignment = HorizontalAlignment.Left;
        help.VerticalAlignment = VerticalAlignment.Bottom;
        // Spanning both rows lets the pill sit at the pane's bottom-left over the pinned actions;
        // the actions' 56-pixel side margin keeps the button clear of it.
        Grid.SetRowSpan(help, 2);
        Grid.SetRow(help, 0);
        leftGrid.Children.Add(help);

        // Star sizing keeps the 45 / 55 ratio at any window width; for example, a 1000-pixel
        // window gives 450 and 550.
        var split = new Grid { ColumnDefinitions = new ColumnDefinitions("45*,55*") };
        split.Children.Add(leftGrid); // 45%
        var destination = new Panel { Background = OB.Sand, Children = { right } };
        Grid.SetColumn(destination, 1);
        split.Children.Add(destination); // 55%
        return split;
    }

    /// <summary>The Split shape's art: uniformly scaled, capped in size and centered in the sand pane.</summary>
    public static Control SplitArt(string name)
    {
        var art = OB.Art(name, Stretch.Uniform);
        // The caps bound the art, and Uniform keeps its aspect ratio, so wide windows leave sand
        // around it.
        art.MaxWidth = 470;
        art.MaxHeight = 376;
        art.Margin = new Thickness(40, 0);
        art.HorizontalAlignment = HorizontalAlignment.Center;
        art.VerticalAlignment = VerticalAlignment.Center;
        return art;
    }

    /// <summary>The Split heading — title over an optional lead; steps that mix fonts in their title
    /// pass a pre-styled <paramref name="titleControl"/> in its place.</summary>
    public static Control SplitHeading(string title, string? subtitle = null, Control? titleControl = null)
    {
        var wrap = new StackPanel { Spacing = 10 };
        wrap.Margin = new Thickness(0, 0, 0, 22);
        wrap.Children.Add(titleControl ?? OB.Title(title));
        if (subtitle is not null)
            wrap.Children.Add(OB.Text(subtitle, 15, OB.Text3));
        return wrap;
    }

    // ────────────────────────────────────────────────────────────────────────────────── Card

    /// <summary>The contour pattern (clipped), the step's content centered and scrollable over it,
    /// the back link top-left and, on gated steps, the Skip link top-right.</summary>
    public static Control Card(Control content)
    {
        var flow = OnboardingFlow.Shared;
        // Clipping here keeps the UniformToFill pattern, which overflows the card, from drawing
        // outside it.
        var window = new Grid { ClipToBounds = true };

        // The contour pattern, clipped to the card and ignored by hit-testing.
        var pattern = OB.Art("ob-card-contour", Stretch.UniformToFill);
        pattern.VerticalAlignment = VerticalAlignment.Top;
        pattern.HorizontalAlignment = HorizontalAlignment.Center;
        // The pattern sits under the scroller and links, so it must not take pointer input.
        pattern.IsHitTestVisible = false;
        var clip = new Panel { ClipToBounds = true };
        clip.Children.Add(pattern);
        window.Children.Add(clip);

        content.Margin = new Thickness(56, 64);
        content.VerticalAlignment = VerticalAlignment.Center;
        content.HorizontalAlignment = HorizontalAlignment.Center;
        // The scroller is added after the pattern so content draws on top; the top bar is added
        // last so its links stay clickable above scrolled content.
        window.Children.Add(new ObScroll(content));

        var topBar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        topBar.Margin = new Thickness(56, 22, 56, 0);
        topBar.VerticalAlignment = VerticalAlignment.Top;
        if (flow.CanGoBack)
            topBar.Children.Add(OB.Link(L.T("common.back"), flow.GoBack, OB.Ink, 14, "\uE72B"));
        // Unlike Split, the card's Skip depends only on the gated check, not on a survey step or a
        // disabled button.
        if (OnboardingFlow.IsGated(flow.CurrentStep))
        {
            var skip = OB.Link(L.T("common.skip"), flow.Advance, OB.Muted, 14);
            Grid.SetColumn(skip, 2);
            topBar.Children.Add(skip);
        }
        window.Children.Add(topBar);
        return window;
    }

    /// <summary>The card heading: a centered title over a centered, width-capped lead; the
    /// <paramref name="titleControl"/> hook mixes fonts in the title.</summary>
    public static Control CardHeading(string title, string? subtitle = null, Control? titleControl = null)
    {
        var wrap = new StackPanel { Spacing = 10 };
        wrap.Margin = new Thickness(0, 0, 0, 26);
        wrap.HorizontalAlignment = HorizontalAlignment.Center;
        // A supplied title control is used as given; only its horizontal alignment is set here.
        var title_ = titleControl ?? OB.Title(title, align: TextAlignment.Center);
        title_.HorizontalAlignment = HorizontalAlignment.Center;
        wrap.Children.Add(title_);
        if (subtitle is not null)
        {
            var lead = OB.Text(subtitle, 15, OB.Text3, FontWeight.Normal, true, TextAlignment.Center);
            // Capping the lead keeps wide windows from stretching it into a single long line.
            lead.MaxWidth = 560;
            lead.HorizontalAlignment = HorizontalAlignment.Center;
            wrap.Children.Add(lead);
        }
        return wrap;
    }

    // ──────────────────────────────────────────────────────────────────────────────── Shared

    /// <summary>The help pill: a flyout with the feedback, privacy and terms links.</summary>
    public static Control HelpPill()
    {
        var pill = new Pressable
        {
            Padding = new Thickness(9, 5), CornerRadius = new CornerRadius(12),
            Child = new TextBlock { Text = L.T("onboarding.help"), FontSize = 12.5, Foreground = OB.Text2 },
        };
        // Pressed takes priority over hover so the press colour shows while the pointer is still
        // over the pill.
        pill.Paint = s => pill.Background = s.Pressed ? OB.Line : s.Hover ? OB.Soft : OB.GroupFill;
        AutomationProperties.SetName(pill, L.T("onboarding.help"));
        pill.Click += () =>
        {
            // A new flyout is built on every click, so the labels are read from the current
            // localisation each time it opens.
            var flyout = new MenuFlyout { Placement = PlacementMode.TopEdgeAlignedLeft };
            var feedback = new MenuItem { Header = L.T("menu.help.feedback") };
            feedback.Click += (_, _) => SignInPage.OpenUrl(new Uri("mailto:support@alnemex.com"));
            var privacy = new MenuItem { Header = L.T("settings.general.privacy") };
            privacy.Click += (_, _) => SignInPage.OpenUrl(Env.PrivacyUrl);
            var terms = new MenuItem { Header = L.T("settings.general.terms") };
            terms.Click += (_, _) => SignInPage.OpenUrl(Env.TermsUrl);
            flyout.Items.Add(feedback);
            flyout.Items.Add(new Separator());
            flyout.Items.Add(privacy);
            flyout.Items.Add(terms);
            flyout.ShowAt(pill);
        };
        return pill;
    }
}
