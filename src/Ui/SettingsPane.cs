/*
 * Builds three pieces of the settings pane: a row of subscription plan cards, a code entry field
 * with an apply button, and a ring that highlights a row when the settings focus lands there. The
 * plan cards read SessionStore.Shared once when built, compute the yearly saving from the monthly
 * and yearly plans, and hand the chosen plan id to AccountActions. The code field keeps its text
 * upper-cased in a static field and redeems it through AccountActions. The ring follows
 * MainWindowModel.Shared.SettingsFocus while attached and clears that focus itself after a short
 * hold.
 */
namespace NorneVik.Ui;

using System;
using System.Collections.Generic;
using System.Linq;
using NorneVik.Core;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

/// A row of plan cards, one star column each, so the cards grow wider with the pane
/// instead of keeping a fixed size. While a checkout is open, a waiting line with a
/// cancel link sits below them.
public static class PlanCards
{
    public static Control Build(IReadOnlyList<SessionStore.Plan> plans)
    {
        var store = SessionStore.Shared;
        var grid = new Grid { ColumnSpacing = 12 };
        for (var i = 0; i < plans.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // The enabled state is read once here; nothing in this class re-reads the store, so
            // cards only change when Build runs again.
            var card = Card(plans[i], Saving(plans), enabled: !store.IsBusy && !store.IsAwaitingCheckout);
            card[Grid.ColumnProperty] = i;
            grid.Children.Add(card);
        }

        var outer = new StackPanel { Spacing = 10 };
        outer.Children.Add(grid);
        var panel = outer;
        if (store.IsAwaitingCheckout)
        {
            panel.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new TextBlock
                    {
                        Text = L.T("settings.general.checkout.waiting"),
                        FontSize = 12,
                        Foreground = Frame.Muted,
                    },
                    FrameKit.LinkButton(L.T("common.cancel"), AccountActions.CancelCheckoutWait),
                },
            });
        }

        return panel;
    }

    private static Control Card(SessionStore.Plan plan, int? saving, bool enabled)
    {
        // Only the id "yearly" is featured; any other id is labelled as the monthly plan.
        var featured = plan.Id == "yearly";
        var name = featured ? L.T("settings.general.plan.yearly") : L.T("settings.general.plan.monthly");

        var top = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Height = 20, // a constant rail so a missing badge doesn't shift the price on a row
        };
        var label = FrameKit.CapsLabel(name);
        label.VerticalAlignment = VerticalAlignment.Center;
        top.Children.Add(label);
        // The badge appears only on the featured card and only when Saving returned a value; the
        // fixed-height grid keeps the price in place without it.
        if (featured && saving is { } percent)
        {
            top.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(6),
                Background = Frame.AccentTint,
                Padding = new Thickness(8, 2),
                VerticalAlignment = VerticalAlignment.Center,
                [Grid.ColumnProperty] = 1,
                Child = new TextBlock
                {
                    Text = L.T("settings.plans.save %lld", percent),
                    FontSize = 11.5,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Frame.AccentText,
                },
            });
        }

        var id = plan.Id;
        return new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = Frame.GroupFill,
            BorderBrush = featured ? Frame.Accent : Brushes.Transparent,
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    top,
                    new TextBlock
                    {
                        Text = Price(plan),
                        FontFamily = Frame.Display,
                        FontSize = 32,
                        Foreground = Frame.Ink,
                    },
                    FrameKit.Button(L.T("settings.plans.choose"),
                                    () => AccountActions.SubscribeAsync(id),
                                    featured ? FrameKit.ButtonKind.Primary : FrameKit.ButtonKind.Secondary, false, enabled),
                },
            },
        };
    }

    /// The yearly plan's saving against twelve monthly charges, in whole percent; null when
    /// the plans can't be compared or there is no saving.
    public static int? Saving(IReadOnlyList<SessionStore.Plan> plans)
    {
        var monthly = plans.FirstOrDefault(p => p.Id == "monthly");
        var yearly = plans.FirstOrDefault(p => p.Id == "yearly");
        // A positive monthly amount guards the division below, and a currency mismatch (compared
        // without case) makes the two prices incomparable.
        if (monthly is null || yearly is null || monthly.AmountCents <= 0
            || !string.Equals(monthly.Currency, yearly.Currency, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Multiplying by 12D switches to double arithmetic. For example, monthly 999 gives 11988,
        // and yearly 9588 gives 2400 / 11988 * 100 = 20.02, which rounds to 20.
        var twelve = monthly.AmountCents * 12D;
        var percent = (int)Math.Round((twelve - yearly.AmountCents) / twelve * 100);
        // A yearly price equal to or above twelve months rounds to zero or less and reports no
        // saving.
        return percent > 0 ? percent : null;
    }

    public static string Price(SessionStore.Plan plan) => plan.Display;
}

/// The code text box with its apply button beside it. Applying needs a non-empty code,
/// a signed-in session and no request under way; Enter applies too.
public static class RedeemField
{
    /// <summary>
    /// Static, so every field that Build returns shares this text, and a rebuilt field starts with
    /// what was typed before.
    /// </summary>
    private static string _code = "";

    public static Control Build(string placeholder, bool prominent = true, Action? onRedeemed = null)
    {
        var session = SessionStore.Shared;
        // Declared before the local functions because Activate and the handlers close over them;
        // apply is assigned only after the handlers exist, hence the null check below.
        TextBox field = null!;
        Border? apply = null;

        // Whitespace-only input counts as empty, and applying also needs an idle, signed-in
        // session.
        bool CanApply() => _code.Trim().Length > 0 && !session.IsBusy && session.State.IsSignedIn;
        async void Activate()
        {
            if (!CanApply()) return;
            // The field is cleared only on success, so a failed code stays in place for editing.
            if (await AccountActions.RedeemAsync(_code))
            {
                field.Text = "";
                _code = "";
                onRedeemed?.Invoke();
            }
        }

        field = FrameKit.TextField(placeholder, _code, false);
        field.TextChanged += (_, _) =>
        {
            // Normalised as it is typed: codes are matched upper-case.
            var text = field.Text ?? "";
            var upper = text.ToUpperInvariant();
            if (upper != text)
            {
                // Replacing Text moves the caret, so it is put back. The reassignment raises
                // TextChanged again, but the text is then already upper-case, so it does not loop.
                var caret = field.CaretIndex;
                field.Text = upper;
                field.CaretIndex = caret;
            }
            _code = upper;
            if (apply is not null)
            {
                // Enablement is recomputed here only on text changes; a change in busy or sign-in
                // state alone does not update the button.
                apply.IsEnabled = CanApply();
                ((Visual)apply).Opacity = apply.IsEnabled ? 1 : 0.5;
            }
        };
        field.KeyDown += (_, e) =>
        {
            // Enter goes through the same CanApply gate as the button.
            if (e.Key == Key.Enter) Activate();
        };

        apply = FrameKit.Button(L.T("settings.plans.apply"), Activate,
                                prominent ? FrameKit.ButtonKind.Primary : FrameKit.ButtonKind.Secondary,
                                false, CanApply());
        apply.Margin = new Thickness(8, 0, 0, 0);
        apply[Grid.ColumnProperty] = 1;

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { field, apply },
        };
    }
}

/// Ring drawn around the row the settings focus landed on. A second layer, so the row
/// keeps its own chrome underneath.
internal static class FocusRing
{
    /// <summary>
    /// Seconds the ring stays lit before the focus is cleared.
    /// </summary>
    private const double Hold = 2.4;

    public static Control Around(Control row)
    {
        // The negative margin draws the ring 6 px outside the row. With hit testing off, clicks
        // still reach the row, and opacity changes fade over 600 ms.
        var ring = new Border
        {
            Margin = new Thickness(-6),
            CornerRadius = new CornerRadius(12),
            BorderBrush = Frame.Accent,
            BorderThickness = new Thickness(2),
            IsHitTestVisible = false,
            Opacity = 0,
            Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(600), Easing = new CubicEaseOut() } },
        };
        IDisposable? clear = null;
        void Sync()
        {
            // Only the SpokenLanguages focus lights this ring.
            var on = MainWindowModel.Shared.SettingsFocus is SettingsFocus focus && focus == SettingsFocus.SpokenLanguages;
            ring.Opacity = on ? 1 : 0;
            // The previous timer is cancelled, so a repeated focus restarts the full hold.
            clear?.Dispose();
            if (!on) return;
            // The highlight holds for a moment, then the focus is cleared so the ring fades.
            clear = DispatcherTimer.RunOnce(() =>
            {
                // Checked again so that a different focus set during the hold is not wiped.
                if (MainWindowModel.Shared.SettingsFocus is SettingsFocus f && f == SettingsFocus.SpokenLanguages)
                {
                    // Clearing raises PropertyChanged, which runs Sync again and fades the ring to
                    // 0.
                    MainWindowModel.Shared.SettingsFocus = null;
                }
            }, TimeSpan.FromSeconds(Hold));
        }
        void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainWindowModel.SettingsFocus))
            {
                // Sync is posted to the UI dispatcher, where the ring's opacity and timer are
                // handled.
                Dispatcher.UIThread.Post(Sync);
            }
        }
        // A Panel stacks both children in the same space; the ring is added second, so it draws on
        // top of the row.
        var stack = new Panel();
        stack.Children.Add(row);
        stack.Children.Add(ring);
        // The handler is subscribed only while attached, and Sync runs at once so that a focus set
        // before the row appeared still shows.
        stack.AttachedToVisualTree += (_, _) => { MainWindowModel.Shared.PropertyChanged += OnChanged; Sync(); };
        // Detaching cancels any pending clear, so the focus stays set if the row leaves before the
        // hold ends.
        stack.DetachedFromVisualTree += (_, _) => { MainWindowModel.Shared.PropertyChanged -= OnChanged; clear?.Dispose(); };
        return stack;
    }
}
