using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NorneVik.Ui;

/// <summary>What a pressable surface IS to assistive technology — the role it announces.</summary>
public enum PressRole
{
    /// A push button — the default.
    Button,
    /// A navigation link.
    Link,
    /// A toggle, state named by <c>IsChecked</c>.
    CheckBox,
    /// One answer in a set, chosen by <c>IsChecked</c>.
    RadioButton,
    /// An on/off switch: announced as the toggle it is, like <c>CheckBox</c>.
    Switch = CheckBox,
    /// The surface's main action: a push button.
    Primary = Button,
    /// A quiet surface that leads elsewhere: announced as a link.
    Ghost = Link,
}

/// <summary>
/// A <c>Border</c> that presses the way a <c>Button</c> does — the one thing it needs that the template
/// doesn't provide. Exists because <c>Button</c> can't be dressed down from the outside (see <c>Frame</c>).
/// </summary>
public class PressableBorder : Border
{
    /// What an assistive technology announces this surface as — <c>PressablePeer</c> reads it. The default
    /// is the honest floor (a button); callers with a sharper meaning say so.
    public PressRole Role { get; set; } = PressRole.Button;

    /// The state a <c>CheckBox</c> or <c>RadioButton</c> carries, which an automation peer can't derive
    /// from a visual — callers that have a model set this rather than leaving assistive tech guessing.
    public bool IsChecked { get; set; }

    /// The work a press does — set OUTSIDE the control, which is the point of having one.
    public Action? Action { get; set; }

    public PressableBorder()
    {
        // A focus ring in the accent, shaped to this border's corners; the adorner layer must not clip it.
        FocusAdorner = new FuncTemplate<Avalonia.Controls.Control?>(() =>
        {
            // The corner radius is read when the adorner is built, so a later CornerRadius change
            // shows on the next focus.
            var adorner = new FocusRing(CornerRadius);
            AdornerLayer.SetIsClipEnabled(adorner, false);
            return adorner;
        });
    }

    /// Runs the action if there is one and this is enabled. Returns whether anything ran; the caller marks
    /// the event handled only then.
    public bool Press()
    {
        if (Action is null || !IsEffectivelyEnabled)
        {
            return false;
        }
        // The action runs synchronously; true is returned after it finishes, even if it changed
        // the enabled state.
        Action();
        return true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Base runs first so a handler that already consumed the key wins over the press.
        base.OnKeyDown(e);
        // Enter and Space press, as they do a Button.
        if (e.Handled || Action is null ||
            (e.Key != Key.Enter && e.Key != Key.Space))
        {
            return;
        }
        // Handled is set only when a press actually ran, so a disabled surface lets Enter and
        // Space keep bubbling.
        if (Press())
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// The peer choice is made when the peer is created, so an Action set after that point doesn't
    /// change which peer is used.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer() =>
        // A pressable exists FOR its action. One WITHOUT an action stays invisible, as it was — these are
        // also used as layout shapes.
        Action is null ? base.OnCreateAutomationPeer() : new PressablePeer(this);

    /// A focus ring drawn just outside the control's box, following its corners. The pen is built once
    /// and shared.
    private sealed class FocusRing : Avalonia.Controls.Control
    {
        private const double Offset = 2;
        private const double Thickness = 2;
        private static readonly IPen Pen = new ImmutablePen(Frame.Accent.ToImmutable(), Thickness);
        private readonly Avalonia.CornerRadius _radius;

        public FocusRing(Avalonia.CornerRadius radius)
        {
            _radius = radius;
            IsHitTestVisible = false;
            ClipToBounds = false;
        }

        public override void Render(Avalonia.Media.DrawingContext context)
        {
            // Inflating by 3 places the stroke's center 3px out; with thickness 2 the ring spans
            // 2px to 4px outside the box. Offset is not used here.
            var inflate = 3d;
            var bounds = new Rect(Bounds.Size).Inflate(inflate);
            // Growing each radius by the inflate amount keeps the ring concentric with the
            // corners; a radius of 0 becomes 3.
            var r = Grow(_radius, inflate);
            context.DrawRectangle(null, Pen,
                new RoundedRect(bounds, r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft), default);
        }
    }

    private static Avalonia.CornerRadius Grow(Avalonia.CornerRadius r, double by) =>
        new(r.TopLeft + by, r.TopRight + by, r.BottomRight + by, r.BottomLeft + by);

    /// Every text this surface shows, in reading order — so a tile that shows text announces that text,
    /// without copying a title into a parallel field that would drift from what is shown.
    internal string VisibleText()
    {
        var strings = new System.Collections.Generic.List<string>();
        // A NESTED pressable is a button of its own, found by its OWN walk — so its words aren't folded
        // into this one.
        void Walk(ILogical node)
        {
            foreach (var child in node.LogicalChildren)
            {
                // Skipping also skips the walk into its subtree, so nothing inside a nested
                // actionable pressable is read.
                if (child is PressableBorder { Action: not null })
                {
                    continue;
                }
                if (child is TextBlock block)
                {
                    var text = TextOf(block);
                    if (text is not null && text.Length > 0)
                    {
                        strings.Add(text);
                    }
                }
                // Walking into a TextBlock's own children too lets text held deeper still be
                // found.
                Walk(child);
            }
        }
        Walk(this);
        // Joined with SPACES, not Concat, so words of separate blocks don't run together; each part is
        // already trimmed.
        return string.Join(" ", strings);
    }

    private static string TextOf(TextBlock block)
    {
        var text = block.Text;
        // Only Run inlines are read; other inline kinds contribute nothing to the name.
        if (string.IsNullOrEmpty(text) && block.Inlines is { Count: > 0 } inlines)
        {
            // A block may hold its words as RUNS in `Inlines`, not in `Text`; joining the runs recovers them.
            text = string.Concat(inlines.OfType<Avalonia.Controls.Documents.Run>().Select(r => r.Text));
        }
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        // Private-use glyphs (U+E000–U+F8FF) are decoration, not words — stripped so they aren't announced.
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (ch is not (>= '\uE000' and <= '\uF8FF'))
            {
                sb.Append(ch);
            }
        }
        // A block made only of private-use glyphs becomes empty here and is dropped by the caller.
        return sb.ToString().Trim();
    }
}

public sealed class PressablePeer : ControlAutomationPeer,
    Avalonia.Automation.Provider.IInvokeProvider, Avalonia.Automation.Provider.IToggleProvider,
    Avalonia.Automation.Provider.ISelectionItemProvider
{
    private readonly PressableBorder _owner;

    public PressablePeer(PressableBorder owner) : base(owner)
    {
        _owner = owner;
    }

    protected override AutomationControlType GetAutomationControlTypeCore() => _owner.Role switch
    {
        PressRole.Link => AutomationControlType.Hyperlink,
        PressRole.CheckBox => AutomationControlType.CheckBox,
        PressRole.RadioButton => AutomationControlType.RadioButton,
        _ => AutomationControlType.Button
    };

    /// <summary>
    /// A surface without a name of its own is named by what it shows.
    /// </summary>
    protected override string? GetNameCore()
    {
        var name = base.GetNameCore();
        // An explicit automation name wins; whitespace-only counts as absent, falling back to the
        // shown text.
        return !string.IsNullOrWhiteSpace(name) ? name : _owner.VisibleText();
    }

    protected override bool IsControlElementCore() => true;
    protected override bool IsContentElementCore() => true;
    protected override bool IsKeyboardFocusableCore() =>
        _owner.Focusable && _owner.IsEffectivelyEnabled;

    protected override object? GetProviderCore(Type providerType)
    {
        if (providerType == typeof(Avalonia.Automation.Provider.IInvokeProvider))
        {
            // Each provider is offered only for its matching role, so tools see invoke, toggle or
            // selection but never more than one.
            return _owner.Role is PressRole.Button or PressRole.Link ? this : null;
        }
        if (providerType == typeof(Avalonia.Automation.Provider.IToggleProvider))
        {
            return _owner.Role == PressRole.CheckBox ? this : null;
        }
        if (providerType == typeof(Avalonia.Automation.Provider.ISelectionItemProvider))
        {
            return _owner.Role == PressRole.RadioButton ? this : null;
        }
        return base.GetProviderCore(providerType);
    }

    public void Invoke() => _owner.Press();

    /// <summary>
    /// The state comes straight from IsChecked, which only callers set; a press does not change it
    /// here.
    /// </summary>
    public Avalonia.Automation.Provider.ToggleState ToggleState =>
        _owner.IsChecked ? Avalonia.Automation.Provider.ToggleState.On : Avalonia.Automation.Provider.ToggleState.Off;

    // Toggle = the same press the checkbox has always done.
    public void Toggle() => _owner.Press();

    public bool IsSelected => _owner.IsChecked;

    // There is no container for a provider to report.
    public Avalonia.Automation.Provider.ISelectionProvider? SelectionContainer => null;

    public void Select()
    {
        // Select means "selected"; a press toggles, so press only when not already chosen.
        if (!_owner.IsChecked)
        {
            // Pressing an already chosen radio would toggle it off, which single-select choice
            // must not do.
            _owner.Press();
        }
    }

    public void AddToSelection() => Select();

    public void RemoveFromSelection()
    {
        // A single-select choice can't be unselected.
    }
}
