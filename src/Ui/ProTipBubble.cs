/*
 * Builds a tip card that sits above what it explains and draws its own shape: a rounded body plus
 * a small arrow hanging below the bottom edge. The constructor picks the card's width from the tip
 * variant and reserves an arrow-sized strip in the bottom padding. It then builds the content for
 * that variant and turns on hit testing only when the content has buttons. Optional callbacks come
 * in through the constructor: the PillState callbacks drive the Not now / act buttons, and the
 * DetailAction callback drives the set-shortcut button. Render paints a shadow under the body,
 * then the outline from Outline, with the arrow placed at ArrowOffset if layout has set it, or at
 * ArrowInset otherwise.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

// A tip card with an arrow on its bottom edge, pointing at what it explains.
public sealed class ProTipBubble : Decorator
{
    /// <summary>
    /// Corner is the largest corner radius; Outline shrinks it for small cards. Pad is the default
    /// inner spacing on every side.
    /// </summary>
    public const double Corner = 16;
    public const double Pad = 16;
    public const double ArrowWidth = 16;
    /// <summary>
    /// ArrowHeight is added to the bottom padding and subtracted from the body in both Outline and
    /// Render, so content never overlaps the arrow strip.
    /// </summary>
    public const double ArrowHeight = 8;
    public const double ArrowGap = 4;

    /// <summary>
    /// Brushes built from two colour/alpha pairs: the chip background for word pairs and the quiet
    /// button's fill and hover, plus the outline's hairline pen.
    /// </summary>
    private static readonly IBrush ChipFill = Palette.DynamicAlpha(0x1F2024, 0.06, 0xFFFFFF, 0.08);
    private static readonly IBrush QuietFill = Palette.DynamicAlpha(0x1F2024, 0.06, 0xFFFFFF, 0.08);
    private static readonly IBrush QuietHover = Palette.DynamicAlpha(0x1F2024, 0.12, 0xFFFFFF, 0.14);
    private static readonly IBrush Hairline = Palette.DynamicAlpha(0x1F2024, 0.12, 0xFFFFFF, 0.12);

    // The arrow's X, set after layout. Null → the tip's own inset.
    public double? ArrowOffset { get; set; }
    public ProTip Tip { get; }

    /// <summary>
    /// Fixed card widths for three variants; every other tip gets 300. ArrowInset uses the same
    /// width to centre the arrow.
    /// </summary>
    public static double WidthFor(ProTip tip) => tip switch
    {
        ProTip.MixedLanguage => 348,
        ProTip.ClickToOpen => 236,
        ProTip.TransformsAfterSelection => 332,
        _ => 300,
    };

    /// <summary>
    /// A tip with a non-default Anchor centres its arrow, so a 300-wide card gets 150. Without an
    /// anchor the arrow sits 40 from the left edge.
    /// </summary>
    public static double ArrowInset(ProTip tip) => tip.Anchor != default
        ? WidthFor(tip) / 2
        : 40;

    /// <summary>
    /// state and act are optional: only some variants read them, and a null state makes the card's
    /// buttons do nothing.
    /// </summary>
    public ProTipBubble(ProTip tip, PillState? state = null, Action<DetailAction>? act = null)
    {
        Tip = tip;
        Width = WidthFor(tip);
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;
        var hint = tip is ProTip.ClickToOpen;
        // The ClickToOpen hint is a single short row, so its vertical padding drops to 10. Other
        // tips get 16 top and 16 + 8 = 24 at the bottom, which leaves room for the arrow.
        Padding = new Thickness(Pad, hint ? 10 : Pad, Pad, (hint ? 10 : Pad) + ArrowHeight);
        // Type patterns select the content builder; ClickToOpen, and any variant not listed, falls
        // to the default arm and gets the centred click hint.
        Child = tip switch
        {
            ProTip.MixedLanguage m => Mixed(m, state),
            ProTip.LongHold h => Hold(h, act),
            ProTip.TransformsAfterSelection => TransformsAfterSelection(state),
            ProTip.BarHandsFree h => BarHandsFree(h, act),
            ProTip.PasteFromBar => Titled("\uE8C8", L.T("bar.tip.paste.title"), L.T("bar.tip.paste.body")),
            ProTip.TranslateOnBar => Titled("\uE8C1", L.T("bar.tip.translate.title"), L.T("bar.tip.translate.body")),
            ProTip.BarItself bar => Titled("\uE7F4", L.T("bar.tip.bar.title"), bar.Translate ? L.T("bar.tip.bar.body") : L.T("bar.tip.bar.bodyNoTranslate")),
            ProTip.TransformOnBar t => Titled(FloatBarSheets.Glyph(TipTransforms.Kind(t.Transform)), TransformInfo.Title(TipTransforms.Kind(t.Transform)), TransformInfo.Tagline(TipTransforms.Kind(t.Transform)), L.T("bar.tip.transform.how")),
            _ => ClickHint(),
        };
        // The transforms bubble's button row, the mixed-language card's button row, and the
        // actionable tips' set-shortcut affordance all need live clicks — a
        // non-interactive card would let the press fall through to whatever is underneath.
        IsHitTestVisible = tip is ProTip.MixedLanguage or ProTip.TransformsAfterSelection || HasSetShortcut(tip, act);
    }

    /// <summary>
    /// Title row with an optional countdown ring (only when state exists), a muted body, then a
    /// right-aligned pair of buttons.
    /// </summary>
    static Control TransformsAfterSelection(PillState? state)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(TitleRow("\uE70F", L.T("pill.protip.transforms.title"),
            state is null ? null : new CountdownRing(state) { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }));
        stack.Children.Add(Line(L.T("win.pill.protip.transforms.body"), 14, CardInk.Muted));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 2, 0, 0) };
        // Not now calls OnProTipNotNow; the prominent button calls OnProTipAct. Both calls are
        // null-conditional, so a missing state or callback does nothing.
        buttons.Children.Add(Button(L.T("pill.protip.notNow"), false, () => state?.OnProTipNotNow?.Invoke()));
        buttons.Children.Add(Button(L.T("pill.protip.gotIt"), true, () => state?.OnProTipAct?.Invoke()));
        stack.Children.Add(buttons);
        return stack;
    }

    /// <summary>
    /// When a key is bound, its name is highlighted inside the body text; when none is bound, a
    /// different line is shown, plus a set-shortcut button if act was supplied.
    /// </summary>
    static Control BarHandsFree(ProTip.BarHandsFree tip, Action<DetailAction>? act)
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(TitleRow("\uE815", L.T("pill.protip.bar.title")));
        stack.Children.Add(tip.Press is { } bound
            ? WithKeys(L.T("pill.protip.bar.body %@", bound), bound)
            : Line(L.T("pill.protip.bar.unbound"), 14, CardInk.Muted));
        if (tip.Press is null && act is not null) stack.Children.Add(SetShortcut(act));
        return stack;
    }

    /// <summary>
    /// Must match the conditions under which Hold and BarHandsFree add the SetShortcut button;
    /// otherwise the button would exist on a card that ignores hit testing.
    /// </summary>
    public static bool HasSetShortcut(ProTip tip, Action<DetailAction>? act) =>
        act is not null && tip is (ProTip.LongHold { Press: null } or ProTip.BarHandsFree { Press: null });

    /// <summary>
    /// Opens the Shortcuts place through act. It is left-aligned, unlike the right-aligned button
    /// rows on the other cards.
    /// </summary>
    static Control SetShortcut(Action<DetailAction> act)
    {
        var button = Button(L.T("pill.protip.setShortcut"), true,
            () => act(DetailAction.Open(DetailPlace.Shortcuts)));
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Margin = new Thickness(0, 4, 0, 0);
        return button;
    }

    /// <summary>
    /// Every extra string becomes its own muted, wrapping paragraph under the title; TransformOnBar
    /// passes two.
    /// </summary>
    static Control Titled(string icon, string title, params string[] lines)
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(TitleRow(icon, title));
        foreach (var line in lines) stack.Children.Add(Line(line, 14, CardInk.Muted));
        return stack;
    }

    static TextBlock Line(string text, double size, IBrush ink, FontWeight weight = FontWeight.Normal) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight,
        Foreground = ink,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Columns Auto, *, Auto: the glyph in column 0 by default, the title stretching in column 1,
    /// and any trailing control pushed to the right edge in column 2.
    /// </summary>
    static Grid TitleRow(string icon, string title, Control? trailing = null)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var glyph = Icons.Glyph(icon, 13, Palette.InEnglish);
        glyph.FontWeight = FontWeight.SemiBold;
        row.Children.Add(glyph);
        var text = Line(title, 14, Palette.InEnglish, FontWeight.SemiBold);
        text.Margin = new Thickness(8, 0, 0, 0);
        text.SetValue(Grid.ColumnProperty, 1);
        row.Children.Add(text);
        if (trailing is not null)
        {
            trailing.SetValue(Grid.ColumnProperty, 2);
            row.Children.Add(trailing);
        }
        return row;
    }

    // The mixed-language card: one word at a time, what's said and what it means, in a flow.
    static Control Mixed(ProTip.MixedLanguage tip, PillState? state)
    {
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(TitleRow("\uE8C1", L.T("pill.protip.mixed.title %@", TranslateWording.LanguageName(tip.Language)),
            state is null ? null : new CountdownRing(state) { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }));

        // Chips flow left to right and wrap within the card's fixed width. The right and bottom
        // margins of 6 space them in both directions.
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var word in tip.Words)
        {
            // Each chip stays on one line; a long pair is cut with an ellipsis instead of growing
            // the chip.
            var text = new TextBlock { FontSize = 14, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis };
            text.Inlines!.Add(new Avalonia.Controls.Documents.Run(word.Said) { Foreground = CardInk.Said });
            text.Inlines.Add(new Avalonia.Controls.Documents.Run("  →  ") { Foreground = CardInk.Said });
            text.Inlines.Add(new Avalonia.Controls.Documents.Run(word.English) { Foreground = Palette.InEnglish });
            wrap.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(99),
                Background = ChipFill,
                Padding = new Thickness(10, 4),
                Margin = new Thickness(0, 0, 6, 6),
                Child = text,
            });
        }
        stack.Children.Add(wrap);

        stack.Children.Add(Line(L.T("pill.protip.mixed.body"), 14, CardInk.Muted));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 2, 0, 0) };
        buttons.Children.Add(Button(L.T("pill.protip.notNow"), false, () => state?.OnProTipNotNow?.Invoke()));
        buttons.Children.Add(Button(L.T("pill.protip.turnOnTranslate"), true, () => state?.OnProTipAct?.Invoke()));
        stack.Children.Add(buttons);
        return stack;
    }

    static Control Hold(ProTip.LongHold tip, Action<DetailAction>? act)
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(TitleRow("\uE815", L.T("pill.protip.hold.title")));
        // tip.Finish may be null; WithKeys skips null and empty keys, so only the bound key is
        // highlighted then.
        Control body = tip.Press is { } bound
            ? WithKeys(L.T("pill.protip.hold.body %@ %@", bound, tip.Finish), bound, tip.Finish)
            : Line(L.T("pill.protip.hold.unbound"), 14, CardInk.Muted);
        stack.Children.Add(body);
        if (tip.Press is null && act is not null) stack.Children.Add(SetShortcut(act));
        return stack;
    }

    // Muted card text with each occurrence of the given key names set in ink at medium weight.
    static TextBlock WithKeys(string text, params string?[] keys)
    {
        // Line sets Text to an empty string; it is cleared here so the block's content comes only
        // from the runs added below.
        var block = Line("", 14, CardInk.Muted);
        block.Text = null;
        var at = 0;
        while (at < text.Length)
        {
            // Finds the earliest ordinal match of any non-empty key at or after at. On a tie,
            // OrderBy is stable, so the key listed first wins. With no match, FirstOrDefault
            // yields a default tuple whose key is null.
            var next = keys.Where(k => k?.Length > 0)
                .Select(k => (key: k, index: text.IndexOf(k!, at, StringComparison.Ordinal)))
                .Where(m => m.index >= 0)
                .OrderBy(m => m.index)
                .FirstOrDefault();
            // For "Hold Ctrl then Shift" with keys Ctrl and Shift: "Hold " plain, Ctrl
            // highlighted, " then " plain, Shift highlighted, and the loop ends at 20. Empty text
            // adds no runs at all.
            if (next.key is null) { block.Inlines!.Add(new Avalonia.Controls.Documents.Run(text[at..])); break; }
            if (next.index > at) block.Inlines!.Add(new Avalonia.Controls.Documents.Run(text[at..next.index]));
            block.Inlines!.Add(new Avalonia.Controls.Documents.Run(next.key) { Foreground = Palette.Ink, FontWeight = FontWeight.Medium });
            // Keys are non-empty, so at always advances and the loop ends.
            at = next.index + next.key.Length;
        }
        return block;
    }

    /// <summary>
    /// Centred glyph and bold label in one row, with no title or body.
    /// </summary>
    static Control ClickHint()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        var glyph = Icons.Glyph("\uE962", 13, Palette.InEnglish);
        glyph.FontWeight = FontWeight.SemiBold;
        row.Children.Add(glyph);
        row.Children.Add(new TextBlock { Text = L.T("pill.protip.clickToOpen"), FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Palette.InEnglish, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// Prominent buttons use the InEnglish fill with white text; quiet ones use QuietFill and muted
    /// text, and QuietHover is passed only for them. The title is passed along too.
    /// </summary>
    static PressableBorder Button(string title, bool prominent, Action action)
    {
        var button = FrameKit.Pressable(
            new PressableBorder
            {
                CornerRadius = new CornerRadius(99),
                Background = prominent ? Palette.InEnglishFill : QuietFill,
                Padding = new Thickness(12, 5),
                Child = new TextBlock
                {
                    Text = title,
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = prominent ? Brushes.White : CardInk.Muted,
                    MaxLines = 1,
                },
            },
            action,
            null,
            prominent ? null : QuietHover,
            title);
        button.Focusable = false;
        return button;
    }

    // The card shape with a downward arrow on the bottom edge. The round rect is in the path
    // itself, and the arrow joins its bottom edge between the corner arcs.
    internal static Geometry Outline(Rect rect, double arrowInset)
    {
        // The body leaves out the bottom ArrowHeight strip, which belongs to the arrow alone.
        var body = new Rect(rect.X, rect.Y, rect.Width, rect.Height - ArrowHeight);
        // The radius is capped at half the body's shorter side, so the arcs never overlap on a
        // small card.
        var radius = Math.Min(Corner, Math.Min(body.Height / 2, body.Width / 2));
        const double half = ArrowWidth / 2;
        // The arrow's centre is clamped so its base stays on the straight bottom edge between the
        // corner arcs. For a 300×100 rect: the radius is 16, and the centre is clamped to 24..276,
        // so an inset of 40 stays at 40 and an inset of 5 becomes 24.
        var x = rect.X + Math.Min(Math.Max(arrowInset, radius + half), rect.Width - radius - half);
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // The path starts just after the top-left arc and runs clockwise, so the arrow is
            // drawn while moving right to left along the bottom edge.
            ctx.BeginFigure(new Point(body.X + radius, body.Y), true);
            ctx.LineTo(new Point(body.Right - radius, body.Y));
            ctx.ArcTo(new Point(body.Right, body.Y + radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
            ctx.LineTo(new Point(body.Right, body.Bottom - radius));
            ctx.ArcTo(new Point(body.Right - radius, body.Bottom), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
            ctx.LineTo(new Point(x + half, body.Bottom));
            // Two quadratic curves, with control points 4.4 below the body and pulled toward the
            // centre, meet in a point at rect.Bottom and give the arrow softened sides.
            ctx.QuadraticBezierTo(new Point(x + half * 0.35, body.Bottom + 4.4), new Point(x, rect.Bottom));
            ctx.QuadraticBezierTo(new Point(x - half * 0.35, body.Bottom + 4.4), new Point(x - half, body.Bottom));
            ctx.LineTo(new Point(body.X + radius, body.Bottom));
            ctx.ArcTo(new Point(body.X, body.Bottom - radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
            ctx.LineTo(new Point(body.X, body.Y + radius));
            ctx.ArcTo(new Point(body.X + radius, body.Y), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
            // Closing the figure ends it at its start, after the top-left arc.
            ctx.EndFigure(true);
        }
        return geometry;
    }

    public override void Render(DrawingContext context)
    {
        // Paint the shape on this control's own bounds, in local coordinates.
        var rect = Bounds;
        var size = new Rect(rect.Size);
        // With a height of ArrowHeight or less, the body would have zero or negative height, so
        // nothing is painted.
        if (size.Width <= 0 || size.Height <= ArrowHeight) return;
        var body = new Rect(0, 0, size.Width, size.Height - ArrowHeight);

        // The card's shadow under the body, then the plate with a thin hairline ring that
        // keeps its boundary visible on light backgrounds.
        context.DrawRectangle(null, null, new RoundedRect(body, Corner), PillMaterial.Card);
        // The outline uses the full size, arrow strip included, while the shadow above uses only
        // the body rect.
        context.DrawGeometry(PillMaterial.CardFill, new Pen(Hairline, 0.5), Outline(size, ArrowOffset ?? ArrowInset(Tip)));
        base.Render(context);
    }

    // The card's full rect in local coordinates.
    public Rect BodyRect => new(0, 0, Bounds.Width, Bounds.Height);
}
