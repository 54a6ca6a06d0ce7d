using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NorneVik.Core;
using Target = NorneVik.Ui.PillState.Target;

namespace NorneVik.Ui;

/// <summary>
/// The whole overlay: the bottom surface (the session's home) with the mic bar riding it
/// and the cards standing above. Clicks inside the honest shapes are handled; everywhere
/// else falls through to what's under the window. <see cref="ShapesChanged"/> reports the
/// visible shape set so the window can shape its own click surface.
/// </summary>
public sealed class PillStage : Panel
{
    readonly PillState _state;
    readonly BottomSurfaceView _surface;
    readonly FloatBarView _bar;
    readonly Panel _cards;
    readonly Canvas _floating;
    TipCard _card;
    TranslatedCard _translated;
    ProTipCapsule _proTip;
    ProTipBubble _bubble;
    Border _micMenu;
    readonly List<Border> _micMenuRows = [];
    RichDetailCard _detail;
    Border _tooltip;
    PillState.Target? _tooltipFor;
    readonly Canvas _messageButtons;
    PressableBorder _messageAction;
    PressableBorder _messageDismiss;
    Border _notice;
    string _noticeWords;
    const double TooltipCorner = 12;

    // Presenter-local state: what the cursor is resting on right now, and since
    // when it has been over something message-related.
    double? _messageRestSince;
    (PillState.Target target, double at)? _resting;

    public event Action ShapesChanged;

    public PillStage(PillState state)
    {
        _state = state;
        _floating = new Canvas { IsHitTestVisible = true };
        // A transparent brush keeps the panel hit-testable, so presses and moves on empty space
        // still arrive here; the window's region shapes, not this background, decide what passes
        // through.
        Background = Brushes.Transparent;       // hit-testable but empty = pass-through
        _surface = new BottomSurfaceView(state);
        _bar = new FloatBarView(state);
        _cards = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            RenderTransform = _cardTranslation,
        };
        _messageButtons = new Canvas { IsHitTestVisible = true };
        Children.Add(_surface);
        Children.Add(_messageButtons);
        Children.Add(_cards);
        Children.Add(_bar);
        Children.Add(_floating);

        _surface.Moved += () => { PlaceCards(); PlaceMessageButtons(); ShapesChanged?.Invoke(); };
        _bar.ShapesChanged += () => ShapesChanged?.Invoke();
        // Cards and floating items depend on measured sizes, so they are placed again after every
        // layout pass and the shape set is reported anew.
        LayoutUpdated += (_, _) => { PlaceCardPosition(); PlaceFloating(); ShapesChanged?.Invoke(); };
        PointerPressed += OnPressed;
        PointerMoved += (_, e) =>
        {
            if (_state.MicMenu is not null) _state.MicMenuHovered = HitMicMenuRow(e);
            SyncCursor(e);
        };

        state.PropertyChanged += (_, _) =>
            Dispatcher.UIThread.Post(Sync);
        Sync();
    }

    internal BottomSurfaceView Surface => _surface;
    internal FloatBarView Bar => _bar;
    public Point Anchor => _surface.Anchor;
    public BarLayout Layout => _surface.Layout;
    public Rect SurfaceFrame => _surface.ShapeRect;

    public void Restyle()
    {
        _card?.Restyle();
        _translated?.Restyle();
        _proTip?.InvalidateVisual();
        _surface.InvalidateVisual();
        foreach (var c in _bar.GetVisualDescendants().OfType<Visual>())
            c.InvalidateVisual();
        if (_micMenu is not null) SyncMicMenu();
    }

    void Sync()
    {
        Control host = null;
        if (_state.CardOnScreen)
            host = _state.Phase.Kind switch
            {
                PillState.Kind.Tip => _card ??= new TipCard(_state),
                PillState.Kind.Translated => _translated ??= new TranslatedCard(_state),
                PillState.Kind.ProTip => _proTip ??= new ProTipCapsule(_state),
                _ => null,
            };
        // One thing occupies the card slot at a time, and only the host leaves it —
        // the bubble lives in `_floating`, detached, so it survives the morph instead of
        // dying with the capsule it describes.
        if (host is null || !_cards.Children.Contains(host) || _cards.Children.Count != 1)
        {
            _cards.Children.Clear();
            if (host is not null) _cards.Children.Add(host);
        }
        // Drop the cached card of any kind that isn't the current host, so a later phase of that
        // kind builds a fresh card instead of reusing a stale one.
        if (host != _card) _card = host as TipCard;
        if (host != _translated) _translated = host as TranslatedCard;
        if (host != _proTip) _proTip = host as ProTipCapsule;
        PlaceCards();
        SyncMicMenu();
        SyncBubble();
        SyncMessageButtons();
        SyncDetail();
        SyncTooltip();
        SyncNotice();
    }

    // The message buttons live here — floating above the surface, never inside the glass —
    // and track BottomSurfaceView's own message row. Absent entirely when PillState has
    // no message showing.
    PillState.ShownMessage ShownMessage =>
        _state.IsSessionShown && _state.Surface.Kind == SurfaceKind.Message ? _state.Message : null;

    void SyncMessageButtons()
    {
        var shown = ShownMessage;
        var spec = _state.Surface.Message;
        var wantAction = shown?.ActionTitle is not null && spec is { ActionWidth: > 0 };
        // No dismiss button when the message draws end caps.
        var wantDismiss = spec is { Dismissible: true, EndCaps: false } && shown is not null;

        if (wantAction && shown.Def.Action is { } action)
        {
            var title = shown.ActionTitle;
            // The action button is rebuilt when its title changes, because the title is baked into
            // its automation name and its click closure.
            if (_messageAction is null || AutomationName(_messageAction) != title)
            {
                if (_messageAction is not null) _messageButtons.Children.Remove(_messageAction);
                _messageAction = MessageButton(title, () => _state.OnMessageAction?.Invoke(action), corner: 12);
                _messageButtons.Children.Add(_messageAction);
            }
        }
        else if (_messageAction is not null)
        {
            _messageButtons.Children.Remove(_messageAction);
            _messageAction = null;
        }

        if (wantDismiss)
        {
            if (_messageDismiss is null)
            {
                _messageDismiss = MessageButton(L.T("pill.tip.dismiss.help"),
                    () => _state.OnMessageDismiss?.Invoke(), corner: 11);
                _messageButtons.Children.Add(_messageDismiss);
            }
        }
        else if (_messageDismiss is not null)
        {
            _messageButtons.Children.Remove(_messageDismiss);
            _messageDismiss = null;
        }

        PlaceMessageButtons();
    }

    static string AutomationName(Control c) => AutomationProperties.GetName(c);

    static PressableBorder MessageButton(string name, Action action, double corner)
    {
        var button = new PressableBorder { CornerRadius = new CornerRadius(corner), Background = Brushes.Transparent }.Pressable(action, name: name);
        button.Focusable = false;
        return button;
    }

    void PlaceMessageButtons()
    {
        // Placement needs the surface's message box, the message spec and the surface's offset in
        // this panel; without any of these the buttons keep their last place.
        if (_messageAction is null && _messageDismiss is null) return;
        if (_surface.MessageBox is not { } box || _state.Surface.Message is not { } spec ||
            _surface.TranslatePoint(default, this) is not { } origin) return;
        void Set(Control c, Rect? r)
        {
            if (c is null || r is not { } rect) return;
            // Spec rects are in surface coordinates; the origin moves them into this panel's
            // space, where the canvas sits.
            rect = rect.Translate(origin);
            c.Width = rect.Width;
            c.Height = rect.Height;
            Canvas.SetLeft(c, rect.X);
            Canvas.SetTop(c, rect.Y);
        }
        Set(_messageAction, spec.ActionRect(box));
        Set(_messageDismiss, spec.DismissRect(box));
    }

    // === The source-article detail card ===

    void SyncDetail()
    {
        var shown = ShownMessage;
        var detail = shown is not null && _state.MessageDetailShown ? MessageCatalog.Detail(shown.Id) : null;
        if (detail is null || shown is null)
        {
            if (_detail is not null) { _floating.Children.Remove(_detail); _detail = null; }
            return;
        }
        // A different message id needs a new card, since the id and its detail are fixed when the
        // card is built.
        if (_detail is null || _detail.Id != shown.Id)
        {
            if (_detail is not null) _floating.Children.Remove(_detail);
            _detail = new RichDetailCard(shown.Id, detail, a => _state.OnDetailAction?.Invoke(a));
            _floating.Children.Add(_detail);
        }
        PlaceFloating();
    }

    /// <summary>The detail card in the overlay window's own coordinates — for the
    /// window's hit region (nil when there's no card to see).</summary>
    public Rect? DetailRect => _detail is { } d ? In(d, new Rect(d.Bounds.Size)) : null;

    /// <summary>
    /// Pausing ≥200ms on the message surface (outside the pill's own controls) or on
    /// its detail card reveals the detail; a quicker pass-through doesn't. Closing only
    /// happens once the pointer has left; otherwise it is left to
    /// <see cref="PillState.MessageDetailShown"/>, so there's no flicker.
    /// </summary>
    public void UpdateMessageHover(Point local, double now)
    {
        var overMessage = false;
        if (ShownMessage is { } shown && MessageCatalog.Detail(shown.Id) is not null &&
            _surface.TranslatePoint(default, this) is { } o)
        {
            var spec = _surface.Spec;
            // Points over the mic and translate circles are excluded, so hovering the pill's own controls
            // never starts the detail timer.
            var pill = spec.Frames.Where(f =>
                f.Key is SurfaceItem.Mic or SurfaceItem.Translate).Any(
                f => FloatBar.Contains(f.Value.Translate(o), local));
            var message = !pill && spec.Frame.Translate(o).Contains(local);
            // The detail rect grows by 8 on every side, so crossing the gap between the bar and
            // the card doesn't count as leaving.
            var detail = DetailRect is { } dr && dr.Inflate(8).Contains(local);
            overMessage = message || detail;
        }
        // The rest clock starts on the first move over the message or its detail and keeps that
        // start time while the pointer stays; leaving resets it. With a start at 3.10 and a move
        // at 3.25, 0.15 has elapsed and the detail stays closed; at 3.31 it opens.
        _messageRestSince = overMessage ? _messageRestSince ?? now : null;
        var open = _messageRestSince is { } since && now - since >= 0.2;
        // Closing is only written once the pointer is off both the message and the detail. While
        // the pointer stays over them and the timer hasn't run out, a detail already shown is left
        // open.
        if (_state.MessageDetailShown != open && (open || !overMessage))
            _state.MessageDetailShown = open;
    }

    // === Tooltips ===

    /// <summary>
    /// Which control the pointer is over, in the overlay window's own coordinates —
    /// on a message or status surface: translate / mic / cancel / insert by position,
    /// or the glass while a nudge is showing.
    /// </summary>
    Target? PillTarget(Point local)
    {
        var spec = _state.Surface;
        if (spec.Kind is not (SurfaceKind.Message or SurfaceKind.Status) ||
            _surface.TranslatePoint(default, this) is not { } origin) return null;
        return _surface.HitAt(local - origin) switch
        {
            SurfaceHit.Translate => Target.Translate,
            SurfaceHit.Mic => Target.Mic,
            SurfaceHit.Cancel => Target.Discard,
            SurfaceHit.Confirm => Target.Insert,
            SurfaceHit.Glass when _state.NudgeText is not null => Target.Nudge,
            _ => null,
        };
    }

    /// <summary>
    /// What should win when the cursor is sitting still? Compute what the pointer is
    /// over now (<see cref="PillTarget"/>); an unavailable translate tooltip holds
    /// while the pointer stays on it; otherwise the pointer decides, but only once it
    /// rests for ≥200ms — so a pass-through doesn't flash a tooltip.
    /// </summary>
    public void UpdatePillHover(Point local, double now)
    {
        var pointed = _state.IsSessionShown ? PillTarget(local) : null;
        // An unavailable translate tooltip stays up while the pointer is on the tooltip itself,
        // grown by 8, even though the tooltip is not a pill target.
        if (pointed is null && _state.PointerTarget == Target.Translate && !_state.TranslateAvailable &&
            TooltipRect is { } tr && tr.Inflate(8).Contains(local))
            pointed = Target.Translate;

        // A new target restarts the rest clock; the same target keeps its original start time, so
        // moving within one control doesn't reset it.
        if (pointed != _resting?.target) _resting = pointed is { } t ? (t, now) : null;
        // Only a target held for at least 0.2 counts; before that the resting target is null and
        // any shown tooltip is cleared.
        var resting = _resting is { } r && now - r.at >= 0.2 ? r.target : (Target?)null;

        if (resting != _state.PointerTarget) _state.PointerTarget = resting;
    }

    void SyncTooltip()
    {
        // An open mic menu hides every tooltip.
        var target = _state.IsSessionShown && _state.MicMenu is null ? _state.PointerTarget : null;
        if (target is null)
        {
            if (_tooltip is not null) { _floating.Children.Remove(_tooltip); _tooltip = null; _tooltipFor = null; }
            return;
        }
        // Translate and nudge tooltips are rebuilt on every sync, since their content follows
        // availability, the on state and the nudge text; the others are reused while the target
        // stays the same.
        if (_tooltip is null || _tooltipFor != target || target is Target.Translate or Target.Nudge)
        {
            if (_tooltip is not null) _floating.Children.Remove(_tooltip);
            _tooltip = target switch
            {
                Target.Translate => FloatBarView.TranslateCard(_state.TranslateAvailable, _state.TranslateOn, TranslateWording.Source),
                Target.Nudge => TooltipCard(_state.NudgeText?.Item2 ?? "", literal: true),
                Target.Mic => TooltipCard("pill.mic.help"),
                Target.Discard => TooltipCard("pill.discard.help"),
                _ => TooltipCard("pill.insert.help"),
            };
            _tooltipFor = target;
            _floating.Children.Add(_tooltip);
        }
        PlaceFloating();
    }

    static Border TooltipCard(string key, bool literal = false)
    {
        var card = new Border
        {
            Padding = new Thickness(12, 9),
            CornerRadius = new CornerRadius(TooltipCorner),
            Background = PillMaterial.CardFill,
            BoxShadow = PillMaterial.Card,
            IsHitTestVisible = false,
        };
        card.Child = new TextBlock
        {
            Text = literal ? key : L.T(key),
            MaxWidth = 320,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Palette.Ink,
        };
        return card;
    }

    Rect? TooltipRect => _tooltip is { } t ? In(t, new Rect(t.Bounds.Size)) : null;

    void PlaceCards()
    {
        // The card's own height shifts while the card is visible — the capsule below
        // it must not hop with it, so the bottom margin follows the surface's inset.
        var m = _surface.CardInset;
        var margin = new Thickness(0, 0, 0, m);
        // The margin is only set on a real change of more than 0.01, so a layout pass doesn't set
        // it anew and trigger another pass with no change.
        if (Math.Abs(_cards.Margin.Bottom - m) > 0.01) _cards.Margin = margin;
        PlaceCardPosition();
    }

    /// <summary>The card centers on the standing group's center — reacting to
    /// its own width too.</summary>
    readonly TranslateTransform _cardTranslation = new();

    void PlaceCardPosition()
    {
        var card = _cards.Bounds.Width;
        // The offset moves the centered card to where the standing group starts. For a panel 800
        // wide, a card 300 wide and a standing start of 200, the card sits at 250 when centered,
        // so the slide is 200 - 250 = -50.
        var slide = Layout.StandingMinX(card) - (Bounds.Width - card) / 2;
        if (_cardTranslation.X != slide) _cardTranslation.X = slide;
    }

    // === The three ProTip bubbles ===

    /// <summary>Which tip the bubble is for — nil when none.</summary>
    (ProTip Tip, Func<Point?> Anchor)? WantedBubble()
    {
        if (!_state.IsSessionShown) return null;
        switch (_state.Phase.Kind)
        {
            case PillState.Kind.Recording:
                // The hold tip yields while the mic menu is open.
                if (_state.HoldTip is { } hold && _state.MicMenu is null)
                {
                    return (hold, () =>
                    {
                        // x is the capsule's center; y is the pill's top edge
                        var capsuleCenter = _surface.CapsuleFrame.Center;
                        var anchor = new Point(capsuleCenter.X, _surface.ShapeRect.Y);
                        return _surface.TranslatePoint(anchor, this);
                    });
                }
                break;
            case PillState.Kind.Tip:
                if (_state.LineTip is { } onCard && !_state.IsExpanded && _card is { } card)
                    return (onCard, () => card.TranslatePoint(
                        new Point(card.Bounds.Width / 2, 0), this));
                break;
            case PillState.Kind.ProTip:
                if (_state.Phase.Pro is { } pro && _proTip is { } onPill)
                    return (pro, () =>
                    {
                        // over the translate button or over the capsule, as the tip asks
                        var anchor = pro.Anchor == ProTipAnchor.PillTranslateButton
                            ? onPill.TranslateButtonRect.Center
                            : onPill.CapsuleRect.Center;
                        return onPill.TranslatePoint(new Point(anchor.X, 0), this);
                    });
                break;
        }
        return null;
    }

    void SyncBubble()
    {
        var want = WantedBubble();
        if (want is null)
        {
            if (_bubble != null) { _floating.Children.Remove(_bubble); _bubble = null; }
            return;
        }
        // Rebuilt only when the tip changes; the anchor is read again each time placement runs.
        if (_bubble == null || !Equals(_bubble.Tip, want.Value.Tip))
        {
            if (_bubble != null) _floating.Children.Remove(_bubble);
            // Only the pro-tip bubble gets the state it needs to open a detail;
            // the other two tips get no opener.
            _bubble = new ProTipBubble(want.Value.Tip,
                _state.Phase.Kind == PillState.Kind.ProTip ? _state : null,
                a => _state.OnDetailAction?.Invoke(a));
            _floating.Children.Add(_bubble);
        }
        PlaceFloating();
    }

    void SyncNotice()
    {
        var name = _state.IsSessionShown && _state.Phase.Kind == PillState.Kind.Recording &&
            _state.Message is null && _state.MicMenu is null ? _state.QuietMicName : null;
        string words;
        if (name is not null)
            words = L.T("pill.hint.noSoundYet %@", name);
        else if (_state.HiddenNotice is { } hid)
            words = L.T("floatbar.hidden.notice %@", hid.ToString("t", L.Culture));
        else
            words = null;
        // Same words means the same notice; only its position is refreshed.
        if (words == _noticeWords) { PlaceNotice(); return; }
        _noticeWords = words;
        if (_notice != null) _floating.Children.Remove(_notice);
        _notice = null;
        if (words == null) return;
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        inner.Children.Add(new TextBlock { Text = words, MaxWidth = 350, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Palette.Ink, FontSize = 12 });
        if (name != null)
        {
            var change = new PressableBorder
            {
                Child = new TextBlock { Text = L.T("pill.hint.change"), Foreground = Palette.Primary, FontSize = 12 },
            }.Pressable(() => _state.OnPickMicrophone?.Invoke(), name: L.T("pill.hint.change"));
            change.Focusable = false;
            inner.Children.Add(change);
        }
        _notice = new Border
        {
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(12),
            Background = PillMaterial.CardFill,
            BoxShadow = PillMaterial.Card,
            Child = inner,
        };
        _floating.Children.Add(_notice);
        PlaceNotice();
    }

    void PlaceNotice()
    {
        if (_notice == null) return;
        // The notice is measured here by hand because it is placed before any layout pass has
        // sized it.
        _notice.Measure(Size.Infinity);
        Canvas.SetLeft(_notice, Layout.StandingMinX(_notice.DesiredSize.Width));
        Canvas.SetTop(_notice, _surface.ShapeRect.Y - 8 - _notice.DesiredSize.Height);
    }

    void PlaceFloating()
    {
        PlaceNotice();
        if (_bubble is not null && WantedBubble() is { } want && want.Anchor() is { } anchor &&
            _bubble.DesiredSize.Height > 0)
        {
            // The bubble's left edge puts its arrow over the anchor, then is clamped into the
            // layout. The arrow offset then carries any shift from clamping: an anchor at 120 with
            // the left edge clamped to 110 puts the arrow 10 in.
            var x = Math.Round(Layout.ClampX(anchor.X - ProTipBubble.ArrowInset(_bubble.Tip),
                _bubble.DesiredSize.Width));
            _bubble.ArrowOffset = anchor.X - x;
            var y = Math.Round(anchor.Y - 4 - _bubble.DesiredSize.Height);
            if (Canvas.GetLeft(_bubble) != x) Canvas.SetLeft(_bubble, x);
            if (Canvas.GetTop(_bubble) != y) Canvas.SetTop(_bubble, y);
        }
        if (_micMenu is not null && _micMenu.DesiredSize.Height > 0 &&
            _surface.Spec.Frames.TryGetValue(SurfaceItem.Mic, out var square) &&
            _surface.TranslatePoint(square.TopLeft, this) is { } bay)
        {
            // above the bay, pinned to its left edge
            var y = Math.Round(bay.Y - 8 - _micMenu.DesiredSize.Height);
            var x = Layout.ClampX(bay.X, _micMenu.DesiredSize.Width);
            if (Canvas.GetLeft(_micMenu) != x) Canvas.SetLeft(_micMenu, x);
            if (Canvas.GetTop(_micMenu) != y) Canvas.SetTop(_micMenu, y);
        }
        if (_tooltip is not null && _tooltipFor is { } target &&
            _tooltip.DesiredSize.Height > 0 &&
            _surface.TranslatePoint(default, this) is { } o &&
            SurfaceLayout.TooltipCenterX(target switch
                {
                    Target.Mic => MessageControls.Mic,
                    Target.Translate => MessageControls.Translate,
                    Target.Discard => MessageControls.Cancel,
                    _ => MessageControls.Confirm,
                }, _surface.Spec) is { } cx)
        {
            // The nudge tooltip centers on the whole surface; the other targets center on their
            // control's column.
            var centerX = target == Target.Nudge ? _surface.ShapeRect.Center.X : cx;
            var x = Math.Round(Layout.ClampX(centerX + o.X - _tooltip.DesiredSize.Width / 2, _tooltip.DesiredSize.Width));
            var y = Math.Round(_surface.ShapeRect.Y + o.Y - 6 - _tooltip.DesiredSize.Height);
            if (Canvas.GetLeft(_tooltip) != x) Canvas.SetLeft(_tooltip, x);
            if (Canvas.GetTop(_tooltip) != y) Canvas.SetTop(_tooltip, y);
        }
        if (_detail is not null && _detail.DesiredSize.Height > 0 &&
            _surface.TranslatePoint(default, this) is { } s)
        {
            var bar = _surface.ShapeRect.Translate(s);
            var x = Math.Round(Layout.StandingMinX(_detail.DesiredSize.Width));
            var y = Math.Round(bar.Y - 8 - _detail.DesiredSize.Height);
            if (Canvas.GetLeft(_detail) != x) Canvas.SetLeft(_detail, x);
            if (Canvas.GetTop(_detail) != y) Canvas.SetTop(_detail, y);
        }
    }

    // === The mic chooser: an inline list above the bay, one tap away ===

    void SyncMicMenu()
    {
        // The menu is always torn down and rebuilt, so the selection, hover and palette on every
        // row follow the current state.
        if (_micMenu is not null) { _floating.Children.Remove(_micMenu); _micMenu = null; }
        _micMenuRows.Clear();
        // A message carrying the mic control gets the chooser too, with the same
        // rows and the same bay-anchored placement as a recording session.
        var messageHasMic = _state.Surface.Kind == SurfaceKind.Message &&
            _state.Surface.Message is { } msg && (msg.Controls & MessageControls.Mic) != 0;
        if (!_state.IsSessionShown || (_state.Phase.Kind != PillState.Kind.Recording && !messageHasMic) ||
            _state.MicMenu is not { Count: > 0 } rows) return;
        var panel = new StackPanel { Spacing = 1 };
        foreach (var row in rows)
        {
            var selected = row.Id == _state.MicMenuSelected;
            var hovered = row.Id == _state.MicMenuHovered;
            var line = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            };
            line.Children.Add(new TextBlock
            {
                Text = "\uE73E",
                FontFamily = Icons.Font,
                FontSize = 9,
                Foreground = Palette.Ink,
                Width = 15,
                Opacity = selected ? 1 : 0,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var glyph = MicKindGlyphs.View(row.Kind, Palette.Secondary, 15, 15, glyphSize: 11);
            glyph.Margin = new Thickness(0, 0, 6, 0);
            glyph.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(glyph, 1);
            line.Children.Add(glyph);
            line.Children.Add(new TextBlock
            {
                Text = row.Name,
                FontSize = 12,
                Foreground = Palette.Ink,
                TextTrimming = TextTrimming.CharacterEllipsis,
                [Grid.ColumnProperty] = 2,
            });
            var entry = new Border
            {
                Padding = new Thickness(8, 5),
                CornerRadius = new CornerRadius(6),
                Background = hovered ? PillBrushes.HoverFill : Brushes.Transparent,
                Tag = row.Id,
                Child = line,
            };
            // Each row's Tag carries its id; hit testing reads it back from the row list.
            _micMenuRows.Add(entry);
            panel.Children.Add(entry);
            // The automatic choice is its own idea, set off by a hairline.
            if (row.Id.Length == 0 && rows.Count > 1)
                panel.Children.Add(new Border
                {
                    Height = 1, Background = Palette.Hairline, Margin = new Thickness(0, 2),
                });
        }
        _micMenu = new Border
        {
            Padding = new Thickness(6),
            MinWidth = 220,
            CornerRadius = new CornerRadius(20),
            Background = PillBrushes.CardGround,
            BoxShadow = PillMaterial.Card,
            Child = panel,
        };
        _floating.Children.Add(_micMenu);
        PlaceFloating();
    }

    // === The hand cursor ===

    static readonly Cursor HandCursor = new(StandardCursorType.Hand);

    /// <summary>
    /// The hand over a mic menu row, and over any part of the surface that answers
    /// a click — everything but empty space and the glass.
    /// </summary>
    void SyncCursor(PointerEventArgs e)
    {
        var onControl = _state.MicMenu is not null && HitMicMenuRow(e) is not null;
        if (!onControl && _state.IsSessionShown &&
            _surface.TranslatePoint(default, this) is { } origin)
            onControl = _surface.HitAt(e.GetPosition(this) - origin) is not
                (SurfaceHit.None or SurfaceHit.Glass);
        if (onControl) { if (Cursor != HandCursor) Cursor = HandCursor; }
        else if (Cursor is not null) ClearValue(CursorProperty);
    }

    // === Hits ===

    string HitMicMenuRow(PointerEventArgs e)
    {
        foreach (var row in _micMenuRows)
        {
            // Rows without a string Tag are skipped.
            if (row.Tag is not string id) continue;
            var p = e.GetPosition(row);
            // The edges count as inside, so a point on the border between two rows matches the
            // earlier row.
            if (p.X >= 0 && p.Y >= 0 && p.X <= row.Bounds.Width && p.Y <= row.Bounds.Height)
                return id;
        }
        return null;
    }

    void OnPressed(object sender, PointerPressedEventArgs e)
    {
        // Only the left button presses the pill's controls, as it does every other button.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // The mic menu takes presses first, ahead of the checks on interactivity and bar ownership
        // below.
        if (HitMicMenuRow(e) is { } row)
        {
            _state.OnChooseMicrophone?.Invoke(row);
            e.Handled = true;
            return;
        }
        // When the surface answers bar pointers itself, presses are left to it and aren't handled
        // here.
        if (!_state.IsSessionShown || !_state.IsInteractive || _state.Surface.AnswersBarPointer)
            return;
        var point = e.GetPosition(_surface);
        switch (_surface.HitAt(point))
        {
            case SurfaceHit.Mic:     _state.OnPickMicrophone?.Invoke(); break;
            // Translate only toggles during recording; at other times it falls to the default
            // branch and the press is left unhandled.
            case SurfaceHit.Translate when _state.Phase.Kind == PillState.Kind.Recording:
                _state.OnToggleTranslate?.Invoke(); break;
            case SurfaceHit.Cancel:  _state.OnCancel?.Invoke(); break;
            case SurfaceHit.Confirm: _state.OnConfirm?.Invoke(); break;
            case SurfaceHit.StatusClose: _state.CloseStatus(); break;
            case SurfaceHit.Celebration: _state.OnOpenCelebration?.Invoke(); break;
            default: return;
        }
        e.Handled = true;
    }

    public bool SessionOver(Point local, bool onBar)
    {
        // A press on the bar always belongs to the session.
        if (onBar) return true;       // always yours while the session runs
        if (!_state.Surface.AnswersBarPointer &&
            _surface.TranslatePoint(default, this) is { } o &&
            _surface.Spec.HitRects.Any(r => FloatBar.Contains(r.Translate(o), local)))
            return true;                          // the pill itself
        // any open card is part of the session too
        foreach (var host in _cards.Children)
            if (In(host, new Rect(host.Bounds.Size)) is { } r && r.Contains(local)) return true;
        if (DetailRect is { } d && d.Contains(local)) return true;           // ditto, the source-article detail card
        // The pro-tip bubble's body counts as well
        if (_state.Phase.Kind == PillState.Kind.ProTip && _bubble is { } b &&
            In(b, b.BodyRect) is { } bub && bub.Contains(local)) return true;
        return false;
    }

    public IEnumerable<(Rect, double, Thickness)> RegionShapes()
    {
        if (_surface.TranslatePoint(default, this) is { } so)
            foreach (var (r, radius, reach) in _surface.RegionShapes())
                yield return (r.Translate(so), radius, reach);
        if (_bar.IsVisible && _bar.TranslatePoint(default, this) is { } bo)
            foreach (var (r, radius, reach) in _bar.RegionShapes())
                yield return (r.Translate(bo), radius, reach);
        // Border cards give one rounded rect with their own shadow reach; a pro-tip capsule gives
        // each of its shapes with glass reach.
        foreach (var host in _cards.Children)
        {
            if (host is Border card)
            {
                if (In(card, new Rect(card.Bounds.Size)) is not { } r) continue;
                yield return (r, card.CornerRadius.TopLeft, PillMaterial.Reach(card.BoxShadow));
            }
            else if (host is ProTipCapsule capsule)
                foreach (var (r, radius) in capsule.Shapes())
                    if (In(capsule, r) is { } wide)
                        yield return (wide, radius, PillMaterial.GlassReach);
        }
        if (_micMenu is not null && In(_micMenu, new Rect(_micMenu.Bounds.Size)) is { } m)
            yield return (m, _micMenu.CornerRadius.TopLeft, PillMaterial.CardReach);
        if (_notice is not null && In(_notice, new Rect(_notice.Bounds.Size)) is { } n)
            yield return (n, TooltipCorner, PillMaterial.CardReach);
        if (DetailRect is { } d)
            yield return (d, RichDetailCard.Corner, PillMaterial.CardReach);
        if (TooltipRect is { } tt)
            yield return (tt, TooltipCorner, PillMaterial.CardReach);
        // Only the bubble's body is reported, so the space around it passes clicks through.
        if (_bubble is { IsVisible: true } && In(_bubble, _bubble.BodyRect) is { } b)
            yield return (b, ProTipBubble.Corner, PillMaterial.CardReach);
    }

    /// <summary>The card's rect in the overlay window's own coordinates — for the
    /// click-pierce cutout (the window isn't ours to clip, so the pierce path asks).</summary>
    public Rect? CardRect
    {
        get
        {
            if (!_state.CardOnScreen) return null;
            Rect? all = null;
            // Rects are unioned into one bounding rect. With no valid rect the result stays null.
            void Add(Rect? r) { if (r is { } b) all = all is { } a ? a.Union(b) : b; }
            foreach (var host in _cards.Children)
            {
                if (host is ProTipCapsule pill)
                    foreach (var (local, _) in pill.Shapes())
                        Add(In(pill, local));
                else
                    Add(In(host, new Rect(host.Bounds.Size)));
            }
            return all;
        }
    }

    Rect? In(Visual owner, Rect rect)
    {
        // A zero-sized rect, not yet laid out, or an owner that can't be mapped into this panel
        // gives null, and callers skip it.
        if (rect.Width <= 0 || rect.Height <= 0 || owner.TranslatePoint(rect.TopLeft, this) is not { } p)
            return null;
        return new Rect(p, rect.Size);
    }
}
