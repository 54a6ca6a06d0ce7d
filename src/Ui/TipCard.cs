/*
 * Renders a coaching tip either as a collapsed capsule or as an expanded card, and rebuilds its
 * whole child tree from the shared PillState whenever a layout-relevant property or the chat
 * collection changes. Build picks the shape. The expanded card shows a header, the findings stack
 * and hints, then either an entry field that opens chat or a two-column grid with the chat thread
 * and a live composer. Each rebuild replaces the composer TextBox, so the _refocusComposer flag
 * carries keyboard focus across rebuilds. It is set while the old box has focus and consumed when
 * the new box is created. User actions leave through PillState callbacks; the card itself writes
 * only IsExpanded, OpenedFinding, Draft, ComposerFocused and ComposerNotice.
 */
namespace NorneVik.Ui;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Layout;
using NorneVik.Core;

/// <summary>
/// The pill's card face — the coach's speech, given weight, structure, and the
/// chat door. A collapsed strip when nobody is looking; a full card when they are. In the
/// chat shape it grows one column to the right. Clicking extends; dismissal is explicit only.
/// </summary>
public sealed class TipCard : Border
{
    /// <summary>
    /// Shared view state, read on every Build and written back by the click, focus and text
    /// handlers.
    /// </summary>
    readonly PillState _state;
    /// <summary>
    /// Send button of the most recently built composer, replaced on each chat rebuild; it stays
    /// null until the first composer is built, and SyncSendButton does nothing while it is null.
    /// </summary>
    Button _sendButton;
    /// <summary>
    /// Request that the next composer TextBox take focus; Composer consumes it and Build clears it
    /// afterwards.
    /// </summary>
    bool _refocusComposer;

    public TipCard(PillState state)
    {
        _state = state;
        Background = PillBrushes.CardGround;
        BorderThickness = new Thickness(0);
        ClipToBounds = false;
        // Built once before subscribing so the card has content immediately.
        Build();
        _state.PropertyChanged += (_, e) =>
        {
            // The flag is set before Build runs below, so a phase change while the user is typing
            // moves focus to the rebuilt composer.
            if (e.PropertyName == nameof(PillState.Phase) && _state.ComposerFocused
                                                          && _state.Phase.Kind == PillState.Kind.Tip)
                _refocusComposer = true;

            // Draft is deliberately absent: it changes on every keystroke, and a rebuild then
            // would replace the TextBox being typed in.
            if (e.PropertyName is nameof(PillState.Phase) or nameof(PillState.IsExpanded)
                or nameof(PillState.IsChatting) or nameof(PillState.OpenedFinding)
                or nameof(PillState.FindingsPending) or nameof(PillState.ComposerNotice)
                or nameof(PillState.IsDictatingFollowUp) or nameof(PillState.IsTranscribingFollowUp))
                Build();
        };
        // Every added or changed chat turn rebuilds the thread, keeping focus in the composer if
        // it had it.
        _state.Chat.CollectionChanged += (_, _) =>
        {
            if (_state.ComposerFocused)
                _refocusComposer = true;
            Build();
        };
        // Only a collapsed tip expands on press; Handled stops the press from reaching parent
        // handlers.
        PointerPressed += (_, e) =>
        {
            if (_state.IsExpanded || _state.Phase.Kind != PillState.Kind.Tip)
                return;
            _state.OnTipEngaged?.Invoke();
            _state.IsExpanded = true;
            e.Handled = true;
        };
    }

    /// <summary>Theme change: the card's ground only — the shadow is theme-neutral.</summary>
    public void Restyle() => Background = PillBrushes.CardGround;

    void Build()
    {
        var phase = _state.Phase;
        // Phases other than a tip leave the current content in place.
        if (phase.Kind != PillState.Kind.Tip || phase.Tip is not { } tip)
            return;
        // The primary tip always comes first and a null Also adds nothing, so the list is never
        // empty; a tip with two asides gives three items, a count title and the browse hint.
        var all = new List<FindingsStack.Item> { FindingsStack.Item.From(tip) };
        all.AddRange((_state.Phase.Also ?? Array.Empty<CoachAside>()).Select(FindingsStack.Item.From));

        if (!_state.IsExpanded)
        {
            Collapsed(tip);
            return;
        }

        // The same Border switches between shapes, so every property Collapsed sets is reset here;
        // Height NaN returns height to automatic sizing.
        CornerRadius = new CornerRadius(PillMetrics.CardCorner);
        BoxShadow = PillMaterial.Card;
        BorderThickness = new Thickness(0);
        Cursor = Cursor.Default;
        MaxWidth = double.PositiveInfinity;
        Padding = new Thickness(PillMetrics.CardPadding, 16);
        Height = double.NaN;
        Width = _state.IsChatting ? PillMetrics.ChatCardWidth : PillMetrics.TipWidth;

        // Opening a finding writes OpenedFinding, which triggers another Build with that finding
        // open.
        var column = new FindingsStack(all, _state.OpenedFinding, true, _state.Utterance, null, _state.SaidInEnglish, _state.FindingsPending)
        {
            OnOpen = i => _state.OpenedFinding = i,
        };

        // The findings column keeps TipColumnWidth in both shapes, so it does not reflow when chat
        // opens.
        var content = new StackPanel { Spacing = 12, Width = PillMetrics.TipColumnWidth };
        content.Children.Add(column);
        content.Children.Add(BottomHints(all.Count));

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(Header(all));

        if (_state.IsChatting)
        {
            // Three columns: the tip column, a 15-wide gap holding a centred hairline, and a
            // 300-wide chat column; the 300-wide right-aligned composer below lines up with the
            // chat column.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions($"{PillMetrics.TipColumnWidth},{15d},{300d}") };
            content[Grid.ColumnProperty] = 0;
            grid.Children.Add(content);
            var divider = new Border { Width = 1, Background = Palette.Hairline, HorizontalAlignment = HorizontalAlignment.Center };
            divider[Grid.ColumnProperty] = 1;
            grid.Children.Add(divider);
            var chat = ChatColumn(tip);
            chat[Grid.ColumnProperty] = 2;
            grid.Children.Add(chat);
            body.Children.Add(grid);
            var composer = Composer(tip);
            composer.Width = 300;
            composer.HorizontalAlignment = HorizontalAlignment.Right;
            body.Children.Add(composer);
        }
        else
        {
            body.Children.Add(content);
            // Outside chat the field is only a look-alike that opens chat when pressed.
            var entry = EntryField();
            entry.Width = PillMetrics.TipColumnWidth;
            body.Children.Add(entry);
        }

        Child = body;
        // Clears a request no composer consumed, so it cannot refocus on a later, unrelated
        // rebuild.
        _refocusComposer = false;
    }

    void Collapsed(CoachTip tip)
    {
        // Radius 17 is half the height of 34, which makes the capsule ends fully round.
        CornerRadius = new CornerRadius(17);
        Padding = new Thickness(16, 0);
        Height = 34;
        Cursor = new Cursor(StandardCursorType.Hand);
        // Width follows the content, capped at 560.
        Width = double.NaN;
        MaxWidth = 560;
        HorizontalAlignment = HorizontalAlignment.Center;
        BoxShadow = PillMaterial.Glass;  // the collapsed capsule reads as glass; the expansion becomes a card
        BorderBrush = PillMaterial.HairlineBrush;
        BorderThickness = new Thickness(0.5);
        // Icon, brief text and ring occupy the Auto, star and Auto columns; the text takes the
        // remaining width.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        row.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(Icons.Glyph(CoachKindInfo.Glyph(tip.Kind), 12,
            CoachKindInfo.Tint(tip.Kind), box: 16));
        var strip = BriefText.ForTip(tip.Kind, tip.Before, tip.After, tip.Form, _state.Utterance,
            new BriefText.Look(12, CoachKindInfo.Tint(tip.Kind), Palette.Ink, Palette.Secondary,
                FontWeight.Regular, 9, 9, 160,
                CoachKindInfo.MarksBeforeAsWrong(tip.Kind), false));
        strip.Margin = new Thickness(9, 0, 0, 0);
        strip[Grid.ColumnProperty] = 1;
        row.Children.Add(strip);
        // The countdown stays visible in the collapsed capsule.
        row.Children.Add(new CountdownRing(_state, PillMetrics.TipRingSize)
        {
            Margin = new Thickness(9, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = 2,
        });
        Child = row;
    }

    Control Header(IReadOnlyList<FindingsStack.Item> items)
    {
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        // With more than one item the title is a count; with exactly one it is that item's
        // category chip. Items is never empty here.
        Control title = items.Count > 1
            ? new TextBlock
            {
                Text = L.T("pill.suggestions.count %lld", items.Count),
                FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = CardInk.Muted,
                VerticalAlignment = VerticalAlignment.Center,
            }
            : FindingsStack.CategoryChip(items[0].Kind, FindingsStack.Metrics.Pill);
        top.Children.Add(title);
        top.Children.Add(CardRing(_state));
        // The header's close action is the card's route to OnDismissTip.
        var close = Action(glyph: "\uE711", prominent: false, () => _state.OnDismissTip?.Invoke());
        close[Grid.ColumnProperty] = 2;
        top.Children.Add(close);
        return top;
    }

    /// <summary>The countdown owned by the expanded card.</summary>
    internal static Control CardRing(PillState state) => new CountdownRing(state, diameter: PillMetrics.CardRingSize)
    {
        Margin = new Thickness(0, 0, 8, 0),
        VerticalAlignment = VerticalAlignment.Center,
        [Grid.ColumnProperty] = 1,
    };

    Control BottomHints(int count)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 2, 0, 0),
        };
        // A positive More adds that number to the label; zero or less uses the plain label.
        var more = _state.Phase.More;
        var seeAll = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        seeAll.Children.Add(new TextBlock
        {
            Text = more > 0 ? L.T("pill.seeAll.more %lld", more) : L.T("pill.seeAll"),
            FontSize = 14, FontWeight = FontWeight.Medium, Foreground = CardInk.Muted,
        });
        var arrow = Icons.Glyph("\uF0AF", 11, CardInk.Muted, 13);
        // The shared arrow glyph is rotated by -45 degrees here and by -90 degrees in the send
        // button.
        arrow.RenderTransform = new RotateTransform(-45);
        arrow.VerticalAlignment = VerticalAlignment.Center;
        seeAll.Children.Add(arrow);
        seeAll.Cursor = new Cursor(StandardCursorType.Hand);
        // Handled keeps this press from bubbling to the card's own expand handler.
        seeAll.PointerPressed += (_, e) =>
        {
            _state.OnSeeMore?.Invoke();
            e.Handled = true;
        };
        row.Children.Add(seeAll);
        // The browse hint appears only when several items exist; it carries a tooltip and no press
        // handler.
        if (count > 1)
        {
            var browse = new TextBlock
            {
                Text = L.T("pill.browse"), FontSize = 13, FontWeight = FontWeight.Medium,
                Foreground = CardInk.Said, VerticalAlignment = VerticalAlignment.Center,
            };
            browse[Grid.ColumnProperty] = 2;
            ToolTip.SetTip(browse, L.T("pill.browse.help"));
            row.Children.Add(browse);
        }
        return row;
    }

    Border EntryField()
    {
        // Placeholder text in a TextBlock, not an editable box.
        var shell = ComposerShell();
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(new TextBlock
        {
            Text = L.T("pill.composer.placeholder"), FontSize = 14, Foreground = CardInk.Said,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var mic = MicButton();
        mic[Grid.ColumnProperty] = 1;
        row.Children.Add(mic);
        shell.Child = row;
        shell.Cursor = new Cursor(StandardCursorType.Ibeam);
        // The mic marks its own press as handled, so pressing it starts dictation without also
        // opening chat.
        shell.PointerPressed += (_, e) =>
        {
            _state.OnOpenChat?.Invoke();
            e.Handled = true;
        };
        return shell;
    }

    /// <summary>
    /// Three mutually exclusive states, in this order: dictating shows level bars and a stop
    /// action, transcribing shows a status line, otherwise an editable field.
    /// </summary>
    Border Composer(CoachTip tip)
    {
        var shell = ComposerShell();

        if (_state.IsDictatingFollowUp)
        {
            var dictation = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            dictation.Children.Add(new LevelBars(_state) { HorizontalAlignment = HorizontalAlignment.Left });
            // Stop calls the same callback the mic and the empty send button use.
            var stop = Action("\uE73E", prominent: true, () => _state.OnDictateFollowUp?.Invoke());
            stop[Grid.ColumnProperty] = 1;
            dictation.Children.Add(stop);
            shell.Child = dictation;
            return shell;
        }

        if (_state.IsTranscribingFollowUp)
        {
            shell.Child = new TextBlock
            {
                Text = L.T("pill.composer.transcribing"), FontSize = 12, Foreground = Palette.Secondary,
                VerticalAlignment = VerticalAlignment.Center,
            };
            return shell;
        }

        // Seeding from Draft keeps typed text across rebuilds; a pending notice replaces the
        // placeholder as the watermark.
        var field = new TextBox
        {
            Text = _state.Draft,
            Watermark = _state.ComposerNotice ?? L.T("pill.composer.placeholder"),
            FontSize = 14, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        var box = field;
        // The new box is not yet attached when created, so focus is posted to the UI thread and
        // runs after Build installs it; the caret moves to the end to continue typing.
        if (_refocusComposer)
        {
            _refocusComposer = false;
            Dispatcher.UIThread.Post(() =>
            {
                box.Focus();
                box.CaretIndex = box.Text?.Length ?? 0;
            });
        }
        // ComposerFocused feeds the refocus decisions in the constructor handlers.
        field.GotFocus += (_, _) => _state.ComposerFocused = true;
        field.LostFocus += (_, _) => _state.ComposerFocused = false;
        // Clearing a notice triggers a rebuild, so the refocus flag is set first; the replacement
        // box then regains focus with the caret after the typed text.
        field.TextChanged += (_, _) =>
        {
            _state.Draft = box.Text ?? "";
            if (_state.ComposerNotice != null)
            {
                _refocusComposer = true;
                _state.ComposerNotice = null;
            }
            SyncSendButton();
        };
        // Enter sends the draft; Escape asks to close chat.
        field.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Send();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                _state.OnCloseChat?.Invoke();
                e.Handled = true;
            }
        };
        _sendButton = new Button { Padding = new Thickness(0), Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand) };
        // A blank draft makes the button start dictation; otherwise it sends.
        _sendButton.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(_state.Draft))
                _state.OnDictateFollowUp?.Invoke();
            else
                Send();
        };
        SyncSendButton();

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(field);
        _sendButton[Grid.ColumnProperty] = 1;
        row.Children.Add(_sendButton);
        shell.Child = row;
        return shell;
    }

    void Send()
    {
        // Whitespace-only drafts are dropped; the draft is not cleared here.
        var text = _state.Draft.Trim();
        if (text.Length == 0)
            return;
        _state.OnAskFollowUp?.Invoke(text);
    }

    /// <summary>
    /// Replaces the button content on each call: a mic glyph while the draft is blank, otherwise an
    /// arrow in a 21-pixel primary circle.
    /// </summary>
    void SyncSendButton()
    {
        if (_sendButton == null)
            return;
        bool empty = string.IsNullOrWhiteSpace(_state.Draft);
        var arrow = Icons.Glyph("\uF0AF", 10, Brushes.White, 21);
        arrow.RenderTransform = new RotateTransform(-90);
        arrow.VerticalAlignment = VerticalAlignment.Center;
        _sendButton.Content = empty
            ? Icons.Glyph("\uE720", 14, CardInk.Muted, 21)  // mic = dictate
            : new Border
            {
                Width = 21, Height = 21, CornerRadius = new CornerRadius(10.5),
                Background = Palette.Primary,
                Child = arrow,
            };
    }

    /// <summary>The rounded field both composer shapes share.</summary>
    static Border ComposerShell() => new()
    {
        Height = 40,
        CornerRadius = new CornerRadius(20),
        Background = PillBrushes.FieldFill,
        Padding = new Thickness(12, 0, 6, 0),
    };

    Control ChatColumn(CoachTip tip)
    {
        var column = new StackPanel { Spacing = 10 };
        column.Children.Add(new TextBlock
        {
            Text = L.T("pill.chat.title").ToUpper(L.Culture), FontSize = ChatType.Title, FontWeight = FontWeight.SemiBold,
            Foreground = Palette.Tertiary,
        });
        // An empty thread shows a hint and no scroll viewer.
        if (_state.Chat.Count == 0)
        {
            column.Children.Add(new TextBlock
            {
                Text = L.T("pill.chat.empty"), FontSize = ChatType.Empty, Foreground = Palette.Secondary, TextWrapping = TextWrapping.Wrap,
            });
            return column;
        }

        var thread = new StackPanel { Spacing = 12 };
        foreach (var turn in _state.Chat)
        {
            if (turn is { Role: ChatRole.Assistant, Pending: true })
            {
                thread.Children.Add(TypingDots());  // the in-flight reply is this animation only
                continue;
            }
            // Questions are tinted by the tip's kind and set in medium weight; answers use regular
            // ink.
            bool user = turn.Role == ChatRole.User;
            thread.Children.Add(new TextBlock
            {
                Text = turn.Content, FontSize = user ? ChatType.Question : ChatType.Answer,
                FontWeight = user ? FontWeight.Medium : FontWeight.Regular,
                Foreground = user ? CoachKindInfo.Tint(tip.Kind) : Palette.Ink,
                TextWrapping = TextWrapping.Wrap,
            });
        }
        // The height is capped at 280 with a hidden vertical bar; each rebuild creates a new
        // viewer, so it scrolls to the end once attached to keep the newest turn in view.
        var scroll = new ScrollViewer
        {
            Content = thread, MaxHeight = 280,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
        };
        scroll.AttachedToVisualTree += (_, _) => scroll.ScrollToEnd();
        column.Children.Add(scroll);
        return column;
    }

    /// <summary>
    /// Three staggered dots — the pending reply told as a continuing performance
    /// rather than three frames of a spinner.
    /// </summary>
    static Control TypingDots()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Opacities of 1, 0.65 and 0.35 step down across the three dots.
        foreach (double phase in new[] { 1.0, 0.65, 0.35 })
        {
            row.Children.Add(new Border
            {
                Width = 5, Height = 5,
                CornerRadius = new CornerRadius(2.5),
                Background = Palette.Secondary,
                Opacity = phase,
            });
        }
        return row;
    }

    Control MicButton()
    {
        // Same 21-pixel box as the send button's glyph, so both composer shapes align.
        var mic = Icons.Glyph("\uE720", 14, CardInk.Muted, box: 21);
        mic.Cursor = new Cursor(StandardCursorType.Hand);
        mic.VerticalAlignment = VerticalAlignment.Center;
        mic.PointerPressed += (_, e) =>
        {
            _state.OnDictateFollowUp?.Invoke();
            e.Handled = true;
        };
        ToolTip.SetTip(mic, L.T("pill.composer.mic.help"));
        return mic;
    }

    /// <summary>
    /// Round 21-pixel action (radius 10.5); prominent actions use the primary fill with a white
    /// glyph, others the action fill and glyph brush.
    /// </summary>
    static Border Action(string glyph, bool prominent, Action onClick)
    {
        var circle = new Border
        {
            Width = 21, Height = 21,
            CornerRadius = new CornerRadius(10.5),
            Background = prominent ? Palette.Primary : PillBrushes.ActionFill,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
        };
        circle.Child = Icons.Glyph(glyph, 10,
            prominent ? (IBrush)Brushes.White : PillBrushes.ActionGlyph, 21);
        // The glyph is centred vertically only when Icons.Glyph returns a TextBlock.
        if (circle.Child is TextBlock glyphBlock)
            glyphBlock.VerticalAlignment = VerticalAlignment.Center;
        circle.PointerPressed += (_, e) =>
        {
            onClick();
            e.Handled = true;
        };
        return circle;
    }
}
