/*
 * Builds the Settings → Plans page as one Avalonia StackPanel from the active subscription, the
 * last known subscription and the billing offer. Build takes one of three paths. If the last
 * subscription may not offer, it shows the subscriber's plan card, the features and a portal or
 * App Store footer. If billing has no plans, it shows the caller's fallback and a redeem field.
 * Otherwise it shows a standing block, the monthly and yearly picker, an optional checkout-wait
 * row, the features and a footer with the code link. Saving and PerMonth work out the figures in
 * the yearly card's note, and button enabled states read SessionStore.Shared flags only when the
 * page is built.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// Settings → Plans. One column:
///   * standing — a top-up (or a pass left with nothing to buy over) shows
///     what the subscriber has, alongside the plans present
///   * subscriber — the plan they have, with its own controls
///   * offering — monthly / yearly / redeem, picked only while there is
///     something to pick
///   * commitment — one short line above the code link
public static class PlansSettings
{
    /// <summary>
    /// Each brush is an expression-bodied property, so every read creates a new SolidColorBrush
    /// instead of sharing one instance.
    /// </summary>
    static IBrush Sand => new SolidColorBrush(Color.Parse("#F0ECDC"));
    static IBrush Hairline => new SolidColorBrush(Color.Parse("#E3DECB"));
    static IBrush BestFill => new SolidColorBrush(Color.Parse("#F3F6EE"));

    /// <summary>
    /// Shared text factory: the colour falls back to Frame.Muted when none is given, and wrapping
    /// is always on.
    /// </summary>
    static TextBlock Text(string value, double size = 13, IBrush? color = null) => new()
    {
        Text = value, FontSize = size, Foreground = color ?? Frame.Muted, TextWrapping = TextWrapping.Wrap
    };

    static Border Standing(Control content) => new()
    {
        Background = Sand, CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12), Child = content
    };

    /// <summary>
    /// Formats an ISO timestamp as a short date in L.Culture; input that does not parse comes back
    /// unchanged rather than throwing.
    /// </summary>
    static string Day(string iso) =>
        DateTimeOffset.TryParse(iso, out var at) ? at.ToString("d", L.Culture) : iso;

    /// <summary>
    /// The caller owns the code-field state: showingCode decides whether the field is drawn, and
    /// toggleCode only runs the caller's action, so the caller must rebuild the page for a toggle
    /// to show. The fallback is called at most once per build, and only on paths that have nothing
    /// better to show.
    /// </summary>
    public static Control Build(SessionStore.Subscription? active,
                                SessionStore.Subscription last,
                                SessionStore.Billing billing,
                                bool showingCode,
                                Action toggleCode,
                                Func<Control> fallback)
    {
        var column = new StackPanel { Spacing = 0 };
        // With no card on this path, the whole page is just the fallback; no features, footer or
        // redeem field are added.
        if (!last.MayOffer)
        {
            // a top-up on the pass, or a pass with nothing to buy over: what
            // they have, with its own way forward, alongside the plans present
            if (last.Card is not { } card) return fallback();
            column.Children.Add(Standing(Subscriber(card)));
            column.Children.Add(Lead("settings.plans.sub.heading"));
            column.Children.Add(Features());
            // Portal management wins over App Store management when both are set, and a card with
            // neither gets no footer.
            if (card.ManagedInPortal)
            {
                // The task from ManageSubscriptionAsync is discarded, so the click handler returns
                // without waiting for it.
                var link = FrameKit.LinkButton(
                    L.T("settings.plans.sub.footer.stripe %@",
                        L.T("settings.plans.sub.manage")),
                    () => _ = AccountActions.ManageSubscriptionAsync(),
                    11.5);
                // Wrapping is forced only when the link's child really is a TextBlock, so that the
                // long footer sentence can break across lines.
                if (link.Child is TextBlock linkText) linkText.TextWrapping = TextWrapping.Wrap;
                column.Children.Add(Footer(link));
            }
            else if (card.ManagedOnIPhone)
            {
                column.Children.Add(Footer(Text(L.T("settings.plans.sub.footer.appStore"), 11.5)));
            }
            return column;
        }

        // This path adds the redeem field whatever showingCode says, because there is no code link
        // to reveal it.
        if (!billing.Available || billing.Plans.Count == 0)
        {
            // no plan offer this open — the fallback says so; the redeem
            // field still follows
            column.Children.Add(fallback());
            var redeem = RedeemField.Build(L.T("settings.plans.code.placeholder"));
            redeem.Margin = new Thickness(0, 16, 0, 0);
            column.Children.Add(redeem);
            return column;
        }

        if (active?.OnAllowance == true && active.Allowance is { } allowance)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
            // The denominator is at least 1, so a zero allowance cannot divide by zero. For
            // example, 1,500 words used of 2,000 gives 0.75.
            var meter = FrameKit.Meter((double)allowance.WordsUsed / Math.Max(1, allowance.FreeWords));
            meter.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(meter);
            // The words left are clamped at zero, so 2,500 used of 2,000 reads as 0 left of 2,000
            // rather than a negative count.
            var left = Text(L.T("settings.plans.free.left %@ %@", Math.Max(0, allowance.FreeWords - allowance.WordsUsed).ToString("N0", L.Culture), allowance.FreeWords.ToString("N0", L.Culture)), 12.5);
            left.SetValue(Grid.ColumnProperty, 1);
            grid.Children.Add(left);
            column.Children.Add(Standing(grid));
        }
        else if (active is not null)
        {
            var subscriber = new StackPanel { Spacing = 4 };
            var title = Text(L.T("settings.general.beta.title"), 14, Frame.Ink);
            title.FontWeight = FontWeight.SemiBold;
            subscriber.Children.Add(CheckedTitle(title));
            subscriber.Children.Add(Text(active.ExpiresAt is { } until ? L.T("settings.plans.beta.until %@", Day(until)) : L.T("settings.plans.beta.detail"), 12.5));
            column.Children.Add(Standing(subscriber));
        }
        else
        {
            column.Children.Add(fallback());
        }

        column.Children.Add(Lead("settings.plans.offer.title"));
        var picker = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 12, Margin = new Thickness(0, 12, 0, 0) };
        // Only the first plan of each interval is used, and plans with any other interval are
        // ignored. If there is no monthly plan, the yearly card still goes into column 1 and
        // column 0 stays empty.
        var monthly = billing.Plans.FirstOrDefault(p => p.Interval == "month");
        var yearly = billing.Plans.FirstOrDefault(p => p.Interval == "year");
        if (monthly is not null) picker.Children.Add(Offer(monthly, null));
        if (yearly is not null)
        {
            var card = Offer(yearly, Saving(billing.Plans));
            card.SetValue(Grid.ColumnProperty, 1);
            picker.Children.Add(card);
        }
        column.Children.Add(picker);
        // The flag is read once here, so the wait row appears or goes away only when the page is
        // rebuilt.
        if (SessionStore.Shared.IsAwaitingCheckout)
        {
            // while the checkout is open elsewhere, say so and let the wait
            // be cancelled
            var wait = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 12, 0, 0) };
            wait.Children.Add(Text(L.T("settings.general.checkout.waiting"), 12));
            wait.Children.Add(FrameKit.LinkButton(L.T("common.cancel"), AccountActions.CancelCheckoutWait));
            column.Children.Add(wait);
        }

        column.Children.Add(Features());

        // commitment, above the code link
        var tail = new StackPanel { Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center };
        var commitment = Text(L.T("settings.plans.footer.commitment"), 13, Frame.Ink);
        commitment.FontWeight = FontWeight.SemiBold;
        commitment.TextAlignment = TextAlignment.Center;
        tail.Children.Add(commitment);
        tail.Children.Add(Text(L.T("settings.plans.footer.stripe"), 11.5));
        tail.Children.Add(FrameKit.LinkButton(L.T("settings.plans.haveCode"), toggleCode));
        // Every child, including the link button, is centred on its own, because the panel's
        // centring alone would not centre the items inside it.
        foreach (var line in tail.Children) line.HorizontalAlignment = HorizontalAlignment.Center;
        column.Children.Add(Footer(tail));
        if (showingCode)
        {
            // the code field opens below the footer once the link is pressed
            var codeField = RedeemField.Build(L.T("settings.plans.code.placeholder"));
            codeField.Margin = new Thickness(0, 14, 0, 0);
            column.Children.Add(codeField);
        }
        return column;
    }

    /// <summary>
    /// Whatever key gives the heading, the subtitle beneath it is always the offer subtitle.
    /// </summary>
    static Control Lead(string key)
    {
        var lead = new StackPanel { Spacing = 4 };
        lead.Margin = new Thickness(2, 22, 2, 14);
        var title = Text(L.T(key), 25, Frame.Ink);
        title.FontFamily = Frame.Display;
        lead.Children.Add(title);
        lead.Children.Add(Text(L.T("settings.plans.offer.subtitle"), 13));
        return lead;
    }

    static Control Features()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 18, Margin = new Thickness(4, 20, 4, 0) };
        // In each inner array the first key is the column heading and the rest are its items; the
        // outer index picks the grid column.
        string[][] columns =
        [
            ["settings.plans.features.dictation", "settings.plans.include.unlimited", "settings.plans.include.devices", "settings.plans.include.cleanup", "settings.plans.include.terms"],
            ["settings.plans.features.coach", "settings.plans.include.feedback", "settings.plans.include.english", "settings.plans.include.trends", "settings.plans.include.level"]
        ];
        for (int i = 0; i < columns.Length; i++)
        {
            var stack = new StackPanel { Spacing = 8 };
            stack.SetValue(Grid.ColumnProperty, i);
            var head = Text(L.T(columns[i][0]), 15, Frame.Ink);
            head.FontFamily = Frame.Display;
            stack.Children.Add(head);
            foreach (var item in columns[i].Skip(1)) stack.Children.Add(Text(L.T(item), 12, Frame.Ink));
            grid.Children.Add(stack);
        }
        return grid;
    }

    /// <summary>
    /// Separates a footer from the content above it with a one-pixel top hairline and equal spacing
    /// on either side.
    /// </summary>
    static Control Footer(Control content) => new Border
    {
        BorderBrush = Hairline, BorderThickness = new Thickness(0, 1, 0, 0),
        Margin = new Thickness(0, 20, 0, 0), Padding = new Thickness(0, 14, 0, 0), Child = content
    };

    /// Check mark before a standing page's bold title.
    static Control CheckedTitle(Control title)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The glyph is a fixed icon-font code point drawn in the accent colour ahead of the title.
        row.Children.Add(Icons.Glyph("\uE73E", 12, Frame.Accent, 16));
        row.Children.Add(title);
        return row;
    }

    static Control Subscriber(SessionStore.PlanCard card)
    {
        var panel = new StackPanel { Spacing = 6 };
        // Known intervals get a localized word, and any other interval falls back to the raw plan
        // name.
        string word = card.Interval switch
        {
            "year" => L.T("settings.general.plan.yearly"),
            "month" => L.T("settings.general.plan.monthly"),
            _ => card.Plan
        };
        var title = Text(L.T("settings.plans.sub.title %@", word), 14, Frame.Ink);
        title.FontWeight = FontWeight.SemiBold;
        panel.Children.Add(CheckedTitle(title));

        // the price beside its interval, and when the period comes round again
        var facts = new List<string>();
        if (card.Price?.Money is { } money)
            facts.Add(card.Interval switch
            {
                "year" => L.T("settings.plans.card.perYear %@", money),
                "month" => L.T("settings.plans.card.perMonth %@", money),
                _ => money
            });
        // Renews decides whether the period end reads as a renewal or as an ending.
        if (card.PeriodEnd is { } end)
            facts.Add(card.Renews
                ? L.T("settings.plans.sub.renews %@", Day(end))
                : L.T("settings.plans.sub.ends %@", Day(end)));
        if (card.ManagedOnIPhone) facts.Add(L.T("settings.plans.sub.appStore"));
        if (facts.Count > 0) panel.Children.Add(Text(string.Join(" · ", facts), 12.5));
        if (card.ManagedInPortal)
        {
            // The portal is where the payment method or the subscription
            // changes — reachable during a wait too.
            panel.Children.Add(FrameKit.Button(L.T("settings.plans.sub.manage"),
                () => _ = AccountActions.ManageSubscriptionAsync(), FrameKit.ButtonKind.Soft, enabled: !SessionStore.Shared.IsBusy));
        }
        return panel;
    }

    /// One side of the fork: the plan's price, its note, and the button that
    /// subscribes to it; the yearly side carries the saving and a sticker.
    static Control Offer(SessionStore.Plan plan, int? saving)
    {
        bool yearly = plan.Interval == "year";

        var inner = new StackPanel { Spacing = 8 };
        inner.Children.Add(FrameKit.CapsLabel(yearly ? L.T("settings.general.plan.yearly") : L.T("settings.general.plan.monthly")));
        var price = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        price.Inlines!.Add(new Run(plan.Display) { FontFamily = Frame.Display, FontSize = 32, Foreground = Frame.Ink });
        price.Inlines!.Add(new Run(" " + L.T(yearly ? "settings.plans.per.year" : "settings.plans.per.month")) { FontSize = 13, Foreground = Frame.Muted });
        inner.Children.Add(price);

        // A null saving gives the yearly note the per-month price with no percentage.
        int? per = saving;
        var note = Text(
            !yearly
                ? L.T("settings.plans.monthly.note")
                : per is { } percent
                    ? L.T("settings.plans.yearly.note %@ %@", PerMonth(plan), L.T("settings.plans.yearly.save %lld", percent))
                    : L.T("settings.plans.yearly.perMonth %@", PerMonth(plan)), 12);
        // A shared minimum height keeps a short note from pulling its button higher than the
        // button on the other card.
        note.MinHeight = 36;
        inner.Children.Add(note);

        var button = FrameKit.Button(
            yearly ? L.T("settings.plans.chooseYearly") : L.T("settings.plans.chooseMonthly"),
            () => _ = AccountActions.SubscribeAsync(plan.Id),
            yearly ? FrameKit.ButtonKind.Primary : FrameKit.ButtonKind.Secondary,
            enabled: !SessionStore.Shared.IsBusy && !SessionStore.Shared.IsAwaitingCheckout);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        // a true capsule
        button.CornerRadius = new CornerRadius(99);
        // one height for the pair, whatever either says
        button.MinHeight = 36;
        // The monthly button is restyled as white with a hairline border so it sits below the
        // primary yearly button.
        if (!yearly)
        {
            button.Background = Brushes.White;
            button.BorderBrush = Hairline;
            button.BorderThickness = new Thickness(1);
        }
        inner.Children.Add(button);

        var card = new Border
        {
            CornerRadius = new CornerRadius(14), Padding = new Thickness(16),
            Background = yearly ? BestFill : Brushes.White,
            BorderBrush = yearly ? Frame.Accent : Hairline, BorderThickness = new Thickness(yearly ? 1.5 : 1),
            Child = inner
        };
        // The monthly card is returned as it is. The yearly card is wrapped in a Grid so the
        // sticker can share its cell and lie on top.
        if (!yearly) return card;

        // the best-value sticker, tilted over the card's top right corner
        card.BoxShadow = new BoxShadows(new BoxShadow { Blur = 10, OffsetY = 8, Color = Color.FromArgb(30, 40, 70, 45) });
        var wrapper = new Grid();
        wrapper.Children.Add(card);
        var sticker = new Border
        {
            Background = Frame.Poppy, CornerRadius = new CornerRadius(6),
            Padding = new Thickness(9, 3),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -12, 14, 0), IsHitTestVisible = false,
            Child = Text(L.T("settings.plans.bestValue"), 11, Frame.Ink)
        };
        // The sticker is tilted 4 degrees clockwise.
        sticker.RenderTransform = new RotateTransform(4);
        wrapper.Children.Add(sticker);
        return wrapper;
    }

    /// The yearly plan's saving over twelve monthly payments, only where the
    /// currencies match and there is a saving.
    public static int? Saving(IReadOnlyList<SessionStore.Plan> plans)
    {
        var monthly = plans.FirstOrDefault(p => p.Interval == "month");
        var yearly = plans.FirstOrDefault(p => p.Interval == "year");
        if (monthly is null || yearly is null
            || monthly.AmountCents <= 0 || !string.Equals(monthly.Currency, yearly.Currency, StringComparison.OrdinalIgnoreCase))
            return null;
        var percent = (int)Math.Round((1 - yearly.AmountCents / (monthly.AmountCents * 12.0)) * 100, MidpointRounding.AwayFromZero);
        return percent > 0 ? percent : null;
    }

    /// <summary>
    /// Gives the yearly price as a monthly figure with a currency mark; callers pass the yearly
    /// plan.
    /// </summary>
    public static string PerMonth(SessionStore.Plan yearly)
    {
        // Upper-casing lets "usd" match both the region's ISO symbol and the switch below.
        string currency = yearly.Currency.ToUpperInvariant();
        // Decimal places come from the first specific culture whose region uses this currency, and
        // fall back to two when none does. Without ICU (the NLS enumeration) the invariant culture,
        // which has no region, can be listed among the specific ones.
        int digits = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures)
            .FirstOrDefault(c => c.Name != "" && new System.Globalization.RegionInfo(c.Name).ISOCurrencySymbol == currency)?
            .NumberFormat.CurrencyDecimalDigits ?? 2;
        // Dividing by 1200 covers twelve months and 100 cents together. For example, 9600 cents
        // becomes 8, which formats with "N2" as 8.00, using L.Culture's separators.
        string figure = ((decimal)yearly.AmountCents / 1200m).ToString("N" + digits, L.Culture);
        // Five symbols are put in front of the figure, with JPY and CNY both shown as ¥. Any other
        // currency puts its code after the figure, so CHF gives "8.00 CHF".
        return currency switch
        {
            "USD" => "$" + figure, "EUR" => "€" + figure, "GBP" => "£" + figure,
            "JPY" or "CNY" => "¥" + figure, "KRW" => "₩" + figure,
            _ => figure + " " + currency
        };
    }
}
