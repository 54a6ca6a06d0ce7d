/*
 * Builds the notch's rich detail card as a fixed-width rounded panel from a RichDetail. The card
 * stacks an optional header, the localized body, an optional inline control and a row of action
 * buttons. The input control is picked by the DetailControl value: a microphone list that writes
 * to the shared microphone selection, a translate switch that writes to the shared settings, or a
 * line of plan prices read from the current billing. Button presses are not handled here; each one
 * passes its DetailAction to the callback supplied to the constructor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using NorneVik.Core;
using NorneVik.Platform;

namespace NorneVik.Ui;

/// <summary>One of the Notch's two detail surfaces: the rich card
/// (<c>PillDetailCard.swift</c>). A plain rounded panel on the card material
/// (<see cref="PillMaterial.Card"/>' shadow): an optional header (glyph and title), the body,
/// an optional control and a row of buttons.</summary>
public sealed class RichDetailCard : Border
{
    /// <summary>
    /// CardWidth fixes the card's width, and Corner serves as the corner radius, the horizontal
    /// padding and the header glyph's box size.
    /// </summary>
    public const double CardWidth = 300, Corner = 16;

    /// <summary><c>microphonePreview</c>: a (name, ticked) list shown instead of the live device list
    /// — null in the app.</summary>
    public static IReadOnlyList<(string, bool)>? PreviewMics;

    /// <summary>
    /// The message this card was built for, kept so the owner can tell which card is showing.
    /// </summary>
    public PillMessage Id { get; }

    /// <param name="act">Runs a button's action (the Notch routes it: app-level / notch / device).</param>
    public RichDetailCard(PillMessage id, RichDetail detail, Action<DetailAction> act)
    {
        Id = id;
        Width = CardWidth;
        // The padding is Corner (16) on the left and right and 14 on the top and bottom.
        Padding = new Thickness(Corner, 14);
        CornerRadius = new CornerRadius(Corner);
        Background = PillBrushes.CardGround;
        BoxShadow = PillMaterial.Card;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        var stack = new StackPanel { Spacing = 8 };

        // A header is added when either a symbol or a title key is present. If the symbol has no
        // glyph mapping and there is no title, an empty header grid is still added.
        if (detail.Symbol is not null || detail.TitleKey is not null)
        {
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            // Symbols that Glyph does not map add no icon, so the title sits in column 1 with an
            // empty Auto column before it.
            if (Glyph(detail.Symbol) is { } glyph)
            {
                var icon = Icons.Glyph(glyph, 13, Palette.Ink, Corner);
                icon.FontWeight = FontWeight.SemiBold;
                icon.Margin = new Thickness(0, 1, 7, 0);
                icon.VerticalAlignment = VerticalAlignment.Top;
                header.Children.Add(icon);
            }
            if (detail.TitleKey is { } title)
                header.Children.Add(new TextBlock
                {
                    Text = L.T(title), FontSize = 14, FontWeight = FontWeight.SemiBold,
                    Foreground = Palette.Ink, TextWrapping = TextWrapping.Wrap
                }.Set(Grid.ColumnProperty, 1));
            stack.Children.Add(header);
        }
        // The body is added in every case, so BodyKey must always resolve through L.T.
        stack.Children.Add(new TextBlock
        {
            Text = L.T(detail.BodyKey), FontSize = 13, Foreground = CardInk.Muted, TextWrapping = TextWrapping.Wrap
        });

        // A control is added only when one is requested and Control returns an element. The plan
        // prices can return null, and then nothing is added.
        if (detail.Control is { } c && Control(c) is { } control)
        {
            control.Margin = new Thickness(0, 2, 0, 0);
            stack.Children.Add(control);
        }

        if (detail.AllButtons.Count > 0)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
            // Index 0 becomes the prominent button and every later one is quiet. Each button keeps
            // its own b, so a press sends that button's own Action to act.
            for (var i = 0; i < detail.AllButtons.Count; i++)
            {
                var b = detail.AllButtons[i];
                var btn = Button(L.T(b.TitleKey), prominent: i == 0, () => act(b.Action));
                // Every button, including the last one, gets an 8-unit right gap so the buttons
                // stay apart when the WrapPanel wraps them.
                btn.Margin = new Thickness(0, 0, 8, 0);
                row.Children.Add(btn);
            }
            stack.Children.Add(row);
        }

        Child = stack;
    }

    /// <summary>SF Symbol name → Segoe MDL2 codepoint (`PillDetailCard.swift`'s glyph map).</summary>
    internal static string? Glyph(string? symbol) => symbol switch
    {
        "mic.slash" or "mic.badge.xmark" => "\uE74F",
        "icloud.slash" => "\uE753",
        "translate" => "\uE8C1",
        "lock.shield" => "\uE72E",
        "doc.on.clipboard" => "\uE77F",
        "person.crop.circle.badge.exclamationmark" => "\uE77B",
        "creditcard" => "\uE8C7",
        "hand.raised" => "\uE815",
        _ => null,
    };

    // --- Inputs (`PillDetailCard.swift` Controls) ---

    private static readonly IBrush QuietFill = Palette.DynamicAlpha(0x1F2024, 0.07, 0xFFFFFF, 0.08);
    private static readonly IBrush QuietHover = Palette.DynamicAlpha(0x1F2024, 0.12, 0xFFFFFF, 0.14);

    /// <param name="prominent">The app accent (the first button); otherwise a quiet secondary well
    /// with an `arrow.up.right` after the title.</param>
    private static PressableBorder Button(string title, bool prominent, Action action)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        row.Children.Add(new TextBlock
        {
            Text = title, FontSize = 12.5, FontWeight = FontWeight.SemiBold,
            Foreground = prominent ? Brushes.White : Palette.InEnglish,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Only quiet buttons get the trailing small glyph. Prominent buttons show only their white
        // title on the accent fill.
        if (!prominent)
            row.Children.Add(Icons.Glyph("\uF0AF", 9, Palette.InEnglish, 10));
        // Quiet buttons get QuietHover as a hover brush. Prominent ones get none.
        var button = FrameKit.Pressable(new PressableBorder
        {
            Height = 26, CornerRadius = new CornerRadius(13), Padding = new Thickness(12, 0),
            Background = prominent ? Palette.InEnglishFill : QuietFill,
            Child = row,
        }, action, hover: prominent ? null : QuietHover, tooltip: title);
        // Buttons cannot take keyboard focus, so clicking one does not move focus onto the card.
        button.Focusable = false;
        return button;
    }

    private static readonly IBrush RowTick = Palette.DynamicAlpha(0x1F2024, 0.07, 0xFFFFFF, 0.08);
    private static readonly IBrush PickerEdge = Palette.DynamicAlpha(0x1F2024, 0.10, 0xFFFFFF, 0.12);

    /// <summary>
    /// Any value other than the two named cases falls through to PlanPrices.
    /// </summary>
    private static Control? Control(DetailControl control) => control switch
    {
        DetailControl.MicrophonePicker => MicPicker(),
        DetailControl.TranslateToggle => TranslateToggle(),
        _ => PlanPrices(),
    };

    /// <summary><c>Controls.MicPicker</c>: a bordered well of the connected microphones (or the
    /// preview list), a checkmark on the ticked one.</summary>
    private static Control MicPicker()
    {
        var selection = MicrophoneSelection.Shared;
        // Preview rows get made-up ids "p0", "p1" and so on, in list order. Live rows list only
        // connected devices, and the row whose Uid equals TickedUid is the ticked one.
        var rows = PreviewMics is { } previewMics
            ? previewMics.Select((m, i) => (id: $"p{i}", name: m.Item1, tick: m.Item2)).ToList()
            : selection.MenuRows.Where(r => r.IsConnected)
                .Select(r => (id: r.Device.Uid, name: r.Device.Name, tick: r.Device.Uid == selection.TickedUid))
                .ToList();

        var list = new StackPanel { Spacing = 1 };
        foreach (var (id, name, tick) in rows)
        {
            var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            // The tick glyph is always added and shown at opacity 0 on unticked rows, so its Auto
            // column keeps its width and every name lines up.
            content.Children.Add(Icons.Glyph("\uE73E", 10, Palette.Ink, 12).Set(Visual.OpacityProperty, tick ? 1.0 : 0.0)
                .WithMargin(new Thickness(0, 0, 8, 0)));
            content.Children.Add(new TextBlock
            {
                Text = name, FontSize = 12.5,
                Foreground = tick ? Palette.Ink : CardInk.Muted,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            }.Set(Grid.ColumnProperty, 1));

            // The row is marked as a radio button whose checked state is the tick. Only the ticked
            // row gets the RowTick fill.
            var row = new PressableBorder
            {
                Role = PressRole.RadioButton, IsChecked = tick,
                Height = 26, Padding = new Thickness(8, 0), CornerRadius = new CornerRadius(7),
                Background = tick ? RowTick : Brushes.Transparent,
                Child = content,
            };
            var pressable = FrameKit.Pressable(row, action: () =>
            {
                // PreviewMics is read when the row is clicked, not when it is built, so preview
                // ids like "p0" never reach Choose.
                if (PreviewMics is null) selection.Choose(id);
            }, hover: tick ? null : QuietFill, tooltip: name);
            pressable.Focusable = false;
            list.Children.Add(pressable);
        }
        return new Border
        {
            Padding = new Thickness(3), CornerRadius = new CornerRadius(9),
            BorderBrush = PickerEdge, BorderThickness = new Thickness(1),
            Child = list,
        };
    }

    /// <summary><c>Controls.TranslateToggle</c>: a 34-tall well — translate glyph, the target
    /// language's label, then the Switch.</summary>
    private static Control TranslateToggle()
    {
        var s = Settings.Shared;
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Height = 34 };
        row.Children.Add(Icons.Glyph("\uE8C1", 12, Palette.InEnglish, 14)
            .WithMargin(new Thickness(0, 0, 8, 0)));

        // The label names the language that SpokenLanguages.Other picks from the preferred
        // languages. The same text is also passed to the switch.
        var label = TranslateWording.Label(SpokenLanguages.Other(s.PreferredLanguages));
        row.Children.Add(new TextBlock
        {
            Text = label, FontSize = 12, FontWeight = FontWeight.Medium,
            Foreground = Palette.Ink, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        }.Set(Grid.ColumnProperty, 1));

        // Flipping the switch writes TranslateEnabled straight to the shared settings, and its
        // starting state is read once, here.
        var toggle = FrameKit.Switch(s.TranslateEnabled, on => s.TranslateEnabled = on, label, small: true);
        toggle.Focusable = false;
        Grid.SetColumn(toggle, 2);
        row.Children.Add(toggle);

        return new Border
        {
            Padding = new Thickness(10, 0), CornerRadius = new CornerRadius(9),
            Background = QuietFill, Child = row,
        };
    }

    /// <summary>`PillDetailCard.swift` planPrices(): the paid plans' localized prices, one per
    /// monthly or yearly plan; null when billing is unavailable or no price is known.</summary>
    private static Control? PlanPrices()
    {
        var billing = SessionStore.Shared.CurrentBilling;
        // Plans with an interval other than "month" or "year" map to null, and OfType<string>
        // drops them. For example, a monthly and a yearly plan give two lines, joined as "monthly
        // · yearly".
        var lines = billing.Plans.Select(plan => plan.Interval switch
        {
            "month" => L.T("settings.plans.card.perMonth %@", plan.Display),
            "year" => L.T("settings.plans.card.perYear %@", plan.Display),
            _ => null,
        }).OfType<string>().ToList();
        // If billing is unavailable, null is returned even when prices were found, and the card
        // then shows only its buttons.
        if (!billing.Available || lines.Count == 0)
            return null;          // "+fallback" — the button reads fine on its own
        return new TextBlock
        {
            Text = string.Join(" · ", lines), FontSize = 12.5, FontWeight = FontWeight.Medium,
            Foreground = Palette.Ink, TextWrapping = TextWrapping.Wrap,
        };
    }
}
