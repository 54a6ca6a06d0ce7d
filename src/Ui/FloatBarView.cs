/*
 * A Grid that stacks a label, a canvas of invisible press targets, a host for one sheet, and a
 * canvas of floating cards, and keeps them in step with a shared PillState. State property changes
 * and settings changes funnel into Sync, which shows or hides the view, lets the label follow the
 * bar snapshot, moves the press targets, swaps the sheet and rebuilds the translate card and tip.
 * Every position derives from the grip anchor, which depends on the last arranged size, so
 * ArrangeOverride repeats the placement once layout is known. Listeners read the drawn outline
 * through RegionShapes and are told to re-read it through ShapesChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorneVik.Core;
using Brushes = Avalonia.Media.Brushes;
using Size = Avalonia.Size;

namespace NorneVik.Ui
{
    /// <summary>
    /// The expanded bar under the pill: the label, a layer of press targets for the buttons and the
    /// status close control, the open sheet, and a floating layer for the translate card and tips.
    /// </summary>
    public sealed class FloatBarView : Grid
    {
        /// <summary>
        /// The shared model: the view reads the bar snapshot and flags from it, and writes the
        /// sheet and label frames back into its BarModel.
        /// </summary>
        private readonly PillState _state;
        private readonly BarLabel _label;
        private readonly Canvas _buttonLayer = new();
        /// <summary>
        /// One press target per id in FloatBar.AllButtons, created once in the constructor and only
        /// moved, shown or enabled afterwards by PlaceButtons.
        /// </summary>
        private readonly Dictionary<ButtonId, PressableBorder> _buttons = new();
        private readonly PressableBorder _statusClose;
        /// <summary>
        /// Holds at most one sheet border at a time.
        /// </summary>
        private readonly Panel _sheetHost = new();
        /// <summary>
        /// Holds the translate card and the tip bubble, positioned through Canvas.Left and
        /// Canvas.Top in PlaceFloating.
        /// </summary>
        private readonly Canvas _floating = new();

        /// <summary>
        /// The sheet currently mounted, or null for none; SyncSheet compares it with the snapshot's
        /// sheet so a rebuild only happens on a change.
        /// </summary>
        private BarSheet? _sheetKind;
        private Border? _sheet;
        private Border? _translateCard;
        /// <summary>
        /// The inputs the current translate card was built from; when any of the three differs from
        /// the current values, SyncFloating builds a new card.
        /// </summary>
        private (bool available, bool on, string source)? _translateCardFor;
        private ProTipBubble? _tipBubble;

        /// <summary>
        /// The size last passed to ArrangeOverride; until the first arrange it is null and Layout
        /// falls back to Bounds.Size.
        /// </summary>
        private Size? _arranged;

        public FloatBarView(PillState state)
        {
            _state = state;
            _label = new BarLabel(this, state);
            // Children are added in drawing order, so the floating layer draws above the sheet
            // host, which draws above the press targets and the label.
            Children.Add(_label);
            Children.Add(_buttonLayer);
            Children.Add(_sheetHost);
            Children.Add(_floating);

            foreach (ButtonId id in FloatBar.AllButtons)
            {
                // Mark is MarkWidth wide and every other target 30; all start transparent and
                // without hit testing, which PlaceButtons turns on only while the bar is open.
                var b = new PressableBorder
                {
                    Width = id == ButtonId.Mark ? FloatBar.MarkWidth : 30,
                    Height = FloatBar.ButtonHeight,
                    CornerRadius = new CornerRadius(14),
                    Background = Brushes.Transparent,
                    IsHitTestVisible = false
                };
                // Each press lambda closes over its own copy of the id.
                ButtonId captured = id;
                FrameKit.Pressable(b, () => Tap(captured), null, null, AccessibleName(id));
                // Targets are not keyboard focus stops; their automation names are set here and
                // refreshed in PlaceButtons.
                b.Focusable = false;
                _buttons[id] = b;
                _buttonLayer.Children.Add(b);
            }

            // The status's close control is its own press target on the button layer.
            _statusClose = new PressableBorder
            {
                Width = FloatBar.CloseSize,
                Height = FloatBar.CloseSize,
                CornerRadius = new CornerRadius(9),
                Background = Brushes.Transparent,
                IsHitTestVisible = false,
                IsVisible = false
            };
            // The close target's accessible name is taken from the phase at construction and
            // refreshed in PlaceButtons as the phase changes.
            FrameKit.Pressable(_statusClose, () => _state.CloseStatus(), null, null, PillStatus.CloseHelp(_state.Phase));
            _statusClose.Focusable = false;
            _buttonLayer.Children.Add(_statusClose);

            // Properties that move, show or hide anything trigger a full Sync; BarApp only feeds
            // wording, so it just redraws the label and rebuilds the settings sheet when that
            // sheet is open.
            _state.PropertyChanged += (_, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(PillState.Bar):
                    case nameof(PillState.IsSessionShown):
                    case nameof(PillState.Phase):
                    case nameof(PillState.BarResident):
                    case nameof(PillState.TranslateOn):
                    case nameof(PillState.BarAnchor):
                    case nameof(PillState.BarTip):
                    case nameof(PillState.TranslateAvailable):
                        Sync();
                        break;
                    case nameof(PillState.BarApp):
                        _label.InvalidateVisual();
                        if (_sheetKind == BarSheet.Settings) RebuildSheet();
                        break;
                }
            };
            // Post queues the refresh on the UI thread, so the handler may be raised from any
            // thread; settings feed the dictation key, style and formatting wording, the quick
            // settings sheet and the translate card.
            Settings.Shared.AnyChanged += () => Dispatcher.UIThread.Post(() =>
            {
                _label.InvalidateVisual();
                if (_sheetKind == BarSheet.Settings) RebuildSheet();
                SyncFloating();
            });
            // Brings the view in line with the state before any change event arrives.
            Sync();
        }

        /// <summary>The bar geometry for the arranged size.</summary>
        public BarLayout Layout => new(_state.BarAnchor, _arranged ?? Bounds.Size, PillMetrics.StageBottom);

        /// <summary>The grip centre in the host's coordinates.</summary>
        public Point Anchor => Layout.BarCenter(BarStage.Open, _state.Bar.Status);

        /// <summary>
        /// When the current surface does not answer bar pointers the whole view is hidden and no
        /// target takes presses.
        /// </summary>
        private bool OnSurface => _state.Surface.AnswersBarPointer;

        /// <summary>
        /// Records the size first so Layout and Anchor use it, places the sheet and floating
        /// controls, lets the Grid arrange, then places the buttons against the same anchor.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            _arranged = finalSize;
            // The sheet brackets the grip, so it is placed around the now-known grip position.
            if (_sheet is { } sh)
            {
                // Bottom margin is height minus the sheet's bottom line, floored at zero: with
                // height 300 and SheetBottom 220 the margin is 80, so the bottom-aligned sheet
                // ends at y 220.
                Point anchor = FloatBar.AnchorIn(finalSize, PillMetrics.StageBottom);
                Thickness m = new(Layout.StandingMinX(sh.Width), 0, 0,
                    Math.Max(0, finalSize.Height - FloatBar.SheetBottom(anchor)));
                // An unchanged margin is not reassigned, since setting Margin invalidates layout
                // and would request another pass.
                if (sh.Margin != m) sh.Margin = m;
            }
            _arranged = finalSize;
            // Floating controls get their Canvas positions before the base arrange, so the canvas
            // arranges them at current coordinates.
            PlaceFloating();
            Size s = base.ArrangeOverride(finalSize);
            PlaceButtons();
            return s;
        }

        public event Action? ShapesChanged;

        // ---- sync ------------------------------------------------------------------

        private void Sync()
        {
            // The snapshot is read once so the label, buttons and sheet all follow the same bar
            // state.
            BarSnapshot bar = _state.Bar;
            IsVisible = OnSurface;
            _label.Follow(bar);
            PlaceButtons();
            SyncSheet(bar.Sheet);
            SyncFloating();
            // Raised after every sync, whether or not any shape moved.
            ShapesChanged?.Invoke();
        }

        private void PlaceButtons()
        {
            // Targets stay visible on a closed bar or off the surface but take no presses there.
            bool open = _state.Bar.Stage.IsOpen && OnSurface;
            BarStatus? status = _state.Bar.Status;
            Point anchor = Anchor;
            foreach (var (id, border) in _buttons)
            {
                Rect r = FloatBar.ButtonRect(id, anchor, status);
                // A zero-width rect from ButtonRect means the button has no place for this status,
                // so its target is hidden.
                bool visible = r.Width > 0;
                Canvas.SetLeft(border, r.X);
                Canvas.SetTop(border, r.Y);
                border.IsVisible = visible;
                border.IsHitTestVisible = open && visible;
                // The name is refreshed on each pass because the wording depends on the phase, the
                // dictation key and settings.
                AutomationProperties.SetName(border, AccessibleName(id));
                if (id == ButtonId.Translate)
                {
                    // A live control while translation is possible, a labelled link while Settings lacks
                    // the languages it needs.
                    border.Role = _state.TranslateAvailable ? PressRole.Switch : PressRole.Link;
                    // IsChecked follows TranslateOn in both roles.
                    border.IsChecked = _state.TranslateOn;
                    // For translate the generic name is replaced by the tooltip wording for the
                    // current availability, state and source.
                    AutomationProperties.SetName(border,
                        TranslateWording.TooltipPlain(_state.TranslateAvailable, _state.TranslateOn, TranslateWording.Source));
                }
            }

            // The close target shows only when there is a status and StatusCloseRect gives it a
            // rect, and takes presses only while the bar is open.
            if (status is { } st && FloatBar.StatusCloseRect(st, anchor) is { } cr)
            {
                Canvas.SetLeft(_statusClose, cr.X);
                Canvas.SetTop(_statusClose, cr.Y);
                _statusClose.IsVisible = true;
                _statusClose.IsHitTestVisible = open;
                AutomationProperties.SetName(_statusClose, PillStatus.CloseHelp(_state.Phase));
            }
            else
            {
                _statusClose.IsVisible = false;
                _statusClose.IsHitTestVisible = false;
            }
        }

        // ---- label -----------------------------------------------------------------

        /// <summary>One label at a time: a flash, or else the transient hints.</summary>
        internal bool LabelAllowed(BarSnapshot bar) => bar.Flash is not null || (!_state.CardOnScreen && _state.BarTip is null);

        /// <summary>Whether the label presents as the translate CARD rather than a text label: no flash is
        /// in flight and the label is the translate target.</summary>
        internal static bool LabelIsCard(BarSnapshot bar) => bar.Label == ButtonId.Translate && bar.Flash is null;

        /// <summary>
        /// Mark and Dictate close any sheet before firing their callbacks; Transforms, Hide and
        /// Settings toggle their own sheet; ids with no case here, such as Status, do nothing.
        /// </summary>
        private void Tap(ButtonId id)
        {
            switch (id)
            {
                case ButtonId.Mark:
                    // Mark cancels the whole expanded surface: close any open sheet too.
                    _state.CloseBarSheet();
                    _state.OnBarMark?.Invoke();
                    break;
                case ButtonId.Dictate:
                    _state.CloseBarSheet();
                    _state.OnBarDictate?.Invoke();
                    break;
                case ButtonId.Translate:
                    if (!_state.TranslateAvailable)
                    {
                        // Nothing to translate into yet, so the same gesture opens Settings for the missing setup.
                        _state.CloseBarSheet();
                        // Opens Settings at the spoken languages, the setup translation is waiting
                        // on.
                        MainWindowModel.Shared.OpenSettings(SettingsSection.General, SettingsFocus.SpokenLanguages);
                    }
                    else
                    {
                        // The flag is flipped first, so the tip event reports the new value.
                        Settings.Shared.TranslateEnabled = !Settings.Shared.TranslateEnabled;
                        TipEvents.Emit(new TipEvent.TranslateSwitched(Settings.Shared.TranslateEnabled, true));
                    }
                    break;
                case ButtonId.Paste:
                    _state.PasteFromBar(1, 0);
                    break;
                case ButtonId.Transforms:
                    _state.ToggleBarSheet(BarSheet.Transforms);
                    break;
                case ButtonId.Hide:
                    _state.ToggleBarSheet(BarSheet.Hide);
                    break;
                case ButtonId.Settings:
                    _state.ToggleBarSheet(BarSheet.Settings);
                    break;
            }
        }

        /// <summary>
        /// Built with no flash, so the accessible name never reads as the pasted flash.
        /// </summary>
        internal string AccessibleName(ButtonId id) => LabelText(id, null);

        /// <summary>
        /// The first recorded dictation shortcut's display string, or the not-set wording when the
        /// list is empty.
        /// </summary>
        private static string DictationKey => Settings.Shared.Dictation.FirstOrDefault()?.DisplayString ?? L.T("shortcuts.recorder.notSet");

        /// <summary>
        /// A Pasted flash overrides every id; otherwise the wording follows the id, and the default
        /// branch serves Settings and any other unlisted id.
        /// </summary>
        internal string LabelText(ButtonId id, BarFlash? flash)
        {
            if (flash == BarFlash.Pasted) return L.T("floatbar.pasted");
            switch (id)
            {
                case ButtonId.Mark:
                    return Env.DisplayName;
                case ButtonId.Status:
                    // A phase without status words gives an empty label.
                    return PillState.StatusWords(_state.Phase) ?? "";
                case ButtonId.Dictate:
                    return L.T("floatbar.dictate.withKey %@", DictationKey);
                case ButtonId.Paste:
                    return L.T("floatbar.paste");
                case ButtonId.Translate:
                    // With translation available the chip state is shown; without it, the plain
                    // tooltip with translation off and no source.
                    return _state.TranslateAvailable
                        ? TranslateWording.ChipState(_state.TranslateOn)
                        : TranslateWording.TooltipPlain(false, false, null);
                case ButtonId.Transforms:
                    return L.T("window.tab.transforms");
                case ButtonId.Hide:
                    return L.T("floatbar.hide");
                default: // settings
                    // Combines the app name or a fallback, the style tag for the app's category
                    // (Other when there is no app) and the formatting title.
                    FloatBarApp? app = _state.BarApp;
                    StyleCategory category = app?.Category ?? StyleCategory.Other;
                    return L.T(
                        "floatbar.app.label %@ %@ %@",
                        app?.Name ?? L.T("floatbar.app.fallbackName"),
                        StyleInfo.TagTitle(Settings.Shared.Styles[category]),
                        FormattingLevelInfo.Title(Settings.Shared.Formatting));
            }
        }

        // ---- sheet -----------------------------------------------------------------

        private void SyncSheet(BarSheet? wanted)
        {
            // Same kind wanted means nothing to do here; rebuilds for the same kind come from
            // BarApp, settings changes, or the callback handed to the sheet contents.
            if (wanted == _sheetKind) return;
            _sheetKind = wanted;
            RebuildSheet();
        }

        private void RebuildSheet()
        {
            // With no sheet wanted, the mounted one is announced as closing, removed and
            // forgotten.
            if (_sheetKind is not { } kind)
            {
                if (_sheet is not null)
                {
                    FloatBarSheets.Closing(_sheet);
                    _sheetHost.Children.Remove(_sheet);
                    _sheet = null;
                }
                // The frame is cleared even when no sheet was mounted, so RegionShapes and hit
                // areas keep no stale rect.
                _state.BarModel.SheetFrame = default;
                return;
            }

            // Transforms and quick settings receive RebuildSheet so their own controls can ask for
            // fresh contents; every kind not listed falls to quick settings.
            Control contents = kind switch
            {
                BarSheet.Recent => FloatBarSheets.Recent(_state),
                BarSheet.Transforms => FloatBarSheets.Transforms(_state, RebuildSheet),
                BarSheet.Hide => FloatBarSheets.Hide(_state),
                _ => FloatBarSheets.QuickSettings(_state, RebuildSheet)
            };

            // Same sheet: swap the contents in place. A switch remounts and lets the sheet ease again,
            // because the new contents are new controls.
            if (_sheet is not null && _sheet.Tag is BarSheet open && open == kind) _sheet.Child = contents;
            else
            {
                if (_sheet is not null)
                {
                    FloatBarSheets.Closing(_sheet);
                    _sheetHost.Children.Remove(_sheet);
                }
                // Recent is 400 wide and every other sheet 372; the Tag records the kind so the
                // same-sheet check above can recognise it.
                _sheet = FloatBarSheets.Surface(contents, kind == BarSheet.Recent ? 400 : 372);
                _sheet.Tag = kind;
                _sheet.HorizontalAlignment = HorizontalAlignment.Left;
                _sheet.VerticalAlignment = VerticalAlignment.Bottom;
                // After each layout pass the sheet reports its frame, so the stored frame follows
                // its real position.
                _sheet.LayoutUpdated += (_, _) => ReportSheetFrame();
                _sheetHost.Children.Add(_sheet);
                // When preview animations are set to finish, the sheet appears at once at its
                // final look.
                if (!BottomSurfaceView.PreviewFinishAnimations)
                {
                    // A sheet is summoned: it eases in.
                    _sheet.Opacity = 0;
                    _sheet.RenderTransform = new TranslateTransform(0, 6);
                    Border appearing = _sheet;
                    // The end values are applied 16 ms later so the sheet is first shown at its
                    // start values; the captured local keeps the timer on this sheet even if
                    // _sheet is replaced before it fires.
                    DispatcherTimer.RunOnce(() =>
                    {
                        appearing.Opacity = 1;
                        appearing.RenderTransform = new TranslateTransform(0, 0);
                    }, TimeSpan.FromMilliseconds(16));
                }
            }

            // Same placement as in ArrangeOverride, but from the current Bounds and Anchor, since
            // a rebuild can come between arranges.
            _sheet.Margin = new Thickness(Layout.StandingMinX(_sheet.Width), 0, 0,
                Math.Max(0, Bounds.Height - FloatBar.SheetBottom(Anchor)));
        }

        /// <summary>
        /// Stores the sheet's top-left in this view's coordinates with its size; it returns early
        /// when TranslatePoint gives no point, and raises ShapesChanged only when the frame really
        /// changed.
        /// </summary>
        private void ReportSheetFrame()
        {
            if (_sheet is null) return;
            if (_sheet.TranslatePoint(default, this) is not { } p) return;
            Rect r = new(p, _sheet.Bounds.Size);
            if (r == _state.BarModel.SheetFrame) return;
            _state.BarModel.SheetFrame = r;
            ShapesChanged?.Invoke();
        }

        /// <summary>The label, the open sheet, and the transient surfaces, in host coordinates.</summary>
        public IEnumerable<(Rect rect, double radius, Thickness lens)> RegionShapes()
        {
            // A hidden view contributes no shapes.
            if (!IsVisible) yield break;
            foreach (var (rect, radius) in _label.DrawnShapes(Anchor))
                yield return (rect, radius, PillMaterial.GlassReach);
            if (_sheet is not null)
            {
                // The sheet uses the frame stored by ReportSheetFrame; a zero-size frame, as
                // before its first layout, is skipped.
                Rect r = _state.BarModel.SheetFrame;
                if (r.Width > 0 && r.Height > 0) yield return (r, FloatBarSheets.Corner, PillMaterial.CardReach);
            }
            if (_translateCard is not null && FloatingRect(_translateCard) is { } cr)
                yield return (cr, TranslateCardCorner, PillMaterial.CardReach);
            if (_tipBubble is not null && FloatingRect(_tipBubble) is { } tr)
                yield return (tr, ProTipBubble.Corner, PillMaterial.CardReach);
        }

        /// <summary>A floating control's laid-out rect, or none while it has not been measured yet.</summary>
        private static Rect? FloatingRect(Control c)
        {
            // A control still loading has no laid-out width yet; DesiredSize speaks for it until then.
            Size s = c.Bounds.Width > 0 ? c.Bounds.Size : c.DesiredSize;
            // Example: a card not yet laid out has Bounds width 0, so a DesiredSize of 240 by 60
            // gives a rect of that size at its Canvas position; a zero dimension gives none.
            return s.Width <= 0 || s.Height <= 0 ? (Rect?)null : new Rect(Canvas.GetLeft(c), Canvas.GetTop(c), s.Width, s.Height);
        }

        // ---- floating layer: translate card + pro tip ------------------------------

        private const double TranslateCardCorner = 12;

        /// <summary>
        /// The card is wanted only on the surface, on an open bar, while the label reads as the
        /// card and the label is allowed at all.
        /// </summary>
        private void SyncFloating()
        {
            BarSnapshot bar = _state.Bar;

            // The translate card IS the label when the label reads as the translate target.
            bool wanted = OnSurface && bar.Stage.IsOpen && LabelIsCard(bar) && LabelAllowed(bar);
            if (wanted)
            {
                var key = (_state.TranslateAvailable, _state.TranslateOn, TranslateWording.Source);
                // The card is rebuilt when any of availability, on state or source differs from
                // what it was built for; flipping TranslateOn, for instance, replaces it.
                if (_translateCard is null || _translateCardFor is not { } had
                    || had.available != key.Item1 || had.on != key.Item2 || had.source != key.Item3)
                {
                    if (_translateCard is not null) _floating.Children.Remove(_translateCard);
                    _translateCard = TranslateCard(key.Item1, key.Item2, key.Item3);
                    _translateCardFor = key;
                    _floating.Children.Add(_translateCard);
                }
            }
            else if (_translateCard is not null)
            {
                _floating.Children.Remove(_translateCard);
                _translateCard = null;
                _translateCardFor = null;
                // The card's frame goes when the card does, or a stale rect vetoes the label's
                // intercept-tap below the now-empty pill.
                _state.BarModel.LabelFrame = default;
            }

            // A tip shows only on the surface and while no card is on screen; a tip that is not
            // Equal to the shown one replaces the bubble.
            ProTip? tip = OnSurface && !_state.CardOnScreen ? _state.BarTip : null;
            if (tip is null)
            {
                if (_tipBubble is not null) _floating.Children.Remove(_tipBubble);
                _tipBubble = null;
            }
            else if (_tipBubble is null || !Equals(_tipBubble.Tip, tip))
            {
                if (_tipBubble is not null) _floating.Children.Remove(_tipBubble);
                // The bubble never takes presses, so it cannot block the bar beneath it.
                _tipBubble = new ProTipBubble(tip) { IsHitTestVisible = false };
                _floating.Children.Add(_tipBubble);
            }

            // New or kept floating controls get positions at once rather than waiting for the next
            // arrange.
            PlaceFloating();
        }

        private void PlaceFloating()
        {
            Point anchor = Anchor;
            if (_translateCard is { } card)
            {
                // Measuring against infinity yields the card's natural size, which the card's
                // MaxWidth of 280 caps.
                card.Measure(Size.Infinity);
                // The card is centred on the translate label's bottom point and ends there: with
                // centre x 200 and width 240 its left is 80 before ClampX keeps it within the bar.
                Point centre = FloatBar.LabelBottom(ButtonId.Translate, anchor, _state.Bar.Status);
                Size d = card.DesiredSize;
                Rect rect = new(
                    Math.Round(Layout.ClampX(centre.X - d.Width / 2, d.Width)),
                    Math.Round(centre.Y - d.Height),
                    d.Width, d.Height);
                Canvas.SetLeft(card, rect.X);
                Canvas.SetTop(card, rect.Y);
                // The card intercepts taps only while translation is unavailable, when it carries the
                // setup link, and then only over the card itself. Otherwise: zero frame.
                Rect cardFrame = !_state.TranslateAvailable ? rect : default;
                // ShapesChanged is raised only when the label frame actually changes.
                if (_state.BarModel.LabelFrame != cardFrame)
                {
                    _state.BarModel.LabelFrame = cardFrame;
                    ShapesChanged?.Invoke();
                }
            }
            if (_tipBubble is { } bubble)
            {
                // The bubble sits ArrowGap above the arrow point and is shifted left by the tip's
                // arrow inset, then clamped.
                bubble.Measure(Size.Infinity);
                Point arrow = ArrowPoint(bubble.Tip.Anchor, _state.Bar, _state.Surface, anchor);
                BarLayout layout = Layout;
                double x = layout.ClampX(arrow.X - ProTipBubble.ArrowInset(bubble.Tip),
                    bubble.DesiredSize.Width);
                // After clamping, the arrow offset is recomputed so the arrow still points at its
                // target: arrow x 30 and inset 24 give x 6; if ClampX lifts x to 12, the offset
                // becomes 18.
                bubble.ArrowOffset = arrow.X - x;
                Canvas.SetLeft(bubble, Math.Round(x));
                Canvas.SetTop(bubble, Math.Round(arrow.Y - ProTipBubble.ArrowGap - bubble.DesiredSize.Height));
            }
        }

        /// <summary>Where the tip's arrow points: beside the labelled control on the open bar, and at
        /// the resting surface otherwise.</summary>
        internal static Point ArrowPoint(ProTipAnchor tipAnchor, BarSnapshot bar, SurfaceState surface, Point anchor)
        {
            // Only the translate, transforms and paste anchors name a bar control; any other
            // anchor points at the resting surface.
            ButtonId? control = tipAnchor switch
            {
                ProTipAnchor.BarTranslate => ButtonId.Translate,
                ProTipAnchor.BarTransforms => ButtonId.Transforms,
                ProTipAnchor.BarPaste => ButtonId.Paste,
                _ => null
            };
            // On an open bar the arrow points at the control's centre x on the open bar's top
            // edge.
            if (bar.Stage.IsOpen && control is { } shown)
                return new Point(FloatBar.ButtonCenter(shown, anchor, bar.Status).X, FloatBar.OpenRect(anchor, bar.Status).Y);
            // Otherwise it points at the anchor's x on the top edge of the surface frame.
            return new Point(anchor.X, SurfaceLayout.Spec(surface, anchor).Frame.Y);
        }

        /// <summary>
        /// Builds a static card from the three inputs; SyncFloating replaces it rather than
        /// updating it when they change.
        /// </summary>
        internal static Border TranslateCard(bool available, bool on, string source)
        {
            var text = new StackPanel { Spacing = 3 };
            // One string, the tooltip's: the chip is how the user sees that translation is on.
            text.Children.Add(new TextBlock
            {
                Text = TranslateWording.TooltipTitle(available, source),
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                Foreground = Palette.Ink,
                TextWrapping = TextWrapping.Wrap
            });
            text.Children.Add(new TextBlock
            {
                Text = TranslateWording.TooltipDetail(available, on),
                FontSize = 12,
                Foreground = Palette.Secondary,
                TextWrapping = TextWrapping.Wrap
            });

            // The settings link is added only while translation is unavailable.
            if (!available)
            {
                Border link = FrameKit.LinkButton(TranslateWording.TooltipLink,
                    () => MainWindowModel.Shared.OpenSettings(SettingsSection.General, SettingsFocus.SpokenLanguages),
                    12, Palette.InEnglish);
                link.Focusable = false;
                link.HorizontalAlignment = HorizontalAlignment.Left;
                link.Margin = new Thickness(0, 5, 0, 0);
                text.Children.Add(link);
            }

            // The icon takes the InEnglish colour while translation is available and Ink
            // otherwise.
            TextBlock glyph = Icons.Glyph("\uE8C1", 14,
                available ? Palette.InEnglish : Palette.Ink, 18);
            glyph.VerticalAlignment = VerticalAlignment.Top;
            // Icon in an auto-width column and the text filling the rest, 9 units to its right.
            Grid row = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            row.Children.Add(glyph);
            Grid.SetColumn(text, 1);
            text.Margin = new Thickness(9, 0, 0, 0);
            row.Children.Add(text);

            Border card = new()
            {
                MaxWidth = 280,
                Padding = new Thickness(12, 10, 14, 11),
                CornerRadius = new CornerRadius(TranslateCardCorner),
                Background = PillMaterial.CardFill,
                BoxShadow = PillMaterial.Card,
                Child = row
            };
            // Ready: the card is only a title and lets taps through. Off: the card also carries the
            // setup link, so its own controls take taps.
            card.IsHitTestVisible = !available;
            return card;
        }

        /// <summary>Called when a text frame moved, so the drawn shapes are reported again.</summary>
        internal void NoteShapesMoved() => ShapesChanged?.Invoke();
    }
}
