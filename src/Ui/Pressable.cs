using Avalonia.Input;

namespace NorneVik.Ui;

/// A tappable region: it tracks hover, press-with-drag-off, disabled state and
/// repaints, and that is all.
public class Pressable : PressableBorder
{
    /// <summary>
    /// Null until a screen assigns one; every state change then calls it, so the region draws
    /// nothing of its own.
    /// </summary>
    private Action<State>? _paint;
    private bool _hover;
    private bool _pressed;

    public event Action? Click;

    /// What a tappable region shows; recomputed whenever the state changes.
    public readonly record struct State(bool Hover, bool Pressed, bool Enabled);

    public Action<State>? Paint
    {
        get => _paint;
        set { _paint = value; Repaint(); }
    }

    public Pressable()
    {
        Cursor = new global::Avalonia.Input.Cursor(StandardCursorType.Hand);
        Focusable = true;

        // Enter and keyboard activation run through the base class's Action, so they raise the
        // same Click a pointer release does.
        Action = () => Click?.Invoke();

        PointerEntered += (_, _) => { _hover = true; Repaint(); };

        PointerExited += (_, _) => { _hover = false; Repaint(); };

        // Pointer capture can be lost without a release (a modal dialog opening
        // mid-gesture, VM drop-off); clear the pressed visual rather than wait.
        PointerCaptureLost += (_, _) =>
        {
            if (!_pressed) return;
            _pressed = false;
            Repaint();
        };

        PointerPressed += (_, e) =>
        {
            // Only the left button starts a press; right and middle presses fall through unhandled
            // to whatever sits beneath.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;
            _pressed = true;
            // Capture keeps the release coming here after the pointer has left the bounds, which
            // is how a drag-off is told apart from a click.
            e.Pointer.Capture(this);
            Repaint();
            e.Handled = true;
        };

        PointerReleased += (_, e) =>
        {
            // Read before clearing so a release with no matching press on this control never
            // clicks.
            var wasPressed = _pressed;
            _pressed = false;
            e.Pointer.Capture(null);
            Repaint();

            // Release over the control is a click, dragging off is not
            var position = e.GetPosition(this);
            var released = wasPressed && IsEffectivelyEnabled
                && position.X >= 0 && position.Y >= 0
                && position.X <= Bounds.Width && position.Y <= Bounds.Height;
            if (released)
                Click?.Invoke();

            e.Handled = true;
        };
    }

    /// For keyboard activation and tests.
    public void PerformClick() => Press();

    protected override void OnPropertyChanged(global::Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == IsEnabledProperty)
            Repaint();
    }

    private void Repaint()
    {
        Cursor = IsEnabled
            ? new global::Avalonia.Input.Cursor(StandardCursorType.Hand)
            : global::Avalonia.Input.Cursor.Default;

        // Hover and press are masked while disabled, but the raw flags are kept, so re-enabling
        // under a held pointer shows the right state at once.
        _paint?.Invoke(new State(Hover: _hover && IsEnabled, Pressed: _pressed && IsEnabled, Enabled: IsEnabled));
    }
}
