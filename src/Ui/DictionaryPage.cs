/*
 * Shows the entries in TermStore.Shared as an Avalonia page where the user can search, filter by
 * tab and category, sort, add, rename, recategorise, keep and remove terms. The constructor builds
 * one fixed stack of content hosts and two long-lived text boxes; Refresh then swaps each host's
 * content, reading the page's own fields (tab, category, search, add and edit state) and the
 * shared store, settings and session. Refresh runs again after tab and tool clicks, after each
 * awaited store call, and from the rebuild hook on the shared stores. Adding a word goes Commit →
 * TermStore.AddAsync → _outcome → OutcomeNote, which shows either a category picker or a
 * common-word note. The public static helpers (Visible, Provenance, RestingLine, Days, LifeLeft,
 * WhyLines) take the entries and the current time as arguments, so they can be called without a
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

public sealed class DictionaryPage : UserControl
{
    /// <summary>
    /// Settings key read through Defaults.Standard; a missing value counts as false, so the banner
    /// shows until it is dismissed once.
    /// </summary>
    private const string BannerDismissedKey = "dictionary.banner.dismissed";

    /// <summary>
    /// Current tab. Refresh resets it to All whenever Tabs no longer offers it, for example NotKept
    /// after Insights is turned off.
    /// </summary>
    private Filter _filter;
    /// <summary>
    /// Selected category chip; null means every category is shown.
    /// </summary>
    private TermCategory? _category;
    private bool _sortAZ;
    /// <summary>
    /// True while the search box is open. When false, Visible gets an empty search string, so
    /// leftover text cannot filter the list.
    /// </summary>
    private bool _searching;
    private bool _adding;
    /// <summary>
    /// True while AddAsync is in flight; it blocks Commit and disables the save button, so one word
    /// cannot be sent twice.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Result of the last add; null makes OutcomeNote show the plain hint line.
    /// </summary>
    private TermStore.AddOutcome? _outcome;
    /// <summary>
    /// Category the store gave a freshly added word. CategoryPicker leads with it, so the lead chip
    /// stays in place after the user picks a different category.
    /// </summary>
    private TermCategory? _guess;
    /// <summary>
    /// Term whose diagnostic block is open under its row; Alt-click on that row again sets it back
    /// to null.
    /// </summary>
    private string? _why;
    /// <summary>
    /// Term whose row shows the rename editor. It is matched by term text, so at most one row is in
    /// edit mode.
    /// </summary>
    private string? _editing;
    /// <summary>
    /// Rename text kept outside the editor, because Refresh rebuilds the editor and seeds the new
    /// field from this value.
    /// </summary>
    private string _editDraft = "";
    /// <summary>
    /// Row forced into its hover state; only AdoptPreview sets it.
    /// </summary>
    private string? _hoverTerm;
    /// <summary>
    /// Null defers to the stored dismissal flag; true or false forces the banner on or off.
    /// </summary>
    private bool? _previewBanner;

    /// <summary>
    /// The hosts are created once and added to the page stack in a fixed order; Refresh only
    /// replaces their Content.
    /// </summary>
    private readonly ContentControl _header = new();
    private readonly ContentControl _tabs = new();
    /// <summary>
    /// The search and draft boxes survive refreshes, so typed text and focus are not lost when the
    /// rest of the page is rebuilt.
    /// </summary>
    private readonly TextBox _search;
    private readonly ContentControl _banner = new();
    private readonly StackPanel _addRow;
    private readonly TextBox _draft;
    private readonly Border _save;
    private readonly ContentControl _outcomeHost = new();
    private readonly ContentControl _learningOff = new();
    private readonly ContentControl _chips = new();
    private readonly ContentControl _toast = new();
    private readonly ContentControl _list = new();

    public DictionaryPage()
    {
        _search = FrameKit.TextField(L.T("dictionary.search"));
        _search.Margin = new Thickness(0, -6, 0, 16);
        _search.IsVisible = false;
        // Refresh is posted to the UI dispatcher, so the list is rebuilt after the current
        // text-change handling has returned.
        _search.TextChanged += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);

        _draft = FrameKit.TextField(L.T("dictionary.add.placeholder"));
        _draft.KeyDown += (_, e) =>
        {
            // Only Enter commits; marking it handled stops the text box from also acting on the
            // key.
            if (e.Key != Key.Enter)
            {
                return;
            }

            Commit();
            e.Handled = true;
        };
        _draft.TextChanged += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(PaintSave);
        _save = FrameKit.Button(L.T("dictionary.add.save"), Commit, FrameKit.ButtonKind.Dark,
            enabled: true);
        // Cancel closes the add row and drops both the draft and the last outcome; _guess is left
        // and gets replaced on the next successful add.
        var cancel = FrameKit.Button(L.T("common.cancel"), () =>
        {
            _adding = false;
            _draft.Text = "";
            _outcome = null;
            Refresh();
        }, FrameKit.ButtonKind.Soft);

        // The draft takes the remaining width and the two buttons size to their content.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        row.Children.Add(_draft);
        row.Children.Add(PageKit.Column(_save, 1).Spaced(left: 8));
        row.Children.Add(PageKit.Column(cancel, 2).Spaced(left: 8));

        _addRow = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 0, 18) };
        _addRow.Children.Add(row);
        _addRow.Children.Add(_outcomeHost);

        var stack = new StackPanel();
        stack.Children.Add(_header);
        stack.Children.Add(_tabs);
        stack.Children.Add(_search);
        stack.Children.Add(_banner);
        stack.Children.Add(_addRow);
        stack.Children.Add(_learningOff);
        stack.Children.Add(_chips);
        stack.Children.Add(_toast);
        stack.Children.Add(_list);
        Content = PageKit.Page(stack);

        // The first Refresh fills every host before any store change can arrive.
        Refresh();
        // Hands Refresh to FrameKit.RebuildOn together with the three shared stores, the path by
        // which store, settings and session changes reach the page.
        FrameKit.RebuildOn(this, Refresh,
            TermStore.Shared, Settings.Shared, SessionStore.Shared);
        // Each time the page joins the visual tree the store reloads; the task is not awaited
        // here, so fresh data has to arrive through the rebuild hook above.
        AttachedToVisualTree += (_, _) => TermStore.Shared.RefreshAsync();
    }

    /// <summary>Seeds a view state.</summary>
    public void AdoptPreview(
        Filter filter = Filter.All,
        string? draft = null,
        TermStore.AddOutcome? outcome = null,
        string? why = null,
        string? hover = null,
        bool? showBanner = null,
        string? search = null,
        TermCategory? category = null)
    {
        // Fields are set directly and the page is redrawn once at the end, without going through
        // the click handlers.
        _filter = filter;
        // Any non-null draft, even an empty string, opens the add row.
        _adding = draft is not null;
        _draft.Text = draft ?? "";
        _outcome = outcome;
        // Does what Commit does after a successful add, so the picker leads with the added entry's
        // category.
        if (outcome is TermStore.AddOutcome.Added added)
        {
            _guess = added.Entry.Category;
        }

        _why = why;
        _hoverTerm = hover;
        _previewBanner = showBanner;
        _category = category;
        // A null search leaves the search state as it was; any other value opens the search box
        // with that text.
        if (search is not null)
        {
            _searching = true;
            _search.Text = search;
        }

        Refresh();
    }

    /// <summary>
    /// Gates the add button, the tab counts and the list itself.
    /// </summary>
    private bool SignedIn => SessionStore.Shared.State.IsSignedIn;

    /// <summary>
    /// The NotKept tab is offered only while the store's Insights flag is on; the tab order follows
    /// the order of the enum.
    /// </summary>
    private IReadOnlyList<Filter> Tabs =>
        TermStore.Shared.Insights
            ? Enum.GetValues<Filter>()
            : Enum.GetValues<Filter>().Where(f => f != Filter.NotKept).ToArray();

    private void Refresh()
    {
        var store = TermStore.Shared;
        // For example, with _filter at NotKept and Insights now off, the tab falls back to All
        // before the tabs are drawn.
        if (!Tabs.Contains(_filter))
        {
            _filter = Filter.All;
        }

        // The add-new button stays visible but is disabled while signed out.
        _header.Content = PageKit.PageHeader(MainTabInfo.Title(MainTab.Dictionary), null,
            FrameKit.Button(L.T("dictionary.addNew"), StartAdding, FrameKit.ButtonKind.Dark,
                enabled: SignedIn));

        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        tools.Children.Add(PageKit.ToolButton("\uE721", L.T("dictionary.search"), _searching,
            () =>
            {
                // Closing search also clears its text, so reopening starts empty.
                _searching = !_searching;
                _search.IsVisible = _searching;
                if (_searching)
                {
                    _search.Focus();
                }
                else
                {
                    _search.Text = "";
                }

                Refresh();
            }));
        // The tooltip names the mode a click would switch to, not the current one.
        tools.Children.Add(PageKit.ToolButton("\uE8CB",
            L.T(_sortAZ ? "dictionary.sort.recent" : "dictionary.sort.az"), _sortAZ,
            () =>
            {
                _sortAZ = !_sortAZ;
                Refresh();
            }));
        // Count supplies the number on each tab and returns null while signed out.
        _tabs.Content = PageKit.UnderlineTabs(Tabs, _filter, Title, f =>
        {
            _filter = f;
            Refresh();
        }, tools, Count);

        _search.IsVisible = _searching;
        // Shows when the preview forces it, or otherwise when the stored dismissal flag is not
        // true.
        _banner.Content = (_previewBanner ?? !Defaults.Standard.GetBool(BannerDismissedKey).GetValueOrDefault())
            ? Banner().Spaced(bottom: 22)
            : null;
        _addRow.IsVisible = _adding;
        _outcomeHost.Content = OutcomeNote();
        // Runs after the rebuild so the save button reflects _saving and the current draft.
        PaintSave();
        _learningOff.Content = LearningOffNote() is { } note
            ? LearningOff(note).Spaced(bottom: 16)
            : null;
        // Category chips are hidden on the NotKept tab, whose rows have no category, and when the
        // store has no entries.
        _chips.Content = _filter != Filter.NotKept && store.Entries.Count > 0
            ? CategoryChips().Spaced(bottom: 14)
            : null;
        // The learned toast sits above the list on every tab except NotKept, until FreshlyLearned
        // is cleared.
        _toast.Content = store.FreshlyLearned is { } fresh && _filter != Filter.NotKept
            ? LearnedToast(fresh).Spaced(bottom: 14)
            : null;
        _list.Content = List();
    }

    private void PaintSave()
    {
        // Enabled only when nothing is saving and the draft has non-space text; "  " leaves the
        // button disabled.
        var enabled = !_saving && (_draft.Text ?? "").Trim().Length > 0;
        _save.IsEnabled = enabled;
        _save.Opacity = enabled ? 1 : 0.5;
    }

    /// <summary>
    /// Anything not listed above falls to the default arm, which covers NotKept.
    /// </summary>
    public static string Title(Filter filter) => filter switch
    {
        Filter.All => L.T("dictionary.tab.all"),
        Filter.Learned => L.T("dictionary.tab.learned"),
        Filter.Added => L.T("dictionary.tab.added"),
        Filter.Resting => L.T("dictionary.tab.resting"),
        _ => L.T("dictionary.tab.notKept"),
    };

    /// <summary>
    /// Learned and Added split the entries between them, so their counts add up to All; Resting
    /// overlaps both. NotKept counts a separate list in the store.
    /// </summary>
    private int? Count(Filter tab)
    {
        if (!SignedIn)
        {
            return null;
        }

        var entries = TermStore.Shared.Entries;
        return tab switch
        {
            Filter.All => entries.Count,
            Filter.Learned => entries.Count(e => e.IsLearned),
            Filter.Added => entries.Count(e => !e.IsLearned),
            Filter.Resting => entries.Count(e => e.IsResting),
            _ => TermStore.Shared.NotKept.Count,
        };
    }

    /// <summary>
    /// Dismissing writes the flag and clears the preview override, so the banner also goes away on
    /// a forced preview.
    /// </summary>
    private Control Banner() => PageKit.Banner(PageKit.Wash.Redwood,
        () =>
        {
            Defaults.Standard.Set(BannerDismissedKey, true);
            _previewBanner = null;
            Refresh();
        },
        PageKit.BannerTitleAccented(L.T("dictionary.banner.title %@", Env.DisplayName), 31),
        PageKit.BannerBody(L.T("dictionary.banner.body"), 470));

    private Control CategoryChips()
    {
        var wrap = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
        // The first chip clears the category filter and is selected whenever no category is
        // chosen.
        wrap.Children.Add(FilterChip(L.T("dictionary.filter.everything"), _category is null,
            () =>
            {
                _category = null;
                Refresh();
            }));
        foreach (var category in TermCategories.All)
        {
            // Categories without a filter title get no chip.
            if (TermCategories.FilterTitle(category) is not { } title)
            {
                continue;
            }

            // Copy for the closure, so each chip sets its own category.
            var captured = category;
            wrap.Children.Add(FilterChip(title, _category == category, () =>
            {
                // Pressing the selected chip again clears the filter instead of keeping it.
                _category = _category == captured ? null : captured;
                Refresh();
            }));
        }

        return wrap;
    }

    private static Border FilterChip(string title, bool on, Action action)
    {
        // RadioButton role and IsChecked expose the on or off state to assistive tools; the large
        // radius rounds the chip into a pill.
        var chip = new PressableBorder
        {
            Role = PressRole.RadioButton,
            IsChecked = on,
            CornerRadius = new CornerRadius(100),
            Padding = new Thickness(9, 3),
            Background = on ? Frame.Ink : Brushes.White,
            BorderBrush = on ? Frame.Ink : PageKit.Alpha(0x1F2F24, 0.1),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = title,
                FontSize = 11.5,
                Foreground = on ? Brushes.White : Frame.Text2,
            },
        };
        return FrameKit.Pressable(chip, action, tooltip: title);
    }

    private Control? OutcomeNote()
    {
        // Three cases: a refusal message in the danger colour, the hint when there is no outcome,
        // and otherwise the added-word note.
        if (_outcome is TermStore.AddOutcome.Refused refused)
        {
            return PageKit.Text(refused.Message, 12.5, Frame.Danger, wrap: true);
        }

        if (_outcome is not TermStore.AddOutcome.Added added)
        {
            return PageKit.Text(L.T("dictionary.add.hint"), 12, Frame.Muted, wrap: true);
        }

        // Reads the live entry by term so a category chosen in the picker shows after the store
        // refreshes; it falls back to the outcome's own entry when the term is no longer listed.
        var entry = TermStore.Shared.Entries
                        .FirstOrDefault(e => e.Term == added.Entry.Term)
                    ?? added.Entry;

        // Common words get a note about capitals instead of the category picker.
        if (added.CommonWord)
        {
            return CommonWordNote(entry);
        }

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(OkLine(L.T("dictionary.add.added %@", entry.Term)));
        stack.Children.Add(CategoryPicker(entry));
        return stack;
    }

    /// <summary>
    /// Check mark and message laid out as one row with a 6-unit gap.
    /// </summary>
    private static Control OkLine(string text) => PageKit.GlyphRow(
        PageKit.Text("✓", 12.5, Frame.Accent, wrap: true),
        PageKit.Text(text, 12.5, Frame.Text2, wrap: true),
        6);

    private Control CategoryPicker(DictionaryEntry entry)
    {
        // Lead is _guess, or the entry's current category when there is no guess. If the guess was
        // Person and the user picks Place, Person stays first while the Place chip shows as
        // selected.
        var lead = _guess ?? entry.Category;
        var wrap = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
        wrap.Children.Add(PageKit.Text(L.T("dictionary.add.looksLike"), 12, Frame.Muted, wrap: true)
            .Spaced(top: 3, bottom: 3));
        wrap.Children.Add(PickChip(lead, entry));
        wrap.Children.Add(
            PageKit.Text(L.T("dictionary.add.or"), 12, Frame.Muted, wrap: true)
                .Spaced(top: 3, bottom: 3));
        // Every other category follows the lead chip, so each category appears once.
        foreach (var other in TermCategories.All.Where(k => k != lead))
        {
            wrap.Children.Add(PickChip(other, entry));
        }

        return wrap;
    }

    private static Control PickChip(TermCategory kind, DictionaryEntry entry)
    {
        // The selected border marks the entry's current category, which may differ from the lead
        // chip.
        var chip = CategoryChip(kind, entry.Category == kind);
        return FrameKit.Pressable(
            new PressableBorder
            {
                Role = PressRole.RadioButton,
                IsChecked = entry.Category == kind,
                Child = chip,
            },
            () => TermStore.Shared.SetCategoryAsync(entry.Term, kind),
            tooltip: TermCategories.Title(kind));
    }

    private static Control CommonWordNote(DictionaryEntry entry)
    {
        var stack = new StackPanel { Spacing = 6 };
        // For a listen-only entry the note offers a link to turn capitals on; otherwise it only
        // confirms that capitals are already on.
        if (entry.ListenOnly)
        {
            stack.Children.Add(OkLine(L.T("dictionary.add.common %@", entry.Term)));
            var always = FrameKit.LinkButton(L.T("dictionary.add.alwaysCapitals"),
                () => TermStore.Shared.AlwaysUseCapitalsAsync(entry.Term), 12.5,
                Frame.AccentText);
            // The underline is applied only when the link's child is a TextBlock.
            if (always.Child is TextBlock text)
            {
                text.TextDecorations = TextDecorations.Underline;
            }

            // Indents the link under the message text, past the check mark.
            always.Margin = new Thickness(16, 0, 0, 0);
            stack.Children.Add(always);
        }
        else
        {
            stack.Children.Add(OkLine(L.T("dictionary.add.capitalsOn %@", entry.Term)));
        }

        return new Border
        {
            Padding = new Thickness(12, 10),
            CornerRadius = new CornerRadius(8),
            Background = PageKit.Solid(0xFBF4E4),
            Child = stack,
        };
    }

    /// <summary>
    /// ContextAccuracy off takes priority over LearnFromFixes off; with both on there is no note
    /// and Refresh leaves the host empty.
    /// </summary>
    private static string? LearningOffNote()
    {
        if (!Settings.Shared.ContextAccuracy)
        {
            return L.T("dictionary.learningOff");
        }

        return !Settings.Shared.LearnFromFixes ? L.T("dictionary.learningOff.fixes") : null;
    }

    private static Control LearningOff(string note)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        row.Children.Add(Icons.Glyph("\uE769", 12, Frame.Muted, 16)
            .Spaced(top: 1, right: 8));
        row.Children.Add(PageKit.Column(
            PageKit.Text(note, 12.5, Frame.Text3, wrap: true), 1));
        // The button opens the Experimental section of settings, where these switches are shown.
        row.Children.Add(PageKit.Column(
            FrameKit.Button(L.T("dictionary.learningOff.open"),
                () => MainWindowModel.Shared.OpenSettings(SettingsSection.Experimental),
                FrameKit.ButtonKind.Soft, true, true), 2).Spaced(left: 8));
        // The icon stays at the top of the row when the note wraps onto more lines.
        row.Children[0].VerticalAlignment = VerticalAlignment.Top;
        return row;
    }

    /// <summary>
    /// Checks run in order: signed out, NotKept tab, empty store, nothing matching the filters,
    /// then the normal rows.
    /// </summary>
    private Control List()
    {
        var store = TermStore.Shared;
        if (!SignedIn)
        {
            return EmptyLine(L.T("dictionary.signedOut"));
        }

        if (_filter == Filter.NotKept)
        {
            // NotKept rows come from a separate store list and ignore search, category and sort.
            return store.NotKept.Count == 0
                ? EmptyLine(L.T("dictionary.empty.notKept"))
                : PageKit.List(store.NotKept.Select(NotKeptRow));
        }

        // An empty store shows the onboarding card whatever the tab, search or category.
        if (store.Entries.Count == 0)
        {
            return EmptyDictionary(StartAdding);
        }

        var visible = Visible();
        if (visible.Count == 0)
        {
            return EmptyLine(EmptyText());
        }

        var rows = new List<Control>();
        foreach (var entry in visible)
        {
            var row = EntryRow(entry);
            // The diagnostic block opens only when Insights is on, the term matches _why and the
            // entry carries Why data; it is stacked under the row inside one list item.
            if (store.Insights && _why == entry.Term && entry.Why is { } why)
            {
                var panel = new StackPanel();
                panel.Children.Add(row);
                panel.Children.Add(WhyBlock(entry, why).Spaced(10, right: 10, bottom: 10));
                rows.Add(panel);
                continue;
            }

            rows.Add(row);
        }

        return PageKit.List(rows);
    }

    private static Control EmptyLine(string text) =>
        PageKit.Text(text, 13, Frame.Muted, wrap: true).Spaced(top: 4);

    private string EmptyText()
    {
        // An active search or category filter gets the search message even on a specific tab.
        if ((_search.Text ?? "").Trim().Length > 0 || _category is not null)
        {
            return L.T("dictionary.empty.search");
        }

        // The default arm covers All, which reaches this point only through an active search or
        // category.
        return _filter switch
        {
            Filter.Learned => L.T("dictionary.empty.learned"),
            Filter.Added => L.T("dictionary.empty.added"),
            Filter.Resting => L.T("dictionary.empty.resting"),
            _ => L.T("dictionary.empty.search"),
        };
    }

    public static IReadOnlyList<DictionaryEntry> Visible(
        IReadOnlyList<DictionaryEntry> entries,
        Filter filter,
        TermCategory? category,
        string search,
        bool sortAZ)
    {
        // Scope by tab first, then by category, then by search, and sort last.
        var scoped = filter switch
        {
            Filter.Learned => entries.Where(e => e.IsLearned),
            Filter.Added => entries.Where(e => !e.IsLearned),
            Filter.Resting => entries.Where(e => e.IsResting),
            _ => entries.AsEnumerable(),
        };
        if (category is { } kind)
        {
            scoped = scoped.Where(e => e.Category == kind);
        }

        // The search is trimmed and matched case-insensitively against the term or any heard-as
        // form; " ab " becomes "ab" and matches a term "Abc" or a heard-as "cab".
        var needle = search.Trim();
        if (needle.Length > 0)
        {
            scoped = scoped.Where(e =>
                e.Term.Contains(needle, StringComparison.CurrentCultureIgnoreCase) ||
                e.HeardAsList.Any(h =>
                    h.Contains(needle, StringComparison.CurrentCultureIgnoreCase)));
        }

        var list = scoped.ToList();
        // A–Z sorts by term with a case-insensitive comparer for L.Culture.
        if (sortAZ)
        {
            return list
                .OrderBy(e => e.Term, StringComparer.Create(L.Culture, true))
                .ToList();
        }

        // Otherwise the store's order is kept, with resting entries moved after the active ones;
        // each group keeps its own order.
        var active = list.Where(e => !e.IsResting);
        var resting = list.Where(e => e.IsResting);
        return active.Concat(resting).ToList();
    }

    /// <summary>
    /// Search text counts only while the search box is open.
    /// </summary>
    private IReadOnlyList<DictionaryEntry> Visible() =>
        Visible(TermStore.Shared.Entries, _filter, _category,
            _searching ? (_search.Text ?? "") : "", _sortAZ);

    private void StartAdding()
    {
        _adding = true;
        _outcome = null;
        Refresh();
        // Focus is set after Refresh has made the add row visible.
        _draft.Focus();
    }

    private void Commit()
    {
        // Ignores presses while a save is running or the draft is blank, so Enter and the button
        // cannot both send.
        if (_saving || (_draft.Text ?? "").Trim().Length == 0)
        {
            return;
        }

        _saving = true;
        // The text is taken before the await, so later typing does not change what is sent; it is
        // passed untrimmed.
        var word = _draft.Text ?? "";
        // Disables the save button at once, before the store call starts.
        PaintSave();
        // The async work is posted to the UI thread, so the field updates after the await run
        // there.
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            var outcome = await TermStore.Shared.AddAsync(word);
            // The draft is cleared only on success, so a refused word stays in the box for the
            // user to change.
            _saving = false;
            _outcome = outcome;
            if (outcome is TermStore.AddOutcome.Added added)
            {
                _guess = added.Entry.Category;
                _draft.Text = "";
            }

            Refresh();
        });
    }

    // ----- Rows

    private static readonly IBrush MetaInk = PageKit.Solid(0x6B756F);
    /// <summary>
    /// Dimmer ink for the titles of resting entries.
    /// </summary>
    private static readonly IBrush RestingInk = PageKit.Solid(0x7F8983);

    private Control EntryRow(DictionaryEntry entry)
    {
        // An editing row swaps its title for the editor and gets no trailing tools.
        var editing = _editing == entry.Term;
        var texts = new StackPanel { Spacing = 4 };
        texts.Children.Add(editing
            ? Editor(entry)
            : EntryTitle(entry));
        texts.Children.Add(Meta(entry));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Margin = new Thickness(16, 11);
        grid.Children.Add(texts);

        Control? tools = null;
        Control? rest = null;
        if (!editing)
        {
            tools = RowTools(entry);
            // Tools and the resting Keep button or life bar share one Panel, and only one of them
            // is visible at a time.
            rest = entry.IsResting
                ? SmallTool(L.T("dictionary.keep"),
                    () => TermStore.Shared.KeepAsync(entry.Term))
                : LifeBar(entry);
            // A forced hover term starts the row in tools mode.
            var hovered = _hoverTerm == entry.Term;
            tools.IsVisible = hovered;
            rest.IsVisible = !hovered;
            var trailing = new Panel { VerticalAlignment = VerticalAlignment.Center };
            trailing.Children.Add(tools);
            trailing.Children.Add(rest);
            grid.Children.Add(PageKit.Column(trailing, 1).Spaced(left: 12));
        }

        var row = PageKit.HoverRow(grid, radius: 4, onHover: on =>
        {
            // Ignores hover on editing rows, which have no tools, and on the forced-hover row, so
            // that row stays in tools mode.
            if (tools is null || rest is null || _hoverTerm == entry.Term)
            {
                return;
            }

            tools.IsVisible = on;
            rest.IsVisible = !on;
        });
        // Alt-click toggles the diagnostic block; the handler is attached only while Insights is
        // on, and a plain click passes through.
        if (TermStore.Shared.Insights)
        {
            row.PointerReleased += (_, e) =>
            {
                if (!e.KeyModifiers.HasFlag(KeyModifiers.Alt))
                {
                    return;
                }

                _why = _why == entry.Term ? null : entry.Term;
                e.Handled = true;
                Refresh();
            };
        }

        return row;
    }

    private static Control EntryTitle(DictionaryEntry entry)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Resting entries use the dimmer ink and a faded chip; long terms trim with an ellipsis at
        // 340 units.
        stack.Children.Add(new TextBlock
        {
            Text = entry.Term,
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            Foreground = entry.IsResting ? RestingInk : Frame.Ink,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 340,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var chip = CategoryChip(entry.Category);
        chip.Opacity = entry.IsResting ? 0.7 : 1;
        chip.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(chip);
        if (entry.IsLearned)
        {
            var knows = new TextBlock
            {
                Text = "✦",
                FontSize = 12,
                Foreground = PageKit.Solid(0xC99A2E),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The learned mark is a bare symbol, so it gets an accessible name of its own.
            AutomationProperties.SetName(knows, L.T("dictionary.learned.a11y"));
            stack.Children.Add(knows);
        }

        return stack;
    }

    private Control Editor(DictionaryEntry entry)
    {
        // The field is seeded from _editDraft, which the Edit button set to the term.
        var field = FrameKit.TextField(entry.Term, _editDraft);
        // Keeps the draft outside the field so a rebuild mid-edit does not lose it.
        field.TextChanged += (_, _) => _editDraft = field.Text ?? "";
        void Save()
        {
            // The draft is read before clearing the editor, then the row closes, and the rename
            // goes to the store without being awaited.
            var replacement = _editDraft;
            _editing = null;
            Refresh();
            TermStore.Shared.RenameAsync(entry.Term, replacement);
        }
        field.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            Save();
            e.Handled = true;
        };
        // Focus is posted so the field is in the visual tree when it is focused.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => field.Focus());

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        row.Children.Add(field);
        row.Children.Add(PageKit.Column(
            FrameKit.Button(L.T("dictionary.edit.save"), Save, FrameKit.ButtonKind.Dark, true, true),
            1).Spaced(left: 8));
        row.Children.Add(PageKit.Column(
            FrameKit.Button(L.T("common.cancel"), () =>
            {
                _editing = null;
                Refresh();
            }, FrameKit.ButtonKind.Soft, true, true), 2).Spaced(left: 8));
        return row;
    }

    private static Control Meta(DictionaryEntry entry)
    {
        // Resting rows show only their resting line; active rows show provenance plus heard-as,
        // use count and listen-only tags when present.
        if (entry.IsResting)
        {
            return new TextBlock
            {
                Text = RestingLine(entry, DateTimeOffset.UtcNow),
                FontSize = 11.5,
                Foreground = MetaInk,
                TextWrapping = TextWrapping.Wrap,
            };
        }

        var panel = new WrapPanel { ItemSpacing = 10, LineSpacing = 2 };
        panel.Children.Add(MetaText(Provenance(entry)));
        if (entry.HeardAsList.Count > 0)
        {
            // Heard-as forms are quoted and joined with commas in one tag.
            panel.Children.Add(MetaText(L.T("dictionary.row.heardAs %@",
                string.Join(", ", entry.HeardAsList.Select(h => "“" + h + "”")))));
        }

        if (entry.UseCount > 0)
        {
            panel.Children.Add(MetaText(L.T("dictionary.row.used %lld", entry.UseCount)));
        }

        if (entry.ListenOnly)
        {
            var tag = MetaText(L.T("dictionary.row.listenOnly"));
            ToolTip.SetTip(tag, L.T("dictionary.row.listenOnly.help"));
            panel.Children.Add(tag);
        }

        return panel;
    }

    private static TextBlock MetaText(string text) => new()
    {
        Text = text,
        FontSize = 11.5,
        Foreground = MetaInk,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    /// <summary>
    /// Precedence: family size, then not learned (added by hand), then fix count, then the
    /// "context" source, then a plain learned label. A learned entry with 3 fixes and source
    /// "context" shows the fixes text.
    /// </summary>
    public static string Provenance(DictionaryEntry entry)
    {
        if (entry.FamilySize is { } family)
        {
            return L.T("dictionary.row.family %lld", family);
        }

        if (!entry.IsLearned)
        {
            return L.T("dictionary.row.added");
        }

        if (entry.FixCount > 0)
        {
            return L.T("dictionary.row.fromFixes %lld", entry.FixCount);
        }

        if (entry.Source == "context")
        {
            return L.T("dictionary.row.fromContext");
        }

        return L.T("dictionary.row.learned");
    }

    public static string RestingLine(DictionaryEntry entry, DateTimeOffset now)
    {
        // Whole days since last use, or 0 when the entry has never been used.
        var days = entry.LastUsed is { } lastUsed ? Days(lastUsed, now) : 0;
        var line = L.T("dictionary.row.restingFor %lld", days);
        // An entry with no purge date is described as resting until removed by hand.
        if (entry.Purges is not { } removal)
        {
            return line + " " + L.T("dictionary.row.restingManual");
        }

        // Days left round up with a floor of 1: 1.2 days shows 2, and a purge date already passed
        // shows 1.
        var left = Math.Max(1, (int)Math.Ceiling((removal - now).TotalDays));
        return line + " " + L.T("dictionary.row.removedIn %lld", left);
    }

    /// <summary>
    /// Whole days rounded down and never below 0; 47 hours gives 1, and a `from` later than `to`
    /// gives 0.
    /// </summary>
    public static int Days(DateTimeOffset from, DateTimeOffset to) =>
        Math.Max(0, (int)Math.Floor((to - from).TotalDays));

    private Control RowTools(DictionaryEntry entry)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // The hover swaps these tools in for the resting row's Keep, so Keep comes along.
        if (entry.IsResting)
        {
            stack.Children.Add(SmallTool(L.T("dictionary.keep"), () => TermStore.Shared.KeepAsync(entry.Term)));
        }

        // Editing starts with the term as the draft; choosing Edit on another row moves the editor
        // there.
        stack.Children.Add(SmallTool(L.T("dictionary.edit"), () =>
        {
            _editing = entry.Term;
            _editDraft = entry.Term;
            Refresh();
        }));
        stack.Children.Add(CategoryMenu(entry, L.T("dictionary.categoryMenu"), onDark: false));
        stack.Children.Add(SmallTool(L.T("dictionary.remove"),
            () => TermStore.Shared.RemoveAsync(entry.Term)));
        return stack;
    }

    /// <summary>
    /// The onDark variant is used on the dark toast, with a clear background and a light border.
    /// </summary>
    private static PressableBorder SmallToolLook(Control child, bool onDark) => new()
    {
        Padding = new Thickness(8, 4),
        CornerRadius = new CornerRadius(6),
        Background = onDark ? Brushes.Transparent : Brushes.White,
        BorderBrush = onDark ? PageKit.Alpha(0xFFFFFF, 0.25) : PageKit.Alpha(0x1F2F24, 0.12),
        BorderThickness = new Thickness(1),
        VerticalAlignment = VerticalAlignment.Center,
        Child = child,
    };

    private static TextBlock SmallToolText(string text, bool onDark) => new()
    {
        Text = text,
        FontSize = 11,
        FontWeight = FontWeight.Medium,
        Foreground = onDark ? PageKit.Solid(0xF1F3EF) : Frame.Ink,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static Border SmallTool(string text, Action action, bool onDark = false) =>
        FrameKit.Pressable(SmallToolLook(SmallToolText(text, onDark), onDark), action,
            tooltip: text);

    /// <summary>
    /// The flyout is built when the row is drawn, so its check mark reflects the entry's category
    /// at that moment.
    /// </summary>
    private static Border CategoryMenu(DictionaryEntry entry, string label, bool onDark)
    {
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        inner.Children.Add(SmallToolText(label, onDark));
        inner.Children.Add(Icons.Glyph("\uE70D", 7,
            onDark ? PageKit.Solid(0xF1F3EF) : Frame.Ink, 9));
        var button = SmallToolLook(inner, onDark);
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var category in TermCategories.All)
        {
            var captured = category;
            var item = new MenuItem { Header = TermCategories.Title(category) };
            // Only the current category gets the check icon.
            if (category == entry.Category)
            {
                item.Icon = Icons.Glyph("\uE73E", 11, Frame.Ink, 14);
            }

            item.Click += (_, _) =>
                TermStore.Shared.SetCategoryAsync(entry.Term, captured);
            flyout.Items.Add(item);
        }

        // Pressing the button opens the flyout below it, left-aligned.
        return FrameKit.Pressable(button, () => flyout.ShowAt(button), tooltip: label);
    }

    // ----- Visibility

    private static Control LifeBar(DictionaryEntry entry)
    {
        var now = DateTimeOffset.UtcNow;
        var left = LifeLeft(entry, now);
        // A grey track with a fill whose width shows the share of life left.
        var bar = new Panel { Width = 46, Height = 4, VerticalAlignment = VerticalAlignment.Center };
        bar.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = PageKit.Solid(0xE4E7E2) });
        bar.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(2),
            Background = PageKit.Solid(left < 0.3 ? 0xC99A2Eu : 0x2F5D45u),
            Width = Math.Max(3, 46 * left),
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        var days = entry.LastUsed is { } lastUsed ? Days(lastUsed, now) : 0;
        // Zero days reads as today; other values give a days-ago count.
        var ago = days == 0 ? L.T("dictionary.life.today") : L.T("dictionary.life.daysAgo %lld", days);
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        panel.Children.Add(bar);
        panel.Children.Add(new TextBlock
        {
            Text = ago,
            FontSize = 11,
            Foreground = MetaInk,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The bar has no text, so the panel carries the days-ago text as its accessible name.
        AutomationProperties.SetName(panel, ago);
        return panel;
    }

    public static double LifeLeft(DictionaryEntry entry, DateTimeOffset now)
    {
        // With no rest date or no last use the bar is full.
        if (entry.Rests is not { } rests || entry.LastUsed is not { } lastUsed)
        {
            return 1;
        }

        // The window runs from last use to the rest date; a zero or negative window counts as
        // fully spent.
        var window = (rests - lastUsed).TotalSeconds;
        if (window <= 0)
        {
            return 0;
        }

        // Share of the window still ahead, clamped to 0–1. Last used on day 0, rests on day 30,
        // now day 21 gives 9/30 = 0.3, which is not below the 0.3 colour threshold.
        return Math.Clamp((rests - now).TotalSeconds / window, 0, 1);
    }

    /// <summary>The fixed category palette.</summary>
    public static (uint Bg, uint Fg) CategoryColours(TermCategory category) => category switch
    {
        TermCategory.Person => (0xE7E1F4, 0x4B3D78),
        TermCategory.Product => (0xDCEBF3, 0x25536B),
        TermCategory.Organisation => (0xF1E5D6, 0x6B4A1F),
        TermCategory.Term => (0xDFEEE3, 0x2C5A3B),
        TermCategory.Acronym => (0xF4E0E6, 0x7A2F47),
        TermCategory.Place => (0xE4ECD8, 0x4A5E22),
        _ => (0xEEEEEA, 0x6B756F),
    };

    private static Border CategoryChip(TermCategory category, bool selected = false,
        string? text = null)
    {
        // With no text it is a small chip showing the category title; given text it gets larger
        // padding and type, as on the onboarding card.
        var (bg, fg) = CategoryColours(category);
        return new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = text is null ? new Thickness(7, 3) : new Thickness(9, 4),
            Background = PageKit.Solid(bg),
            BorderBrush = selected ? PageKit.Alpha(fg, 0.9) : null,
            BorderThickness = new Thickness(selected ? 1.5 : 0),
            Child = new TextBlock
            {
                Text = text ?? TermCategories.Title(category),
                FontSize = text is null ? 10.5 : 12.5,
                FontWeight = FontWeight.Medium,
                LetterSpacing = 0.2,
                Foreground = PageKit.Solid(fg),
            },
        };
    }

    // ----- Toast and disclosure

    private static Control LearnedToast(DictionaryEntry entry)
    {
        // Light ink shared by the text, the close glyph and the dark tools.
        const uint toastInk = 0xF1F3EF;
        var readout = new TextBlock
        {
            FontSize = 12.5,
            Foreground = PageKit.Solid(toastInk),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Built from runs so only the term is bold.
        readout.Inlines.Add(new Run("✦ " + L.T("dictionary.toast.learned") + " "));
        readout.Inlines.Add(new Run(entry.Term) { FontWeight = FontWeight.Bold });
        var tail = " · " + TermCategories.Title(entry.Category);
        // The fix count is added only when fixes played a part.
        if (entry.FixCount > 0)
        {
            tail += ", " + L.T("dictionary.toast.fromFixes %lld", entry.FixCount);
        }

        readout.Inlines.Add(new Run(tail));

        var close = new PressableBorder
        {
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Child = Icons.Glyph("\uE711", 9, PageKit.Alpha(toastInk, 0.7), 18),
        };
        // Close clears the store's FreshlyLearned; the toast goes away when Refresh next runs.
        FrameKit.Pressable(close, () => TermStore.Shared.FreshlyLearned = null,
            tooltip: L.T("common.close"));

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
        row.Children.Add(readout);
        row.Children.Add(PageKit.Column(
            CategoryMenu(entry, L.T("dictionary.toast.change"), onDark: true), 1).Spaced(left: 8));
        // Undo removes the just-learned term from the dictionary.
        row.Children.Add(PageKit.Column(
            SmallTool(L.T("dictionary.toast.undo"), () => TermStore.Shared.RemoveAsync(entry.Term),
                onDark: true), 2).Spaced(left: 10));
        row.Children.Add(PageKit.Column(close, 3).Spaced(left: 10));

        return new Border
        {
            Padding = new Thickness(14, 10),
            CornerRadius = new CornerRadius(10),
            Background = Frame.Ink,
            Child = row,
        };
    }

    private static Control WhyBlock(DictionaryEntry entry, TermWhy why)
    {
        // Monospace fallback list so the padded names line up.
        var mono = new FontFamily("Cascadia Mono, Consolas, Courier New");
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock
        {
            Text = L.T("dictionary.why.title").ToUpper(L.Culture),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 0.6,
            Foreground = PageKit.Solid(0xE0B360),
            Margin = new Thickness(0, 0, 0, 4),
        });
        foreach (var line in WhyLines(entry, why))
        {
            var text = new TextBlock
            {
                FontFamily = mono,
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
            };
            // Names are padded to 10 characters so the values start in one column; the longest
            // name here, "sensitive", is 9.
            text.Inlines.Add(new Run(line.Name.PadRight(10))
            {
                Foreground = PageKit.Solid(0x8FB39D),
            });
            text.Inlines.Add(new Run(line.Value) { Foreground = PageKit.Solid(0xDFE6E0) });
            stack.Children.Add(text);
        }

        return new Border
        {
            Padding = new Thickness(14, 12),
            CornerRadius = new CornerRadius(10),
            Background = PageKit.Solid(0x1F2622),
            Child = stack,
        };
    }

    public static IReadOnlyList<(string Name, string Value)> WhyLines(
        DictionaryEntry entry,
        TermWhy why)
    {
        // Invariant culture keeps numbers and dates in this block the same in every locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var decision = why.Decision;
        if (why.Confidence is { } confidence)
        {
            // Confidence 0.873 appends " (confidence 0.87)".
            decision += string.Format(inv, " (confidence {0:0.00})", confidence);
        }

        decision += $", gate v{why.GateVersion}";
        var evidence = why.Evidence;
        // An empty app list prints "none" rather than a blank.
        var apps = evidence.Apps.Count == 0 ? "none" : string.Join(", ", evidence.Apps);
        var lines = new List<(string, string)>
        {
            ("verdict", decision),
            ("reason", why.Reason),
            ("evidence", $"{evidence.Fixes} fixes · {evidence.Days} days · apps: {apps} · {evidence.Removals} removals"),
        };
        if (why.History.Count > 0)
        {
            // Earlier decisions are joined with arrows, with "sighting" singular for a count of 1.
            lines.Add(("earlier", string.Join(" → ", why.History.Select(s =>
                $"{s.Decision} ({s.Sightings} sighting{(s.Sightings == 1 ? "" : "s")})"))));
        }

        // Rest and purge dates show as local day and short month.
        string Day(DateTimeOffset t) => t.LocalDateTime.ToString("d MMM", inv);
        var model = why.Model ?? "none";
        if (why.LatencyMs is { } latency)
        {
            model += $" · {latency} ms";
        }

        lines.Add(("model", model));
        lines.Add(("bounded", (why.Bounded ? "yes" : "no") + " · family " + (why.Family ?? "none")));
        if (why.Sensitive is { } sensitive)
        {
            lines.Add(("sensitive", sensitive));
        }

        // State first, then rest and purge dates; a missing purge date reads "never purged".
        string life = entry.IsResting ? "resting" : "active";
        if (entry.Rests is { } rests)
        {
            life += " · rests " + Day(rests);
        }

        life += entry.Purges is { } purges ? " · purges " + Day(purges) : " · never purged";
        lines.Add(("life", life));
        // The judged line is added only when the stored timestamp parses.
        if (IsoDate.Parse(why.JudgedAt) is { } when)
        {
            lines.Add(("judged", when.LocalDateTime.ToString("d MMM yyyy, HH:mm", inv)));
        }

        return lines;
    }

    private static Control NotKeptRow(NotKeptForm form)
    {
        // Status "refused" gets the refused label; any other status reads as waiting. The reason
        // follows after a dot.
        var meta = new TextBlock
        {
            Text = (form.Status == "refused"
                ? L.T("dictionary.notKept.refused")
                : L.T("dictionary.notKept.waiting")) + " · " + form.Reason,
            FontSize = 11.5,
            Foreground = MetaInk,
            TextWrapping = TextWrapping.Wrap,
        };
        var texts = new StackPanel { Spacing = 4 };
        texts.Children.Add(new TextBlock
        {
            Text = form.Form,
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            Foreground = Frame.Ink,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        texts.Children.Add(meta);
        // Refused forms offer add-anyway; others offer a plain add.
        var add = SmallTool(
            form.Status == "refused"
                ? L.T("dictionary.notKept.addAnyway")
                : L.T("dictionary.notKept.add"),
            () =>
                Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                {
                    // Only a refusal changes this row, rewriting its meta line in the danger
                    // colour; other outcomes leave the row to the next Refresh.
                    if (await TermStore.Shared.AddNotKeptAsync(form.Form) is TermStore.AddOutcome.Refused refused)
                    {
                        meta.Text = refused.Message;
                        meta.Foreground = Frame.Danger;
                    }
                }));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Margin = new Thickness(16, 11);
        grid.Children.Add(texts);
        grid.Children.Add(PageKit.Column(add, 1).Spaced(left: 12));
        return PageKit.HoverRow(grid, radius: 4);
    }

    // ----- States

    private static Control EmptyDictionary(Action onAdd)
    {
        // Example chips use the text overload, so they show sample words instead of category
        // titles.
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        chips.Children.Add(CategoryChip(TermCategory.Person, text: "Dr. Okonkwo"));
        chips.Children.Add(CategoryChip(TermCategory.Term, text: "Xarelto"));
        chips.Children.Add(CategoryChip(TermCategory.Place, text: "Ostrander Ave"));
        chips.Margin = new Thickness(0, 0, 0, 18);

        var card = new StackPanel();
        card.Children.Add(PageKit.Text(L.T("dictionary.empty.title"), 15, Frame.Ink,
            FontWeight.SemiBold, wrap: true).Spaced(bottom: 4));
        card.Children.Add(PageKit.Text(L.T("dictionary.empty.body"), 13, Frame.Text3, wrap: true)
            .Spaced(bottom: 12));
        card.Children.Add(chips);
        // The button runs the callback List passes in, which is StartAdding.
        card.Children.Add(FrameKit.Button(L.T("dictionary.addNewWord"), onAdd,
            FrameKit.ButtonKind.Dark));
        return PageKit.Card(card, padding: new Thickness(22, 20));
    }

    /// <summary>
    /// The order of these values is the tab order, since Tabs comes from Enum.GetValues.
    /// </summary>
    public enum Filter
    {
        All,
        Learned,
        Added,
        Resting,
        /// <summary>
        /// The tab for words the store did not keep; it is offered only while Insights is on.
        /// </summary>
        NotKept,
    }
}
