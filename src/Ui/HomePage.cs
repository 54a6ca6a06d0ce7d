/*
 * Builds the home dashboard from shared app state and rebuilds it when that state changes. The
 * constructor builds the layout once with three content slots: a header above the history list, a
 * side column, and a slot pinned to the bottom. Refresh fills all three by calling the card
 * builders. Each builder reads the shared singletons and returns a control, or null when its card
 * does not apply, so Refresh adds only the cards that are relevant. Word counts are shortened by
 * Compact, which picks thousand or ten-thousand units from the UI language.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// Dashboard: greeting, setup and shortcut-collision banners above the history list, with a side
/// column for stats and plan, and the coach re-ask card pinned to the bottom.
/// </summary>
public sealed class HomePage : UserControl
{
    /// <summary>
    /// These slots are the same instances for the page's whole lifetime; Refresh only swaps their
    /// Content, so the layout built in the constructor is never rebuilt.
    /// </summary>
    private readonly ContentControl _head = new();
    private readonly ContentControl _side = new();
    private readonly ContentControl _bottom = new() { VerticalAlignment = VerticalAlignment.Bottom,
                                                       HorizontalAlignment = HorizontalAlignment.Center,
                                                       Margin = new Thickness(24, 0, 24, 24) };

    public HomePage()
    {
        // The three columns are a star-sized main area, a 20-unit gutter and a fixed 200-wide
        // column at index 2, where _side is placed.
        Grid main = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,20,200"),
            Children =
            {
                new StackPanel { Children = { _head, new HistoryList() } },
                PageKit.Column(_side, 2)
            }
        };
        // Moves the side cards 52 units down and pins them to the top, so they keep their natural
        // height instead of stretching alongside the history list.
        _side.Margin = new Thickness(0, 52, 0, 0);
        _side.VerticalAlignment = VerticalAlignment.Top;
        // The Panel overlays _bottom on the page; because _bottom is bottom-aligned and centered,
        // the re-ask card sits over the lower middle of the page.
        Content = new Panel { Children = { PageKit.Page(main, 840), _bottom } };
        // Fills the slots once so the page has content before any change notification arrives.
        Refresh();

        // Ties Refresh to these six shared objects, so a change in any of them rebuilds every card
        // from current state.
        FrameKit.RebuildOn(this, Refresh,
            SessionStore.Shared, Settings.Shared, CoachData.Shared, HistoryStore.Shared,
            OnboardingAfter.Shared, GetStarted.Shared);
        // Each time the page enters the visual tree, coach data is asked to reload if stale; a
        // reload reaches the page through the CoachData rebuild hook above.
        AttachedToVisualTree += (_, _) => CoachData.Shared.RefreshIfStaleAsync();
    }

    private void Refresh()
    {
        StackPanel head = new();
        head.Children.Add(PageKit.PageHeader(Greeting()));
        // The setup card appears whenever the session cannot dictate, whatever the reason;
        // SetupCard picks its copy from the gap.
        if (!SessionStore.Shared.State.CanDictate)
            head.Children.Add(PageKit.Spaced(SetupCard(), bottom: 22));
        // The collision banner is added only when CollisionCard returns a control.
        if (CollisionCard() is { } collision) head.Children.Add(PageKit.Spaced(collision, bottom: 22));
        _head.Content = head;

        StackPanel stats = new() { Spacing = 14 };
        stats.Children.Add(StatsCard());
        if (PlanCard() is { } plan) stats.Children.Add(plan);
        _side.Content = stats;

        // A null result clears the slot, so the card disappears once ShouldReask turns false.
        _bottom.Content = CoachReaskCardSlot();
    }

    /// Mac's coachReaskCard.
    private static Control? CoachReaskCardSlot()
    {
        if (!OnboardingAfter.Shared.ShouldReask(HistoryStore.Shared.Entries, Settings.Shared.Coaching))
            return null;
        // The answer callback goes to OnboardingAfter, which is one of the objects that trigger a
        // rebuild.
        return new CoachReaskCard(OnboardingAfter.Shared.AnswerReask) { MaxWidth = 560 };
    }

    private static string Greeting()
    {
        SessionStore.SessionState session = SessionStore.Shared.State;
        // Signed-out users are greeted with the environment's display name rather than an account
        // name.
        if (!session.IsSignedIn) return L.T("home.greeting.welcome %@", Env.DisplayName);
        // Takes the first space-separated word, so "A B" gives "A"; a name starting with a space
        // yields an empty first word and falls back to the nameless greeting.
        string? first = session.User?.DisplayName?.Split(' ').FirstOrDefault();
        return string.IsNullOrEmpty(first) ? L.T("home.greeting.welcomeBack")
                                           : L.T("home.greeting.welcomeBackName %@", first);
    }

    /// HomeView.setupCard.
    private static Control SetupCard()
    {
        // A null gap gets the sign-in copy; WordsUsedUp has its own title, and every other gap
        // shares the "one more step" title.
        SessionStore.EntitlementGap? gap = SessionStore.Shared.Gap;
        string title = gap switch
        {
            null => L.T("home.setup.signIn.title"),
            SessionStore.EntitlementGap.WordsUsedUp => L.T("home.setup.wordsUsedUp.title"),
            _ => L.T("home.setup.oneMoreStep.title")
        };
        // A null gap has no body text; any gap other than WordsUsedUp or Subscribe gets the
        // invite-code detail.
        string? detail = gap switch
        {
            SessionStore.EntitlementGap.WordsUsedUp => L.T("home.setup.wordsUsedUp.detail"),
            SessionStore.EntitlementGap.Subscribe => L.T("home.setup.subscribe.detail"),
            null => null,
            _ => L.T("home.setup.inviteCode.detail")
        };
        // The button uses the gap's own action text when EntitlementGapCopy provides one, and
        // otherwise the sign-in label.
        string button = (gap is { } g ? EntitlementGapCopy.Action(g) : null)
                        ?? L.T("home.setup.signIn.button");
        // Every variant opens the same entitlement flow; only the wording differs.
        Border action = FrameKit.Button(button, MainWindowModel.Shared.ShowEntitlement,
                                         FrameKit.ButtonKind.Dark, sizeToContent: true);
        // Without a detail line, the 14-unit gap moves under the title, so the button keeps the
        // same spacing in both layouts.
        return PageKit.Banner(PageKit.Wash.Redwood, null,
            detail is null
                ? [PageKit.Spaced(PageKit.BannerTitle(title), bottom: 14), action]
                : [PageKit.BannerTitle(title), PageKit.Spaced(PageKit.BannerBody(detail), bottom: 14), action]);
    }

    /// HomeView.collisionBanner.
    private Control? CollisionCard()
    {
        // Only the first dictation advice is shown; its index selects which dictation shortcut
        // collides.
        if (ShortcutCollisions.FirstDictationAdvice() is not var (index, advice)) return null;
        Shortcut? held = ShortcutBindingInfo.Current(ShortcutBinding.Dictation)[index];
        // The dismissal stores the shortcut itself, so binding a different colliding shortcut
        // later brings the banner back.
        if (held.Equals(Settings.Shared.CollisionNoticeDismissed)) return null; // remembered

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (advice.Suggestion is { } suggestion)
        {
            actions.Children.Add(FrameKit.Button(
                L.T("win.shortcuts.collision.useInstead %@", suggestion.DisplayString),
                () => { Settings.Shared.CollisionNoticeDismissed = held;
                        // The old shortcut is marked dismissed before the suggestion replaces it
                        // at the same index.
                        ShortcutBindingInfo.Assign(ShortcutBinding.Dictation, suggestion, index); },
                FrameKit.ButtonKind.Dark, sizeToContent: true));
        }
        else
        {
            // Without a suggestion, the banner can only send the user to the shortcut settings.
            actions.Children.Add(FrameKit.Button(L.T("win.home.collision.change"),
                () => MainWindowModel.Shared.OpenSettings(SettingsSection.Shortcuts),
                FrameKit.ButtonKind.Dark, sizeToContent: true));
        }
        // Keep records the current shortcut as dismissed, which hides the banner on the next
        // rebuild.
        actions.Children.Add(FrameKit.Button(L.T("win.home.collision.keep"),
            () => Settings.Shared.CollisionNoticeDismissed = held,
            FrameKit.ButtonKind.Soft, sizeToContent: true));

        return PageKit.Banner(PageKit.Wash.Redwood, null,
        [
            PageKit.BannerTitle(L.T("win.home.collision.title"), 22),
            PageKit.Spaced(PageKit.BannerBody(advice.Collision.Message), bottom: 14),
            actions
        ]);
    }

    // ---- stats ----

    private static Control StatsCard()
    {
        HistoryStore history = HistoryStore.Shared;
        HistoryStore.TotalsData totals = history.Totals;
        bool loaded = history.IsLoaded;
        // Reports the totals to GetStarted on every rebuild, as a side effect of building the
        // card.
        GetStarted.Shared.NoteTotals(totals);
        StackPanel stack = new() { Spacing = 8, Margin = new Thickness(18, 16) };
        // Until history has loaded, each figure shows a dash instead of a zero.
        stack.Children.Add(Stat(loaded ? Compact(totals.Words) : "—", L.T("home.stats.words")));
        // A null share also shows a dash; "P0" prints a whole percentage, so 0.42 becomes "42%" in
        // en-US.
        stack.Children.Add(Stat(loaded ? history.EnglishShare()?.ToString("P0", L.Culture) ?? "—" : "—",
                                 L.T("home.stats.saidInEnglish")));
        stack.Children.Add(Stat(loaded ? totals.StreakDays.ToString(L.Culture) : "—",
                                 L.T("home.stats.streak")));

        CoachData coach = CoachData.Shared;
        StackPanel words = new() { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(PageKit.Text(L.T("home.level.title"), 14, Frame.Ink, FontWeight.SemiBold));
        if (coach.Band is { } band)
        {
            words.Children.Add(PageKit.Text(band + " · " + LevelCopy.Name(band), 12.5, Frame.Text3));
            // Only the first element of StartBand is shown, as the band the user rose from.
            if (coach.StartBand is var (from, _))
                words.Children.Add(PageKit.Text(L.T("home.level.upFrom %@", from), 12.5, Frame.Accent));
        }
        else words.Children.Add(PageKit.Text(L.T("home.level.none"), 12.5, Frame.Text3));

        Grid level = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(18, 14) };
        level.Children.Add(words);
        // The bars go in the Auto column 1, so the text column takes the remaining width.
        level.Children.Add(PageKit.Spaced(PageKit.Column(LevelBars(coach.Band), 1), left: 8));

        // Only the level row opens the coach's levels — the numbers above stay inert.
        PressableBorder levelRow = FrameKit.Pressable(new PressableBorder
        {
            Child = level, CornerRadius = new CornerRadius(0, 0, 12, 12)
        }, () => MainWindowModel.Shared.ShowCoach(CoachTab.Levels),
           name: L.T("home.level.title"));
        // ClipToBounds with the 12-unit radius keeps the level row's background inside the card's
        // rounded corners; the row's own bottom radius matches.
        Border card = new() { Background = PageKit.StatFill,
                               CornerRadius = new CornerRadius(12), ClipToBounds = true,
                               Child = new StackPanel
                               {
                                   Children =
                                   {
                                       stack,
                                       new Border { Height = 1, Background = PageKit.TabLine },
                                       levelRow
                                   }
                               } };
        return card;
    }

    /// <summary>
    /// Value and label share one wrapping TextBlock, so a long label wraps under the number.
    /// </summary>
    private static Control Stat(string value, string label) => new TextBlock
    {
        TextWrapping = TextWrapping.Wrap,
        Inlines =
        {
            new Avalonia.Controls.Documents.Run(value)
            {
                FontFamily = Frame.Display, FontSize = 25, Foreground = Frame.Ink
            },
            new Avalonia.Controls.Documents.Run("  " + label)
            {
                FontSize = 13, Foreground = Frame.Text2
            }
        }
    };

    private static Control LevelBars(string? band)
    {
        // The highlight is the band's position in CoachData.Bands, or -1 when there is no band or
        // it is not listed; with -1, no bar is marked and all of them get the lightest fill.
        int highlight = band is null ? -1 : CoachData.Bands.ToList().IndexOf(band);
        StackPanel bars = new() { Orientation = Orientation.Horizontal, Spacing = 3,
                                   Height = 50, VerticalAlignment = VerticalAlignment.Center };
        // Only band indices 2 to 5 are drawn; a band at 0 or 1 leaves every bar light, and one at
        // 6 or more fills every bar in the middle shade.
        for (int i = 2; i < 6; i++)
        {
            StackPanel slot = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Bottom };
            // A dot above the bar marks the current band.
            if (i == highlight)
                slot.Children.Add(new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                                                Background = Frame.Poppy, HorizontalAlignment = HorizontalAlignment.Center });
            // Heights grow by 9 per step: 12, 21, 30 and 39 for indices 2 to 5.
            slot.Children.Add(new Border
            {
                Width = 9, Height = 12 + (i - 2) * 9, CornerRadius = new CornerRadius(2),
                Background = i == highlight ? Frame.Accent
                           : (i < highlight ? PageKit.Solid(0xA9CDB2) : PageKit.Solid(0xDCE6DE))
            });
            bars.Children.Add(slot);
        }
        return bars;
    }

    /// Free-word allowance or paid plan; nothing when neither applies.
    private static Control? PlanCard()
    {
        SessionStore service = SessionStore.Shared;
        SessionStore.Subscription? sub = service.State.Subscription;
        // Signed-out users see no plan card, even if a subscription is cached.
        if (sub is null || !service.State.IsSignedIn) return null;
        StackPanel stack = new() { Spacing = 6, Margin = new Thickness(18, 14) };
        // The free allowance takes precedence over a paid plan when both flags are set.
        if (sub.OnAllowance && sub.Allowance is { } allowance)
        {
            stack.Children.Add(PageKit.Text(L.T("home.plan.freeWords"), 13, Frame.Ink, FontWeight.SemiBold));
            // The meter shows used over free, so 1,500 of 2,000 gives 0.75; Max(1, …) keeps a zero
            // allowance from dividing by zero.
            stack.Children.Add(FrameKit.Meter(allowance.WordsUsed / (double)Math.Max(1, allowance.FreeWords)));
            stack.Children.Add(PageKit.Text(L.T("home.plan.used %@ %@",
                allowance.WordsUsed.ToString("N0", L.Culture),
                allowance.FreeWords.ToString("N0", L.Culture)), 12.5, Frame.Muted));
            // Upgrade is offered only when billing reports it is available.
            if (service.CurrentBilling.Available)
                stack.Children.Add(PageKit.Spaced(FrameKit.Button(
                    L.T("frame.user.upgrade"), () => MainWindowModel.Shared.OpenSettings(SettingsSection.Plans),
                    FrameKit.ButtonKind.Dark, sizeToContent: true), top: 4));
        }
        else if (sub.IsPaid)
        {
            // Any plan value other than "yearly" shows the monthly label.
            string?   plan = sub.Plan == "yearly" ? L.T("settings.general.plan.yearlyPlan")
                                                   : L.T("settings.general.plan.monthlyPlan");
            stack.Children.Add(PageKit.Text(L.T("home.plan.title"), 13, Frame.Ink, FontWeight.SemiBold));
            stack.Children.Add(PageKit.Text(plan, 12.5, Frame.Muted));
            stack.Children.Add(PageKit.Spaced(FrameKit.Button(
                L.T("home.plan.manage"), () => MainWindowModel.Shared.OpenSettings(SettingsSection.Plans),
                FrameKit.ButtonKind.Soft, sizeToContent: true), top: 4));
        }
        else return null;
        return new Border
        {
            Background = PageKit.StatFill, CornerRadius = new CornerRadius(12), Child = stack
        };
    }

    // ---- Locale.Compact ----

    /// `K`/`M` for Latin, 万/亿 for CJK, 만/억 for Korean, mil/M for Spanish
    /// (Locale.Compact.short).
    public static string Compact(int n)
    {
        CultureInfo culture = L.Culture;
        // Chinese, Japanese and Korean group by ten thousand and a hundred million; Spanish and
        // all other languages group by thousand and million.
        var (d1, u1, d2, u2) = L.Language switch
        {
            "zh-Hans" => (10_000, "万", 100_000_000, "亿"),
            "zh-Hant" => (10_000, "萬", 100_000_000, "億"),
            "ja" => (10_000, "万", 100_000_000, "億"),
            "ko" => (10_000, "만", 100_000_000, "억"),
            "es" => (1_000, " mil", 1_000_000, " M"),
            _ => (1_000, "K", 1_000_000, "M")
        };
        // The larger unit is tried first: 12,345 with the default units gives 12.345, shown as
        // "12.3K", and in zh-Hans gives 1.2345, shown as "1.2万".
        if (n >= d2) return Short(n / (double)d2, culture) + u2;
        if (n >= d1) return Short(n / (double)d1, culture) + u1;
        // Values below the first unit, negatives included, print as plain integers in the UI
        // culture.
        return n.ToString(culture);
    }

    /// `%g` with one fraction digit — drops a clean decimal (1.0 → "1").
    private static string Short(double value, CultureInfo culture)
        => value.ToString("0.#", culture);
}
