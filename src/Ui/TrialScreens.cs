/*
 * Builds two onboarding screens on SplitScreenBase, each creating its left column anew in Build
 * from SessionStore.Shared and registering with Watch for the store properties it reads.
 * PlanScreen shows the free allowance and prices, and keeps one code field across rebuilds; it
 * sends the trimmed code through AccountActions.RedeemAsync, with _redeeming guarding against a
 * second send. PaywallScreen offers yearly and monthly choice cards, a savings badge and a
 * per-month figure worked from the yearly price, and starts checkout with
 * AccountActions.SubscribeAsync. If the account is already covered, it finishes the flow instead.
 * Both screens show the store's LastError only when no other status line takes its place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>The screen for redeeming a free-allowance code.</summary>
public sealed class PlanScreen : SplitScreenBase
{
    /// <summary>
    /// Created once and reused by every Build, so typed text survives rebuilds; Build detaches it
    /// from the previous column before adding it again.
    /// </summary>
    private readonly TextBox _code;
    /// <summary>
    /// True from Apply until RedeemAsync returns; it blocks a second send and keeps the apply
    /// button disabled.
    /// </summary>
    private bool _redeeming;
    /// <summary>
    /// Result of the last redeem; when true, the confirmation line replaces any error.
    /// </summary>
    private bool _redeemed;
    /// <summary>
    /// The button from the latest Build, null before the first one, which is why TextChanged checks
    /// it.
    /// </summary>
    private Pressable? _apply;

    public PlanScreen(bool animated = true) : base(animated)
    {
        _code = new TextBox
        {
            Watermark = L.T("onboarding.plan.code.placeholder"),
            FontSize = 14,
            Height = 38,
            Padding = new Thickness(12, 9),
            CornerRadius = new CornerRadius(9),
            Background = OB.White,
            BorderBrush = OB.ChipLine,
            BorderThickness = new Thickness(1),
            Foreground = OB.Ink,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Enter submits the same way the button does; marking the key handled stops it from
        // travelling further.
        _code.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Apply(); e.Handled = true; } };
        _code.TextChanged += (_, _) =>
        {
            // Updates the current button in place without a rebuild, using the same rule Build
            // uses: non-blank text and no redeem in flight.
            if (_apply is not null) _apply.IsEnabled = !string.IsNullOrWhiteSpace(_code.Text) && !_redeeming;
        };
        // These names match the store members Build reads: State for the allowance, CurrentBilling
        // for prices and LastError for the message.
        Watch(SessionStore.Shared, "State", "CurrentBilling", "LastError");
        // Runs last, once _code exists, because Build places the field.
        Rebuild();
    }

    /// <summary>Free words the plan carries, or no figure at all when there is
    /// no allowance.</summary>
    public static int? FreeWords
    {
        get
        {
            // A missing subscription or allowance counts as 0; zero or less returns null, so 0
            // gives the no-allowance wording and 2000 gives 2000.
            var words = SessionStore.Shared.State.Subscription?.Allowance?.FreeWords ?? 0;
            return words > 0 ? words : null;
        }
    }

    /// <summary>
    /// Takes the first plan whose Interval matches and uses its Display text, or the fallback when
    /// there is no such plan or no Display.
    /// </summary>
    public static string Price(string interval, string fallback) =>
        SessionStore.Shared.CurrentBilling.Plans.FirstOrDefault(p => p.Interval == interval)?.Display ?? fallback;

    protected override Control Build()
    {
        // The field may already sit inside last pass's column.
        if (_code.Parent is Panel sitting) sitting.Children.Remove(_code);

        var words = FreeWords;
        var left = new StackPanel();
        // The count is formatted with N0 in L.Culture, so 12000 reads as "12,000" under an English
        // culture.
        left.Children.Add(words is { } free
            ? ObShapes.SplitHeading(L.T("onboarding.plan.title %@", free.ToString("N0", L.Culture)),
                L.T("onboarding.plan.subtitle"))
            : ObShapes.SplitHeading(L.T("onboarding.plan.titleNoAllowance"),
                L.T("onboarding.plan.subtitleNoAllowance")));

        var bullets = new StackPanel { Spacing = 12, Margin = new Thickness(0, 0, 0, 26) };
        bullets.Children.Add(Bullet(L.T("onboarding.plan.everything")));
        var month = Price("month", "$5.99");
        var year = Price("year", "$49");
        // With an allowance, the price bullet comes with a reminder bullet; without one, a single
        // priceOnly bullet is shown.
        if (words is not null)
        {
            bullets.Children.Add(Bullet(L.T("onboarding.plan.price %@ %@", month, year)));
            bullets.Children.Add(Bullet(L.T("onboarding.plan.reminder")));
        }
        else bullets.Children.Add(Bullet(L.T("onboarding.plan.priceOnly %@ %@", month, year)));
        left.Children.Add(bullets);

        var codeLabel = OB.Text(L.T("onboarding.plan.code"), 13.5, OB.Muted, FontWeight.Normal, true);
        codeLabel.Margin = new Thickness(0, 0, 0, 8);
        left.Children.Add(codeLabel);
        // Disabled until there is something to send.
        var applyButton = _apply = OB.Button(L.T("onboarding.plan.apply"), Apply,
            height: 38, enabled: !string.IsNullOrWhiteSpace(_code.Text) && !_redeeming);
        var entry = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };
        entry.Children.Add(_code);
        Grid.SetColumn(applyButton, 1);
        entry.Children.Add(applyButton);
        left.Children.Add(entry);

        if (_redeemed)
        {
            var done = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
            done.Children.Add(OB.Glyph("\uE73E", 12, OB.Accent));
            done.Children.Add(OB.Text(L.T("onboarding.plan.applied"), 13, OB.Accent, FontWeight.Normal, true));
            left.Children.Add(done);
        }
        else if (SessionStore.Shared.LastError is { Length: > 0 } msg && !string.IsNullOrEmpty(_code.Text))
        {
            var error = OB.Text(msg, 12.5, OB.Danger, FontWeight.Normal, true);
            error.Margin = new Thickness(0, 8, 0, 0);
            left.Children.Add(error);
        }

        // Continue is always allowed here; redeeming a code is optional.
        return Split(left, ObShapes.SplitArt("ob-plan-art"), canContinue: true,
            continueTitle: L.T("onboarding.plan.finish"));
    }

    private static Control Bullet(string text)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
        grid.Children.Add(OB.Text("✦", 14, OB.Ink));
        var label = OB.Text(text, 15, OB.Ink, FontWeight.Normal, true);
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        return grid;
    }

    private void Apply()
    {
        // Null text counts as empty and whitespace is trimmed, so "   " is never sent.
        var code = (_code.Text ?? "").Trim();
        if (code.Length == 0 || _redeeming) return;
        // The first rebuild disables the button while the request runs.
        _redeeming = true;
        RequestRebuild();
        // The await runs inside a UI-thread post, so both fields are set there; the second rebuild
        // shows the confirmation or the error.
        Dispatcher.UIThread.Post(async () =>
        {
            _redeemed = await AccountActions.RedeemAsync(code);
            _redeeming = false;
            RequestRebuild();
        });
    }

    /// <summary>Exposed for screenshots, which set the code without a round trip
    /// to the billing server.</summary>
    public void PreviewCode(string text, bool redeemed = false)
    {
        // Setting Text fires TextChanged, which updates the button; Rebuild then adds the
        // confirmation when redeemed is true.
        _code.Text = text;
        _redeemed = redeemed;
        Rebuild();
    }
}

/// <summary>The paywall screen. A member who is already covered is passed straight
/// through instead of being shown the plan cards.</summary>
public sealed class PaywallScreen : SplitScreenBase
{
    /// <summary>
    /// Selected card; yearly is preselected.
    /// </summary>
    private bool _yearly = true;
    /// <summary>
    /// Ensures Finish is posted only once, however many rebuilds follow.
    /// </summary>
    private bool _finished;

    /// <summary>Preview only: the screenshot campaign shows each option selected.</summary>
    public bool PreviewYearly
    {
        // An init setter runs after the constructor's Rebuild, so it rebuilds again to show the
        // chosen card.
        init { _yearly = value; Rebuild(); }
    }

    public PaywallScreen(bool animated = true) : base(animated)
    {
        Watch(SessionStore.Shared, "State", "CurrentBilling", "IsBusy", "IsAwaitingCheckout", "LastError");
        Rebuild();
    }

    private static SessionStore.Plan? PlanFor(string interval) =>
        SessionStore.Shared.CurrentBilling.Plans.FirstOrDefault(p => p.Interval == interval);

    /// <summary>The percentage saved by paying a year up front; a fixed figure when
    /// either plan is missing.</summary>
    public static int? Saving(IReadOnlyList<SessionStore.Plan> plans) =>
        plans.Any(p => p.Id == "monthly") && plans.Any(p => p.Id == "yearly")
            ? PlanCards.Saving(plans)
            : 32;

    /// <summary>The yearly price worked back to a month, from the server's own figures,
    /// keeping the currency symbol and its position as the server displays it.</summary>
    public static string PerMonth(SessionStore.Plan? yearly)
    {
        // With no yearly plan, a fixed figure is returned.
        if (yearly is null) return "$4.08";
        // Zero-decimal currencies print without a fractional part.
        var zeroDecimal = yearly.Currency.ToLowerInvariant() is "jpy" or "krw" or "vnd" or "clp" or "isk" or "ugx" or "pyg";
        // Cents divided by 100 per unit and by 12 months gives 1200; for example, 4900 gives
        // 4.0833, printed as "4.08".
        var monthly = yearly.AmountCents / 1200.0;
        var locale = System.Globalization.CultureInfo.InvariantCulture;
        // Keep the server's own currency symbol and position rather than guessing one.
        var figure = monthly.ToString(zeroDecimal ? "N0" : "N2", locale);
        // Finds the first run that starts with a digit and continues with digits, commas or dots,
        // then swaps it for the figure: "$49" becomes "$4.08", and "€49,00" becomes "€4.08".
        var match = System.Text.RegularExpressions.Regex.Match(yearly.Display, @"\d[\d,.]*");
        // If Display has no digits, it is returned unchanged.
        if (!match.Success) return yearly.Display;
        return yearly.Display[..match.Index] + figure + yearly.Display[(match.Index + match.Length)..];
    }

    protected override Control Build()
    {
        var state = SessionStore.Shared;
        // Already covered: finish the flow instead of showing the paywall.
        if (Animated && !_finished && OnboardingFlow.AccountCovered)
        {
            _finished = true;
            Dispatcher.UIThread.Post(Flow.Finish);
        }
        var plans = state.CurrentBilling.Plans;
        // Either flag disables continue and shows the waiting row.
        var busy = state.IsBusy || state.IsAwaitingCheckout;

        var left = new StackPanel();
        left.Children.Add(ObShapes.SplitHeading(L.T("onboarding.paywall.title"),
            L.T("onboarding.paywall.subtitle")));

        var bullets = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 20) };
        foreach (var key in new[]
        {
            "onboarding.paywall.dictation", "onboarding.paywall.translate",
            "onboarding.paywall.coach", "onboarding.paywall.dictionary", "onboarding.paywall.unlimited",
        }) bullets.Children.Add(Bullet(L.T(key)));
        left.Children.Add(bullets);

        // Tapping a card sets _yearly and rebuilds, which moves the selection.
        var yearly = OB.ChoiceCard(L.T("settings.general.plan.yearly"), _yearly, () => { _yearly = true; Rebuild(); },
            detail: L.T("onboarding.paywall.yearly.detail %@ %@", PlanScreen.Price("year", "$49"), PerMonth(PlanFor("year"))));
        Control yearlyCard = yearly;
        // The badge sits over the card in a Panel and ignores hit testing, so taps still reach the
        // card underneath.
        if (Saving(plans) is { } saving)
        {
            var badge = new Border
            {
                Padding = new Thickness(8, 2), Margin = new Thickness(0, 12, 14, 0), CornerRadius = new CornerRadius(6),
                Background = OB.AccentTint, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false,
                Child = OB.Text(L.T("settings.plans.save %lld", saving), 11.5, OB.AccentText, FontWeight.SemiBold),
            };
            var stack = new Panel();
            stack.Children.Add(yearly);
            stack.Children.Add(badge);
            yearlyCard = stack;
        }
        var monthly = OB.ChoiceCard(L.T("settings.general.plan.monthly"), !_yearly, () => { _yearly = false; Rebuild(); },
            detail: L.T("onboarding.paywall.monthly.detail %@", PlanScreen.Price("month", "$5.99")));
        left.Children.Add(new StackPanel { Spacing = 10, Children = { yearlyCard, monthly } });

        // While busy, the waiting row takes precedence over any error.
        if (busy)
        {
            var waiting = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 12, 0, 0) };
            waiting.Children.Add(OB.Text(L.T("settings.general.checkout.waiting"), 12.5, OB.Muted));
            waiting.Children.Add(OB.Link(L.T("common.cancel"), AccountActions.CancelCheckoutWait, OB.Accent, 12.5));
            left.Children.Add(waiting);
        }
        else if (state.LastError is { Length: > 0 } err)
        {
            var error = OB.Text(err, 12.5, OB.Danger, FontWeight.Normal, true);
            error.Margin = new Thickness(0, 12, 0, 0);
            left.Children.Add(error);
        }

        var footnote = OB.Text(L.T("onboarding.paywall.footnote"), 12.5, OB.Text3, FontWeight.Normal, true);
        footnote.Margin = new Thickness(0, 14, 0, 0);
        left.Children.Add(footnote);

        return Split(left, ObShapes.SplitArt("ob-goal-art"), canContinue: !busy,
            continueTitle: L.T("onboarding.paywall.subscribe"), onContinue: Subscribe,
            secondaryTitle: L.T("onboarding.paywall.trial"), onSecondary: () =>
            {
                // The trial option first drops any pending checkout wait, then moves on.
                AccountActions.CancelCheckoutWait();
                Flow.Advance();
            });
    }

    private void Subscribe()
    {
        // Uses the server's plan id for the chosen interval, falling back to "yearly" or
        // "monthly", the ids Saving also checks for.
        var id = PlanFor(_yearly ? "year" : "month")?.Id ?? (_yearly ? "yearly" : "monthly");
        // Started without awaiting; meanwhile Build reflects progress through the watched IsBusy,
        // IsAwaitingCheckout and LastError.
        AccountActions.SubscribeAsync(id);
    }

    private static Control Bullet(string text)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
        // Slightly smaller sizes than PlanScreen's bullets, to fit five lines plus two cards.
        grid.Children.Add(OB.Text("✦", 13, OB.Ink));
        var label = OB.Text(text, 14.5, OB.Ink, FontWeight.Normal, true);
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        return grid;
    }
}
