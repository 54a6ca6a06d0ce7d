using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// A floating verb label: a rounded glass pill naming the hovered bar button.
/// It fades and lifts in over the button and glides between buttons while
/// it stays visible.
/// </summary>
internal sealed class BarLabel : Control
{
    /// <summary>
    /// The pill hugs its text plus 12 dp of padding on each side, and is 28
    /// dp tall, fixed.
    /// </summary>
    private const double LabelPadding = 12;

    /// <summary>
    /// Renders through the owner's anchor, layout and label text; the owner is also told whenever
    /// the drawn shapes move.
    /// </summary>
    private readonly FloatBarView _owner;
    private readonly PillState _state;

    private Tween _labelX;
    private Tween _labelOpacity;
    private Tween _labelLift;
    private ButtonId _labelButton = ButtonId.Dictate;
    private BarFlash? _labelFlash;

    private bool _frameRequested;

    public BarLabel(FloatBarView owner, PillState state)
    {
        _owner = owner;
        _state = state;
        // The label must never take the pointer, or hovering it would steal hover from the button
        // beneath and the label would flicker.
        IsHitTestVisible = false;
        _labelX = Tween.At(0);
        _labelOpacity = Tween.At(0);
        // Starts 6 dp low and invisible, so the first show lifts it up into place.
        _labelLift = Tween.At(6);
    }

    /// <summary>
    /// While the settings preview finishes animations, every tween reads its
    /// target at once.
    /// </summary>
    private static bool Frozen => BottomSurfaceView.PreviewFinishAnimations;

    public void Follow(BarSnapshot bar)
    {
        double now = PillState.Clock.Now;
        Point anchor = _owner.Anchor;

        // Card-style labels are drawn elsewhere, so this pill only shows for plain verb labels the
        // owner allows.
        if (bar.Label is { } button && _owner.LabelAllowed(bar) && !FloatBarView.LabelIsCard(bar))
        {
            var to = FloatBar.LabelCenter(button, anchor, bar.Status).X - anchor.X;
            // A hidden label jumps straight to its button; a visible one
            // glides over to the next.
            _labelX = _labelOpacity.Value(now) < 0.01
                ? Tween.At(to)
                : _labelX.To(to, now, 0.26, Tween.Curve.Glide);
            // Fading in and lifting share 0.18 s, so the pill rises as it appears.
            _labelOpacity = _labelOpacity.To(1, now, 0.18, Tween.Curve.EaseInOut);
            _labelLift = _labelLift.To(0, now, 0.18, Tween.Curve.EaseInOut);
            // Button and flash are kept only while showing, so a fading-out label keeps its last
            // word instead of blanking mid-fade.
            _labelButton = button;
            _labelFlash = bar.Flash;
        }
        else
        {
            // Hiding is faster than showing (0.12 s against 0.18 s) and drops back to the same 6
            // dp lift the label starts from.
            _labelOpacity = _labelOpacity.To(0, now, 0.12, Tween.Curve.EaseInOut);
            _labelLift = _labelLift.To(6, now, 0.12, Tween.Curve.EaseInOut);
        }

        Animate();
    }

    private bool Moving(double now) =>
        !Frozen && (_labelX.Running(now) || _labelOpacity.Running(now) || _labelLift.Running(now));

    private void Animate()
    {
        InvalidateVisual();
        _owner.NoteShapesMoved();
        // Only one frame request is outstanding at a time; the loop stops once every tween has
        // settled or while frozen.
        if (_frameRequested || !Moving(PillState.Clock.Now)) return;
        var top = TopLevel.GetTopLevel(this);
        // A control not yet attached to a window has no frame clock, so animation waits for the
        // next Follow.
        if (top is null) return;
        _frameRequested = true;
        top.RequestAnimationFrame(_ =>
        {
            // Cleared before re-entering so Animate can ask for the next frame.
            _frameRequested = false;
            Animate();
        });
    }

    /// <summary>
    /// While frozen every tween reports its target, so previews show end states.
    /// </summary>
    private double V(Tween t, double now) => Frozen ? t.Target : t.Value(now);

    /// <summary>
    /// The label's pill with its corner radius; empty while the label is
    /// invisible and not fading in.
    /// </summary>
    public IEnumerable<(Rect Rect, double Radius)> DrawnShapes(Point anchor)
    {
        double now = PillState.Clock.Now;
        // The target check keeps the shape reported on the very first frame of a fade-in, while
        // the value is still zero.
        if (V(_labelOpacity, now) > 0.001 || _labelOpacity.Target > 0)
        {
            var rect = LabelRect(anchor, now);
            yield return (rect, rect.Height / 2);
        }
    }

    public override void Render(DrawingContext context)
    {
        double now = PillState.Clock.Now;
        double alpha = V(_labelOpacity, now);
        // Near-zero alpha skips drawing; the 0.001 floor matches the one DrawnShapes uses.
        if (alpha <= 0.001) return;

        var text = LabelText();
        var rect = LabelRect(_owner.Anchor, now, text);
        using var fade = context.PushOpacity(alpha);
        var pill = new RoundedRect(rect, rect.Height / 2);
        context.DrawRectangle(PillMaterial.GlassFill, null, pill, PillMaterial.Glass);
        context.DrawRectangle(null, PillMaterial.Hairline, pill);
        context.DrawText(text, new Point(rect.X + LabelPadding, rect.Center.Y - text.Height / 2));
    }

    private FormattedText LabelText() =>
        new(_owner.LabelText(_labelButton, _labelFlash), L.Culture, FlowDirection.LeftToRight,
            new Typeface(Style.Sans, weight: FontWeight.Medium),
            13, BottomSurfaceView.BarInk);

    private Rect LabelRect(Point anchor, double now, FormattedText? text = null)
    {
        text ??= LabelText();
        // Rounded up so the text never touches the padding; for example a 41.3 dp word gives 42 +
        // 24 = 66 dp.
        var width = Math.Ceiling(text.Width) + LabelPadding * 2;
        // The width follows the word, and the pill is clamped to the bar's
        // layout; the height is the fixed 28 dp pill.
        var center = new Point(anchor.X + V(_labelX, now),
            FloatBar.LabelCenter(_labelButton, anchor).Y + V(_labelLift, now));
        // The 28 dp height is centred on the lifted y, hence the 14 dp offset.
        return new Rect(_owner.Layout.ClampX(center.X - width / 2, width), center.Y - FloatBar.LabelHeight / 2, width, FloatBar.LabelHeight);
    }
}
