/*
 * A history list control that rebuilds its whole visual tree from HistoryStore.Shared each time
 * Fill runs. Every toggle (search, clear confirmation, fold, as-spoken, copy, retry) changes a
 * field or a set and then calls Fill. Per-row state is kept in sets keyed by entry Id, so it
 * survives those rebuilds, which recreate every row. The constructor hands Fill to
 * FrameKit.RebuildOn together with the shared history store, audio preview and settings. Edits in
 * the search field update the query at once and post Fill to the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorneVik.Core;
using NorneVik.Platform;

namespace NorneVik.Ui
{
    public sealed class HistoryList : UserControl
    {
        /// <summary>
        /// Transcripts longer than this many characters make a row foldable. The as-spoken text
        /// uses its own limit of 190 in Row. For example, a 300-character transcript starts
        /// collapsed unless its Id is in _expanded.
        /// </summary>
        private const int FoldAbove = 260;
        private readonly TextBox _search;
        /// <summary>
        /// Shows the search field and turns the filter on. _query is kept while this is false, but
        /// Filtered ignores it.
        /// </summary>
        private bool _searching;
        /// <summary>
        /// While set, the caption tools show a confirm prompt with Cancel and Delete links. Either
        /// link clears the flag.
        /// </summary>
        private bool _confirmingClear;
        /// <summary>
        /// Id of the one entry whose copy icon shows the done glyph. Only one entry can hold it at
        /// a time.
        /// </summary>
        private Guid? _copied;
        private readonly StackPanel _root = new StackPanel();
        private readonly StackPanel _days = new StackPanel { Spacing = 18 };
        private readonly ContentControl _caption = new ContentControl();
        private string _query = "";
        /// <summary>
        /// Rows the user unfolded. They are toggled by the show more/less link.
        /// </summary>
        private readonly HashSet<Guid> _expanded = new HashSet<Guid>();
        /// <summary>
        /// Rows where the as-spoken toggle is on. This also keeps that row's actions visible.
        /// </summary>
        private readonly HashSet<Guid> _spoken = new HashSet<Guid>();
        /// <summary>
        /// Retries currently in flight. Retry uses this set to refuse a second start for the same
        /// entry.
        /// </summary>
        private readonly HashSet<Guid> _retrying = new HashSet<Guid>();
        /// <summary>
        /// Entries whose last retry returned Failed. It is cleared when a new retry starts.
        /// </summary>
        private readonly HashSet<Guid> _retryFailed = new HashSet<Guid>();

        public HistoryList()
        {
            _search = FrameKit.TextField(L.T("home.search.placeholder"), "", false);
            _search.Margin = new Thickness(0, 0, 0, 12);
            _search.IsVisible = false;
            // The query changes at once, but Fill is posted. This lets the rebuild, which removes
            // and re-adds _search itself, run after this handler returns.
            _search.TextChanged += delegate { _query = _search.Text ?? ""; Dispatcher.UIThread.Post(new Action(Fill)); };
            Content = _root;
            Fill();
            FrameKit.RebuildOn(this, new Action(Fill), HistoryStore.Shared, AudioPreview.Shared, Settings.Shared);
        }

        // ── list ──
        public void AdoptSearch(string query)
        {
            // Turns search on with the given query. _query is set directly so the Fill below
            // filters by it without waiting on TextChanged.
            _searching = true;
            _search.IsVisible = true;
            _search.Text = query;
            _query = query;
            Fill();
        }

        private IReadOnlyList<HistoryStore.Entry> Filtered()
        {
            // With search off or a blank query, every entry is returned. Otherwise the trimmed
            // query is matched case-insensitively in the current culture against Text or RawText.
            // For example, "  tea " matches "Green Tea".
            string needle = _query.Trim();
            List<HistoryStore.Entry> all = HistoryStore.Shared.Entries.ToList();
            if (!_searching || needle.Length == 0) return all;
            return all.Where(e => e.Text.Contains(needle, StringComparison.CurrentCultureIgnoreCase)
                                  || (e.RawText != null && e.RawText.Contains(needle, StringComparison.CurrentCultureIgnoreCase))).ToList();
        }

        /// <summary>
        /// Rebuilds everything from scratch. A store that is not loaded shows the signed-out
        /// placeholder. A store with no entries at all shows the empty state. Otherwise the
        /// filtered entries are grouped by day. A search that matches nothing still passes the
        /// count check, because that check uses the unfiltered entries, so it shows the "none" line
        /// instead.
        /// </summary>
        private void Fill()
        {
            // Taking _search out of the tree drops its focus, so a field being typed in gets it back.
            bool typing = _search.IsFocused;
            _root.Children.Clear();
            _days.Children.Clear();
            HistoryStore store = HistoryStore.Shared;
            if (!store.IsLoaded) { _root.Children.Add(SignedOutState()); return; }
            if (store.Entries.Count == 0) { _root.Children.Add(EmptyState()); return; }
            var groups = DayGroup.Group(Filtered(), e => e.CreatedAt);
            // The first group's label becomes the caption that carries the tools, which is why the
            // loop below skips a caption for index 0. With no groups, the generic history title is
            // used instead.
            _caption.Content = ListCaptionWithTools(groups.Count > 0 ? groups[0].Label       // today's group carries the whole list tools
                                                    : L.T("home.history.title"));
            _root.Children.Add(_caption);
            _root.Children.Add(_search);
            // Re-adding _search to the tree loses focus, so the field is refocused here when it
            // was being typed in.
            if (typing) _search.Focus();
            _root.Children.Add(_days);
            if (groups.Count == 0)
            {
                _days.Children.Add(PageKit.Text(L.T("home.search.none %@", _query.Trim()), 13, Frame.Muted, italic: true));
                return;
            }
            for (int i = 0; i < groups.Count; i++)
            {
                DayGroup<HistoryStore.Entry> g = groups[i];
                var block = new StackPanel();
                // Only later day groups get their own caption line.
                if (i > 0) block.Children.Add(PageKit.ListCaption(g.Label, null, 4));
                block.Children.Add(PageKit.List(g.Items.Select(Row)));
                _days.Children.Add(block);
            }
        }

        // the list tools on the caption line: Search, then ··· (keep audio, clear)
        private Control ListCaptionWithTools(string label)
        {
            var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            // In confirm mode, the prompt and its two links come before the Search and menu
            // buttons.
            if (_confirmingClear)
            {
                tools.Children.Add(PageKit.Text(L.T("history.clear.confirm"), 12, Frame.Muted));
                tools.Children.Add(PageKit.Spaced(FrameKit.LinkButton(L.T("common.cancel"), delegate
                {
                    _confirmingClear = false;
                    Fill();
                }, 12, Frame.Text3), 6, 0, 0, 0));
                tools.Children.Add(PageKit.Spaced(FrameKit.LinkButton(L.T("common.delete"), delegate
                {
                    // The store is cleared before the flag resets, so the rebuild shows the
                    // store's new state.
                    HistoryStore.Shared.Clear();
                    _confirmingClear = false;
                    Fill();
                }, 12, Frame.Danger), 8, 0, 6, 0));
            }
            // Toggles search and shows the field's visibility as the button's active state.
            // Turning it on focuses the field. Turning it off empties the text, which resets
            // _query through TextChanged.
            tools.Children.Add(PageKit.ToolButton("\uE721", L.T("home.search.help"), _searching, delegate
            {
                _searching = !_searching;
                _search.IsVisible = _searching;
                if (_searching) _search.Focus();
                else _search.Text = "";
                Fill();
            }));
            tools.Children.Add(MoreMenu());
            return PageKit.ListCaption(label, tools, 4);
        }

        private Control MoreMenu()
        {
            // The checkbox starts from Settings.Shared.KeepAudio. The click flips the setting
            // itself rather than reading the item's IsChecked.
            var keep = new MenuItem { Header = L.T("history.keepAudio %lld", HistoryStore.AudioLimit), ToggleType = MenuItemToggleType.CheckBox, IsChecked = Settings.Shared.KeepAudio };
            ToolTip.SetTip(keep, L.T("history.keepAudio.help"));
            keep.Click += delegate { Settings.Shared.KeepAudio = !Settings.Shared.KeepAudio; };
            var clear = new MenuItem { Header = L.T("history.clear") };
            clear.Click += delegate
            {
                _confirmingClear = true;
                Fill();
            };
            var flyout = new MenuFlyout { Items = { keep, new Separator(), clear } };
            // button is declared first so the click delegate can capture it and anchor the flyout
            // at the button once it is assigned.
            Border? button = null;
            button = PageKit.ToolButton("\uE712", L.T("home.history.menu.help"), false, delegate { flyout.ShowAt(button); });
            return button;
        }

        /// <summary>
        /// Each row is a three-column grid: time (76), body, and actions (112). The actions column
        /// is hidden until hover unless pinned.
        /// </summary>
        private Control Row(HistoryStore.Entry entry)
        {
            bool open = _spoken.Contains(entry.Id);
            // Raw text is shown under the transcript when the user opened as-spoken or the entry
            // is translated. It appears only when it differs from Text.
            string? raw = (open || entry.IsTranslated) && entry.RawText != entry.Text ? entry.RawText : null;
            bool foldable = entry.Text.Length > FoldAbove || (raw?.Length ?? 0) > 190;
            // A row that cannot fold is always treated as expanded, so it gets the full selectable
            // text.
            bool expanded = _expanded.Contains(entry.Id) || !foldable;
            var body = new StackPanel { Spacing = 6 };
            body.VerticalAlignment = VerticalAlignment.Center;
            // Failed entries take precedence over no-speech entries. Only entries that are neither
            // show a transcript, tips and the fold link.
            if (entry.Failed) body.Children.Add(Untranscribed(entry));
            else if (entry.IsNoSpeech) body.Children.Add(PageKit.Text(L.T("history.row.noSpeech"), 14, Frame.Muted, italic: true));
            else
            {
                // translated rows carry the badge on the same line as the transcript
                if (entry.IsTranslated)
                {
                    var fact = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
                    Border badge = TranslateViews.Badge(11.5);
                    badge.VerticalAlignment = VerticalAlignment.Top;
                    badge.Margin = new Thickness(0, 1, 8, 0);
                    fact.Children.Add(badge);
                    fact.Children.Add(PageKit.Column(Transcript(entry, expanded), 1));
                    body.Children.Add(fact);
                }
                else body.Children.Add(Transcript(entry, expanded));
                if (raw != null && raw.Length > 0) body.Children.Add(AsSpoken(raw, expanded));
                if (foldable) body.Children.Add(PageKit.Spaced(FrameKit.LinkButton(expanded ? L.T("history.row.showLess") : L.T("history.row.showMore"), delegate
                {
                    // HashSet.Add returns false when the Id is already present, so this pair of
                    // calls toggles membership.
                    if (!_expanded.Add(entry.Id)) _expanded.Remove(entry.Id);
                    Fill();
                }, 12, Frame.Muted, FontWeight.Normal), 0, 0, 0, 0));
                // A coach tip wins over a try-next suggestion. Try-next is shown only for
                // translated rows.
                CoachTip? tip = entry.Tip;
                if (tip != null) body.Children.Add(TipLine(entry, tip));
                // a translated row without a tip shows its saved try-next suggestion
                else if (entry.IsTranslated && entry.TryNext is TryNext next) body.Children.Add(TryNextLine(entry, next));
            }
            Control actions = Actions(entry, showSpoken: open);
            // Actions stay visible while this entry's audio plays or its as-spoken view is open.
            // Otherwise they show only on hover.
            bool pinned = AudioPreview.Shared.Playing == entry.Id || open;
            actions.Opacity = pinned ? 1 : 0;
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("76,*,112") };
            line.Margin = new Thickness(16, 14);
            var time = new TextBlock { Text = PageKit.Time(entry.CreatedAt), FontSize = 12, Foreground = Frame.Muted };
            time.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(time);
            line.Children.Add(PageKit.Spaced(PageKit.Column(body, 1), 14, 0, 14, 0));
            line.Children.Add(PageKit.Column(actions, 2));
            return PageKit.HoverRow(line, null, on => actions.Opacity = (on || pinned) ? 1 : 0, null, 4);
        }

        /// <summary>
        /// Open rows get selectable, fully wrapped text. Closed rows are capped at three lines with
        /// a character ellipsis.
        /// </summary>
        private static Control Transcript(HistoryStore.Entry entry, bool open) =>
            open
                ? (Control)new SelectableTextBlock { Text = entry.Text, FontSize = 14, LineHeight = 21, Foreground = Frame.Ink, TextWrapping = TextWrapping.Wrap }
                : new TextBlock
                {
                    Text = entry.Text, FontSize = 14, LineHeight = 21, Foreground = Frame.Ink,
                    TextWrapping = TextWrapping.Wrap, MaxLines = 3, TextTrimming = TextTrimming.CharacterEllipsis,
                };

        /// <summary>
        /// The header is uppercased with L.Culture rather than the thread culture. The collapsed
        /// raw text is capped at two lines.
        /// </summary>
        private static Control AsSpoken(string raw, bool open)
        {
            var stack = new StackPanel { Spacing = 2 };
            stack.Children.Add(new TextBlock { Text = L.T("history.row.asSpoken").ToUpper(L.Culture), FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Frame.Faint });
            stack.Children.Add(open
                ? new SelectableTextBlock { Text = raw, FontSize = 12.5, Foreground = Frame.Muted, TextWrapping = TextWrapping.Wrap }
                : new TextBlock
                {
                    Text = raw, FontSize = 12.5, Foreground = Frame.Muted, TextWrapping = TextWrapping.Wrap,
                    MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis,
                });
            return stack;
        }

        /// <summary>
        /// The chip gets the raw text when there is one, otherwise the transcript. A "+N" label
        /// counts the extra suggestions in Also. The accessible label counts them all, so with two
        /// in Also it reads 3. Pressing opens the suggestions card for this entry.
        /// </summary>
        private static Control TipLine(HistoryStore.Entry entry, CoachTip tip)
        {
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto") };
            Border chip = PageKit.TipChip(tip.Kind, tip.Before, tip.After, tip.Form, false, true, entry.RawText ?? entry.Text);
            line.Children.Add(chip);
            if (entry.Also.Count > 0)
                line.Children.Add(PageKit.Column(new TextBlock
                {
                    Text = "+" + entry.Also.Count, FontSize = 11.5, FontWeight = FontWeight.SemiBold, Foreground = Frame.Bark, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0),
                }, 1));
            var holder = new PressableBorder { Child = line, HorizontalAlignment = HorizontalAlignment.Left };
            ToolTip.SetTip(holder, L.T("history.row.suggestions.help"));
            return FrameKit.Pressable(holder, () => MainWindowModel.Shared.ShowSuggestionsCard(entry.Id), null, null,
                L.T("history.row.suggestions %lld", 1 + entry.Also.Count));
        }

        /// <summary>
        /// A try-next suggestion is drawn as a Gap chip from its Said and English parts. It opens
        /// the same suggestions card as a tip.
        /// </summary>
        private static Control TryNextLine(HistoryStore.Entry entry, TryNext next)
        {
            Border chip = PageKit.TipChip(CoachKind.Gap, next.Said, next.English, null, true, true, null);
            var holder = new PressableBorder { Child = chip, HorizontalAlignment = HorizontalAlignment.Left };
            ToolTip.SetTip(holder, L.T("history.row.suggestions.help"));
            return FrameKit.Pressable(holder, () => MainWindowModel.Shared.ShowSuggestionsCard(entry.Id), null, null, L.T("translate.card.tryNext"));
        }

        /// <summary>
        /// Play/stop appears only when the store gives an audio path that exists on disk. The
        /// as-spoken toggle is offered only for untranslated entries whose raw text differs, since
        /// translated rows always show it. Copy is left out for failed and no-speech rows. Delete
        /// is always present.
        /// </summary>
        private StackPanel Actions(HistoryStore.Entry entry, bool showSpoken)
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            string? path = HistoryStore.Shared.AudioPath(entry);
            if (path != null && File.Exists(path))
            {
                bool playing = AudioPreview.Shared.Playing == entry.Id;
                stack.Children.Add(Icon(playing ? "\uE71A" : "\uE768", playing ? L.T("history.row.stop") : L.T("history.row.play"),
                    delegate { AudioPreview.Shared.Toggle(entry.Id, path); }));
            }
            string? raw = entry.RawText;
            if (raw != null && raw.Length > 0 && raw != entry.Text && !entry.IsTranslated)
                stack.Children.Add(Icon("\uE90A", L.T("history.row.asSpoken"), delegate
                {
                    if (!_spoken.Add(entry.Id)) _spoken.Remove(entry.Id);
                    Fill();
                }, showSpoken));
            if (!entry.Failed && !entry.IsNoSpeech)
                stack.Children.Add(Icon(_copied == entry.Id ? "\uE73E" : "\uE8C8", L.T("history.row.copy"), delegate { Copy(entry); }));
            stack.Children.Add(Icon("\uE74D", L.T("common.delete"), delegate { HistoryStore.Shared.Delete(entry); }));
            return stack;
        }

        /// <summary>
        /// The on flag draws the glyph in ink instead of the dimmer text colour, marking an active
        /// toggle.
        /// </summary>
        private static Control Icon(string glyph, string help, Action action, bool on = false)
        {
            var box = new PressableBorder { Width = 24, Height = 22, CornerRadius = new CornerRadius(5) };
            box.Child = Icons.Glyph(glyph, 11.5, on ? Frame.Ink : Frame.Text3, 24);
            ToolTip.SetTip(box, help);
            return FrameKit.Pressable(box, action, Brushes.Transparent, Frame.HoverFill, help);
        }

        /// <summary>
        /// The message is chosen in order: an active daily limit (plus its detail after " · " when
        /// there is one), then a failed retry, then an entry that can no longer retry, else the
        /// server-down text. The try-again link appears only when CanRetry is true, and it is
        /// disabled while a retry runs.
        /// </summary>
        private Control Untranscribed(HistoryStore.Entry entry)
        {
            string message;
            DailyLimit? limit = DailyLimit.Active;
            if (limit != null)
            {
                string? detail = limit.Detail(DateTimeOffset.UtcNow);
                message = PillMessages.Text(limit.Message) + (detail != null ? " · " + detail : "");
            }
            else message = _retryFailed.Contains(entry.Id)
                ? L.T("history.retry.stillDown")
                : !entry.CanRetry
                    ? L.T("history.retry.cleared")
                    : L.T("history.retry.serverDown");
            var label = PageKit.Text(message, 14, Frame.Muted, italic: true);
            if (!entry.CanRetry) return label;
            bool busy = _retrying.Contains(entry.Id);
            var action = new PressableBorder
            {
                Role = PressRole.Link,
                Child = new TextBlock { Text = busy ? L.T("history.retry.inFlight") : L.T("common.tryAgain"), FontSize = 14, Foreground = Frame.Ink, TextDecorations = TextDecorations.Underline },
                IsEnabled = !busy,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(6, 0, 0, 0),
            };
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), HorizontalAlignment = HorizontalAlignment.Left };
            label.TextWrapping = TextWrapping.Wrap;
            line.Children.Add(label);
            line.Children.Add(PageKit.Column(FrameKit.Pressable(action, () => Retry(entry), null, null, L.T("common.tryAgain")), 1));
            return line;
        }

        /// <summary>
        /// Runs on the UI thread so the sets and Fill are touched there only. A second request for
        /// an entry already retrying returns at once. The finally block clears the busy state and
        /// rebuilds even if RetryAsync throws.
        /// </summary>
        private void Retry(HistoryStore.Entry entry)
        {
            Dispatcher.UIThread.Post(async delegate
            {
                if (!_retrying.Add(entry.Id)) return;
                _retryFailed.Remove(entry.Id);
                Fill();
                try
                {
                    if (await HistoryRetry.RetryAsync(entry) == HistoryRetry.Outcome.Failed) _retryFailed.Add(entry.Id);
                }
                finally
                {
                    _retrying.Remove(entry.Id);
                    Fill();
                }
            });
        }

        /// <summary>
        /// After 1.2 seconds the done glyph reverts, but only if no other entry was copied since.
        /// For example, copy A at 0 s and B at 0.5 s: A's timer at 1.2 s sees B and returns, and
        /// B's timer clears it at 1.7 s.
        /// </summary>
        private void Copy(HistoryStore.Entry entry)
        {
            Clipboard.SetText(entry.Text);
            _copied = entry.Id;
            Fill();
            DispatcherTimer.RunOnce(delegate
            {
                if (_copied != entry.Id) return;
                _copied = null;
                Fill();
            }, TimeSpan.FromSeconds(1.2));
        }

        // ── empty states ──
        // ⚠️ signed-out reads as an offer, not as a broken log
        private static Control SignedOutState() =>
            Placeholder("\uE72E", L.T("history.signedOut.title"), null,
                FrameKit.Button(L.T("history.signedOut.signIn"), MainWindowModel.Shared.ShowEntitlement, FrameKit.ButtonKind.Dark, false, true));

        /// <summary>
        /// The detail line embeds the display string of Settings.Shared.Dictation.
        /// </summary>
        private static Control EmptyState() =>
            Placeholder("\uE90A", L.T("history.empty.title"), L.T("history.empty.detail %@", Settings.Shared.Dictation.DisplayString()), null);

        /// <summary>
        /// A centred icon and title, with an optional wrapped detail capped at 340 wide and an
        /// optional action. Null detail or action simply leaves that part out.
        /// </summary>
        private static Control Placeholder(string glyph, string title, string? detail, Control? action)
        {
            var stack = new StackPanel { Spacing = 8 };
            stack.Margin = new Thickness(0, 56);
            stack.HorizontalAlignment = HorizontalAlignment.Center;
            TextBlock icon = Icons.Glyph(glyph, 28, Frame.Faint, 40);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(icon);
            stack.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Frame.Ink, HorizontalAlignment = HorizontalAlignment.Center });
            if (detail != null)
            {
                var line = new TextBlock { Text = detail, FontSize = 12.5, Foreground = Frame.Muted, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
                line.MaxWidth = 340;
                stack.Children.Add(line);
            }
            if (action != null)
            {
                action.HorizontalAlignment = HorizontalAlignment.Center;
                action.Margin = new Thickness(0, 2, 0, 0);
                stack.Children.Add(action);
            }
            return stack;
        }
    }
}
