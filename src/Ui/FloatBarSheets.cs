/*
 * Builds the Avalonia controls for the floating bar's sheets: a list of transforms, a list of hide
 * durations, a list of recent dictations, and a quick-settings panel. Each builder makes a fresh
 * control tree from current state. Pressing a row either calls a PillState callback or writes to
 * Settings.Shared and then posts the stored rebuild action, so the caller rebuilds the sheet from
 * the new values. Static fields carry state across those rebuilds: the open drawer, the last
 * shortcut rejection, the rebuild callback and whether the microphone and capture listeners are
 * attached. Transforms and QuickSettings set the rebuild callback, and Closing clears it and
 * cancels any recording of one of this sheet's bindings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;
using NorneVik.Platform;
namespace NorneVik.Ui;

/// <summary>The four sheets the bar grows into — Transforms, Hide, Recent, and Settings. Each is a
/// <c>Border</c> carrying its own card, so it reads as a sheet floating over the bar.</summary>
internal static class FloatBarSheets
{
    /// <summary>
    /// Both brushes are read once when the type initializes, so every control built later shares
    /// these two brush references.
    /// </summary>
    private static readonly IBrush Ink = Palette.Ink;
    private static readonly IBrush Muted = Palette.Secondary;

    /// <summary>Corner radius of every sheet, less than the capsule's.</summary>
    public const double Corner = 14;

    /// <summary>Wraps a sheet's body in its card with its own shadow, plus the transitions its animated
    /// nudges ride on.</summary>
    public static Border Surface(Control content, double width)
    {
        // The caller fixes the width, and the fill and shadow come from PillMaterial, so every
        // sheet gets the same card.
        var border = new Border
        {
            Width = width,
            CornerRadius = new CornerRadius(Corner),
            Background = PillMaterial.CardFill,
            BoxShadow = PillMaterial.Card,
            Child = content,
        };
        // Both transitions run for 200 ms with a cubic ease-in-out. Later changes to Opacity or
        // RenderTransform on the returned border therefore animate instead of jumping. Nothing in
        // this method sets either value itself.
        border.Transitions = new Transitions
        {
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(200), Easing = new CubicEaseInOut() },
            new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(200), Easing = new CubicEaseInOut() },
        };
        return border;
    }

    /// <summary>
    /// Maps a transform kind to its icon glyph. Any kind other than Polish and Prompt falls through
    /// to the last glyph.
    /// </summary>
    public static string Glyph(TransformKind kind) => kind switch
    {
        TransformKind.Polish => "\uE734",
        TransformKind.Prompt => "\uE90A",
        _ => "\uE774",
    };

    /// <summary>The transforms, each opening in its one fixed mode, no menus inside.</summary>
    public static Control Transforms(PillState state, Action rebuild)
    {
        // Keeps the callback that Refresh and Recompose post to, so pressing a row can redraw this
        // sheet. Watch attaches the change listeners at most once, however often the sheet is
        // rebuilt.
        _rebuild = rebuild;
        Watch();
        // The heading is uppercased with L.Culture, so case mapping follows the UI language rather
        // than the thread's culture.
        var stack = new StackPanel { Spacing = 9, Margin = new Thickness(14, 12) };
        stack.Children.Add(new TextBlock
        {
            Text = L.T("floatbar.transforms.heading").ToUpper(L.Culture),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 0.4,
            Foreground = Muted,
        });
        // The hint wraps, so it grows in height to fit the sheet's fixed width instead of being
        // cut off.
        stack.Children.Add(new TextBlock
        {
            Text = L.T("floatbar.transforms.hint"),
            FontSize = 12.5,
            Foreground = Muted,
            TextWrapping = TextWrapping.Wrap,
        });

        // The -10 horizontal margin cancels the 10-pixel left padding each Row adds. Row content
        // then starts at the stack's 14-pixel inset, like the heading, while the row's hover fill
        // reaches 10 pixels further out.
        var rows = new StackPanel { Margin = new Thickness(-10, 0) };
        // There is one row per entry of TransformInfo.All, in that order.
        foreach (var kind in TransformInfo.All)
        {
            // The press closure below captures this per-row copy of the kind.
            var captured = kind;
            // Three columns: the icon at its natural width, the title and tagline taking the
            // remaining width, and the shortcut label with its chevron at the right.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            var glyph = Icons.Glyph(Glyph(kind), 13, Ink, 18);
            glyph.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(glyph);
            var text = new StackPanel { Spacing = 1, Margin = new Thickness(10, 0, 8, 0) };
            text.Children.Add(new TextBlock { Text = TransformInfo.Title(kind), FontSize = 13, FontWeight = FontWeight.Medium, Foreground = Ink });
            text.Children.Add(new TextBlock { Text = TransformInfo.Tagline(kind), FontSize = 12, Foreground = Muted, TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            var keys = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            // Only the first current shortcut for the transform's binding is shown. When none is
            // bound, label is null and the right column holds just the chevron.
            var label = ShortcutBindingInfo.Current(TransformInfo.Binding(kind)).FirstOrDefault()?.DisplayString;
            if (label != null) keys.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Muted });
            keys.Children.Add(Icons.Glyph("\uE76C", 9, Muted, 18));
            Grid.SetColumn(keys, 2);
            row.Children.Add(keys);
            // Pressing hands the row's kind to state.OnBarTransform. When no handler is set, the
            // null-conditional call makes the press do nothing.
            var pressable = Row(row, () => state.OnBarTransform?.Invoke(captured), new Thickness(10, 7));
            // The row holds an icon and several text blocks, so it is given the transform's title
            // as its single accessible name.
            AutomationProperties.SetName(pressable, TransformInfo.Title(kind));
            rows.Children.Add(pressable);
        }
        stack.Children.Add(rows);
        return stack;
    }

    /// <summary>How long to stay away.</summary>
    public static Control Hide(PillState state)
    {
        // Same inset as the transforms sheet, with tighter spacing for the short duration rows.
        var stack = new StackPanel { Spacing = 5, Margin = new Thickness(14, 12) };
        stack.Children.Add(Caption(L.T("floatbar.hide.heading")));
        // Takes the first four entries of BarPresence.HideSeconds and pairs them with labels by
        // position. The labels depend on that array's order, and the array needs at least four
        // entries or the indexing throws.
        var durations = new[]
        {
            (BarPresence.HideSeconds[0], L.T("floatbar.hide.oneMinute")),
            (BarPresence.HideSeconds[1], L.T("floatbar.hide.fiveMinutes")),
            (BarPresence.HideSeconds[2], L.T("floatbar.hide.oneHour")),
            (BarPresence.HideSeconds[3], L.T("floatbar.hide.twelveHours")),
        };
        // Tuple deconstruction gives each row its own seconds and label for the closure below.
        foreach (var (seconds, label) in durations)
        {
            // Pressing passes that row's seconds to state.OnHideBar. With no handler set, nothing
            // happens.
            var pressable = Row(new TextBlock { Text = label, Foreground = Ink, FontSize = 13 }, () => state.OnHideBar?.Invoke(seconds), new Thickness(10, 7));
            // The visible label doubles as the row's accessible name.
            AutomationProperties.SetName(pressable, label);
            stack.Children.Add(pressable);
        }
        return stack;
    }

    /// <summary>What the drawer lists, most recent first, from the history ring — unless a preview
    /// list stands in for it.</summary>
    public static IReadOnlyList<FloatBar.RecentItem> RecentItems() =>
        PreviewItems
        ?? EnvPreviewItems
        ?? FloatBar.RecentItems(HistoryStore.Shared.Entries.Take(50)
            .Select(e => (e.Text, e.CreatedAt, e.AppId, e.Failed)), FloatBar.RecentLimit);

    /// <summary>
    /// Builds one pressable row per recent item, followed by a hairline and a hint. With no items,
    /// it returns only an empty-state message.
    /// </summary>
    public static Control Recent(PillState state)
    {
        // The list is read once, so each row's index below refers to a position in this same
        // snapshot.
        var items = RecentItems();
        var stack = new StackPanel { Margin = new Thickness(8) };
        if (items.Count == 0)
        {
            // Saying so is more useful than a panel that looks broken.
            stack.Children.Add(new TextBlock
            {
                Text = L.T("floatbar.recent.empty"),
                FontSize = 13,
                Foreground = Muted,
                Margin = new Thickness(10, 8),
            });
            // Returning here skips the hairline and hint, which would make no sense beneath an
            // empty list.
            return stack;
        }

        // Taking the time once means every row's age is measured against the same moment.
        var now = DateTimeOffset.Now;
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // A C# for loop shares a single variable i across iterations. A closure that captured
            // i would see items.Count once the loop ends, so each row gets its own copy.
            var index = i;
            var detail = new StackPanel { Spacing = 2 };
            // Multi-line text is flattened and then trimmed with an ellipsis, so each entry takes
            // exactly one line.
            detail.Children.Add(new TextBlock
            {
                Text = OneLine(item.Text),
                FontSize = 13.5,
                Foreground = Ink,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
            });
            var meta = new TextBlock
            {
                Text = Meta(item, now),
                FontSize = 12,
                Foreground = Muted,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A translated entry puts the badge in a second auto-width column right after the meta
            // text. Any other entry adds the meta line on its own.
            if (IsTranslated(item))
            {
                var metaRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto") };
                metaRow.Children.Add(meta);
                var badge = TranslateViews.Badge(10.5);
                badge.Margin = new Thickness(6, 0, 0, 0);
                // PageKit.Column places the badge in column 1 of the meta row.
                metaRow.Children.Add(PageKit.Column(badge, 1));
                detail.Children.Add(metaRow);
            }
            else
            {
                detail.Children.Add(meta);
            }
            // Pressing calls state.PasteFromBar with 1 and the row's position in this list.
            stack.Children.Add(Row(detail, () => state.PasteFromBar(1, index), new Thickness(10, 6)));
        }
        // Say where the rest live.
        stack.Children.Add(new Border { Height = 1, Background = PillBrushes.Hairline, Margin = new Thickness(0, 4, 0, 0) });
        // The closing hint is trimmed to one line, so the sheet's height depends only on the
        // number of rows.
        stack.Children.Add(new TextBlock
        {
            Text = L.T("floatbar.recent.hint"),
            FontSize = 12,
            Foreground = Muted,
            Margin = new Thickness(10, 8, 10, 4),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        return stack;
    }

    /// <summary>Whether the history entry behind a Recent row is a translation, whatever its shape —
    /// the flag is what makes the row wear the badge, not the text.</summary>
    private static bool IsTranslated(FloatBar.RecentItem item) =>
        HistoryStore.Shared.Entries.FirstOrDefault(e => e.CreatedAt == item.CreatedAt && e.Text == item.Text) is { IsTranslated: true };

    /// <summary>
    /// ReplaceLineEndings turns every newline sequence, such as CRLF or LF, into a space, and Trim
    /// then removes the outer whitespace. For example, "Hi\r\nthere\n" becomes "Hi there".
    /// </summary>
    private static string OneLine(string text) => text.ReplaceLineEndings(" ").Trim();

    /// <summary>The row's second line: how long ago, what it went to. Coarse steps — a row refreshing
    /// every second says nothing more and reads as activity (state changes slowly).</summary>
    private static string Meta(FloatBar.RecentItem item, DateTimeOffset now)
    {
        // The age picks one unit, and the cast to long truncates. 90 seconds gives 1 minute, 90
        // minutes gives 1 hour, and 30 hours gives 1 day. A CreatedAt in the future gives a
        // negative age, which is under 60 seconds and so reads as just now.
        var age = now - item.CreatedAt;
        string when;
        if (age.TotalSeconds < 60) when = L.T("floatbar.recent.justNow");
        else if (age.TotalMinutes < 60) when = L.T("win.floatbar.recent.minutes %lld", (long)age.TotalMinutes);
        else if (age.TotalHours < 24) when = L.T("win.floatbar.recent.hours %lld", (long)age.TotalHours);
        else when = L.T("win.floatbar.recent.days %lld", (long)age.TotalDays);
        // A null or empty AppId leaves only the time. Otherwise the time is combined with the
        // app's display name through the meta format.
        return string.IsNullOrEmpty(item.AppId) ? when : L.T("floatbar.recent.meta %@ %@", when, AppIds.DisplayName(item.AppId));
    }

    /// <summary>
    /// Every pressable row in these sheets goes through here. It gets a radius-9 PressableBorder
    /// with the given padding, and the role defaults to a button unless the caller passes a radio
    /// button or check box.
    /// </summary>
    private static PressableBorder Row(Control content, Action action, Thickness padding, PressRole role = PressRole.Button)
    {
        // The clear fill keeps the hit-test surface the whole bounds, since the background is what
        // makes a Border hit-testable.
        var border = new PressableBorder
        {
            Role = role,
            Padding = padding,
            CornerRadius = new CornerRadius(9),
            Child = content,
        };
        FrameKit.Pressable(border, action, Brushes.Transparent, PillBrushes.HoverFill);
        // Rows cannot take keyboard focus, so tabbing does not stop on each one.
        border.Focusable = false;
        return border;
    }

    /// <summary>The settings that move between dictations, inside the Settings sheet. Every control
    /// here writes through <see cref="NorneVik.Core.Settings"/>: the tone strip, the cleanup level,
    /// the microphone, the languages, the shortcuts, coaching and the bar's position.</summary>
    public static Control QuickSettings(PillState state, Action rebuild)
    {
        // As with Transforms, the callback is stored so that presses in this sheet can redraw it.
        _rebuild = rebuild;
        Watch();

        // This snapshot only decides what is shown as selected. Each press handler reads and
        // writes Settings.Shared again, so it acts on whatever is current at that moment.
        var settings = Settings.Shared;
        var app = state.BarApp;
        // With no bar app, the tone strip uses the Other category and the heading uses the
        // fallback name.
        var category = app?.Category ?? StyleCategory.Other;
        var appName = app?.Name ?? L.T("floatbar.app.fallbackName");

        var stack = new StackPanel { Spacing = 11, Margin = new Thickness(14, 12) };

        // "In Slack". Truncated for an app whose name no one would type.
        stack.Children.Add(new TextBlock
        {
            Text = L.T("floatbar.app.in %@", appName).ToUpper(L.Culture),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 0.4,
            Foreground = Muted,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        var tones = new StackPanel { Spacing = 5 };
        tones.Children.Add(Caption(L.T("floatbar.app.tone")));
        // One segment per style choice for this category, marked on where it equals the saved
        // style. Choosing builds a new Styles value with only this category changed and assigns
        // the whole value back, so the property setter runs.
        tones.Children.Add(Segments(StyleInfo.Choices(category).Select(c =>
            (StyleInfo.TagTitle(c), c == settings.Styles[category],
                (Action)(() => Settings.Shared.Styles = Settings.Shared.Styles.With(category, c)))).ToArray()));
        stack.Children.Add(tones);

        var cleanup = new StackPanel { Spacing = 5 };
        cleanup.Children.Add(Caption(L.T("floatbar.app.cleanup")));
        // One segment per formatting level, marked on where it equals the current level. Choosing
        // assigns that level directly.
        cleanup.Children.Add(Segments(FormattingLevelInfo.All.Select(level =>
            (FormattingLevelInfo.Title(level), level == settings.Formatting,
                (Action)(() => Settings.Shared.Formatting = level))).ToArray()));
        // The blurb describes the level that was current at build time. After a choice, Refresh
        // rebuilds the sheet so the blurb follows.
        cleanup.Children.Add(new TextBlock
        {
            Text = FormattingLevelInfo.Blurb(settings.Formatting),
            FontSize = 12,
            Foreground = Muted,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        stack.Children.Add(cleanup);

        stack.Children.Add(new Border { Height = 1, Background = PillBrushes.Hairline });

        // The dependent settings rows — microphone, languages, shortcuts: one disclosure at a time,
        // each expanding in place into its own control.
        var rows = new StackPanel { Margin = new Thickness(-10, 0) };
        // Each drawer is added right after its row, and only when _drawer names it, so at most one
        // drawer is open. DrawerRow reads the same field to turn its chevron.
        rows.Children.Add(DrawerRow(L.T("floatbar.app.microphone"), MicSummary(), Drawer.Mic));
        if (_drawer == Drawer.Mic) rows.Children.Add(MicDrawer());
        rows.Children.Add(DrawerRow(L.T("floatbar.app.languages"), LanguageSummary(), Drawer.Languages));
        if (_drawer == Drawer.Languages) rows.Children.Add(LanguageDrawer());
        // The summary shows the first dictation shortcut, or the not-set text when there is none.
        rows.Children.Add(DrawerRow(L.T("floatbar.app.shortcuts"),
            settings.Dictation.FirstOrDefault()?.DisplayString ?? L.T("shortcuts.recorder.notSet"), Drawer.Shortcuts));
        if (_drawer == Drawer.Shortcuts) rows.Children.Add(ShortcutDrawer());
        // The toggle flips the current Settings value at press time rather than the build-time
        // snapshot.
        rows.Children.Add(SwitchRow(L.T("floatbar.app.coaching"), settings.Coaching,
            () => Settings.Shared.Coaching = !Settings.Shared.Coaching));
        var positionRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(10, 6) };
        var poslabel = new TextBlock { Text = L.T("floatbar.app.position"), FontSize = 13, Foreground = Ink };
        poslabel.VerticalAlignment = VerticalAlignment.Center;
        positionRow.Children.Add(poslabel);
        // The compact position picker sits in the right column, and its label takes the remaining
        // width.
        var posStrip = new BarPositionPicker(compact: true);
        Grid.SetColumn(posStrip, 1);
        positionRow.Children.Add(posStrip);
        rows.Children.Add(positionRow);
        stack.Children.Add(rows);
        return stack;
    }

    /// <summary>One seam — the two arrive on different ticks (<see cref="MicrophoneSelection"/>,
    /// <see cref="ShortcutCapture"/>), and a drawer that misses one goes on showing what just
    /// changed out from under it.</summary>
    private static void Watch()
    {
        // This guard attaches the handlers only once. They are never detached, so they stay
        // attached afterwards. After Closing clears _rebuild, each Recompose they trigger finds
        // nothing to run.
        if (_watching) return;
        _watching = true;
        MicrophoneSelection.Shared.PropertyChanged += (_, _) => Recompose();
        ShortcutCapture.Shared.PropertyChanged += (_, _) => Recompose();
    }

    /// <summary>
    /// Posting queues the rebuild on the UI thread to run after the current press handler returns,
    /// instead of replacing the tree while the pressed control is still being handled.
    /// </summary>
    private static void Refresh() =>
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() => _rebuild?.Invoke());

    /// <summary>
    /// The bold label above a segment strip or the hide list.
    /// </summary>
    private static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontSize = 12.5,
        FontWeight = FontWeight.SemiBold,
        Foreground = Ink,
    };

    /// <summary>A strip of choices of which exactly one is on at a time — one radio group.</summary>
    private static Control Segments(IReadOnlyList<(string Title, bool On, Action Choose)> options)
    {
        // Each option gets a star column, so all segments share the width equally with 2 pixels
        // between them.
        var row = new Grid { ColumnSpacing = 2 };
        for (var i = 0; i < options.Count; i++)
        {
            var (title, on, choose) = options[i];
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // The chosen segment gets a surface fill, a shadow and semibold text, and the others
            // stay transparent. IsChecked, together with the radio-button role, reports which one
            // is chosen.
            var swatch = new PressableBorder
            {
                Role = PressRole.RadioButton,
                IsChecked = on,
                Height = 24,
                CornerRadius = new CornerRadius(12),
                Background = on ? Palette.Surface : Brushes.Transparent,
                BoxShadow = !on ? default : BoxShadows.Parse("0 0.5 1.5 0 #1F000000"),
                Child = new TextBlock
                {
                    Text = title,
                    FontSize = 11.5,
                    FontWeight = on ? FontWeight.SemiBold : FontWeight.Medium,
                    Foreground = on ? Ink : KeyInk,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // Runs the option's action and then redraws, so the strip moves its highlight to the
            // new choice.
            FrameKit.Pressable(swatch, () => { choose(); Refresh(); }, null, null, title);
            swatch.Focusable = false;
            Grid.SetColumn(swatch, i);
            row.Children.Add(swatch);
        }
        // The track has 2 pixels of padding around 24-pixel segments, so it stands 28 pixels tall.
        // Its radius of 14 minus that padding matches the segments' radius of 12, so the corners
        // stay concentric.
        return new Border
        {
            Padding = new Thickness(2),
            CornerRadius = new CornerRadius(Corner),
            Background = Track,
            Child = row,
        };
    }

    /// <summary>A row that is one switch.</summary>
    private static Control SwitchRow(string title, bool on, Action toggle)
    {
        // The label takes the remaining width, and the drawn switch sits in the right column.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var label = new TextBlock { Text = title, FontSize = 13, Foreground = Ink };
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        // A 14-pixel thumb with a 2-pixel margin exactly fills the 18-pixel pill height, and
        // radius 7 makes it round. Right alignment draws the switch as on, and left alignment as
        // off.
        var thumb = new Border
        {
            Width = Corner,
            Height = Corner,
            CornerRadius = new CornerRadius(7),
            Background = Brushes.White,
            BoxShadow = BoxShadows.Parse("0 1 1 0 #40000000"),
            Margin = new Thickness(2),
            HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The pill is filled with the primary color when on, or the muted switch-off brush when
        // off.
        var pill = new Border
        {
            Width = 30,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            Background = on ? Palette.Primary : SwitchOff,
            Child = thumb,
        };
        Grid.SetColumn(pill, 1);
        row.Children.Add(pill);
        // The row is one switch and says so once; the pill above is drawing, not a second
        // control to tab to.
        var pressable = Row(row, () => { toggle(); Refresh(); }, new Thickness(10, 7), PressRole.CheckBox);
        // Together with the check-box role, IsChecked reports the switch state on the row itself.
        pressable.IsChecked = on;
        AutomationProperties.SetName(pressable, title);
        return pressable;
    }


    /// <summary>One row that opens its own control in place.</summary>
    private static Control DrawerRow(string title, string value, Drawer drawer)
    {
        // Whether this drawer is open is decided at build time. The chevron turns 90 degrees when
        // open, and the press handler below uses the same value to decide between closing and
        // opening.
        var open = _drawer == drawer;
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var label = new TextBlock { Text = title, FontSize = 13, Foreground = Ink };
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        var summary = new TextBlock
        {
            Text = value,
            FontSize = 13,
            Foreground = Muted,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
        };
        Grid.SetColumn(summary, 1);
        row.Children.Add(summary);
        var chevron = new TextBlock
        {
            Text = "\uE76C",
            FontFamily = Icons.Font,
            FontSize = 9,
            Foreground = Muted,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new global::Avalonia.Media.RotateTransform(open ? 90 : 0),
        };
        Grid.SetColumn(chevron, 2);
        row.Children.Add(chevron);
        // Pressing an open row sets _drawer to null. Pressing a closed row opens it, which also
        // closes whichever drawer was open before.
        var pressable = Row(row, () =>
        {
            // Leaving the shortcuts drawer first cancels any recording of this sheet's bindings,
            // so capture does not continue after its keycaps disappear.
            if (_drawer == Drawer.Shortcuts) CancelCapture();
            _drawer = open ? null : drawer;
            // A rejection message belongs to the shortcuts drawer and is cleared on every drawer
            // toggle.
            _complaint = null;
            // Opening the microphone's drawer looks the device list over fresh.
            if (_drawer == Drawer.Mic) MicrophoneSelection.Shared.DevicesDidChange();
            Refresh();
        }, new Thickness(10, 7));
        AutomationProperties.SetName(pressable, title);
        return pressable;
    }

    /// <summary>The chosen microphone's name, else the system default's.</summary>
    private static string MicSummary()
    {
        // Falls back in order: the resolved device's name, then the system default's name, then
        // the generic system-default text.
        var microphone = MicrophoneSelection.Shared;
        return microphone.Resolved.Device?.Name
            ?? microphone.SystemDefault?.Name
            ?? L.T("settings.general.microphone.systemDefault");
    }

    private static Control MicDrawer()
    {
        var selection = MicrophoneSelection.Shared;
        var rows = new StackPanel { Margin = new Thickness(10, 0, 0, 4) };
        // The leading null entry is the system-default row. One entry per device Uid from MenuRows
        // follows it.
        var rowsUid = new List<string?> { null };
        rowsUid.AddRange(selection.MenuRows.Select(r => r.Device.Uid));
        foreach (var uid in rowsUid)
        {
            // The null entry shows the default's name when one is known. A Uid uses its menu row's
            // title, and falls back to the raw Uid when no row matches.
            var title = uid is null
                ? selection.SystemDefault is { } def
                    ? L.T("settings.general.microphone.systemDefaultNamed %@", def.Name)
                    : L.T("settings.general.microphone.systemDefault")
                : selection.MenuRows.FirstOrDefault(r => r.Device.Uid == uid) is { } r
                    ? MicrophoneSelection.RowTitle(r)
                    : uid;
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            // The checkmark is hidden with Opacity instead of being removed. Its 20-pixel width
            // stays in every row, so all labels line up.
            var check = new TextBlock
            {
                Text = "\uE73E",
                FontFamily = Icons.Font,
                FontSize = 10,
                Foreground = Palette.Primary,
                Width = 20,
                Opacity = selection.TickedUid == uid ? 1 : 0,
                VerticalAlignment = VerticalAlignment.Center,
            };
            row.Children.Add(check);
            var label = new TextBlock
            {
                Text = title,
                FontSize = 13,
                Foreground = Ink,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(label, 1);
            row.Children.Add(label);
            var captured = uid;
            rows.Children.Add(Row(row, () =>
            {
                // Choosing null selects the system-default row, and the redraw moves the checkmark
                // to the chosen row.
                selection.Choose(captured);
                Refresh();
            }, new Thickness(10, 6), PressRole.RadioButton));
        }
        return rows;
    }

    private static string LanguageSummary()
    {
        var preferred = Settings.Shared.PreferredLanguages;
        // With no preferred languages the summary reads as automatic. Otherwise it joins the names
        // in their stored order with " + ".
        return preferred.Count == 0
            ? L.T("floatbar.app.languages.auto")
            : string.Join(" + ", preferred.Select(DictationLanguage.NameFor));
    }

    /// <summary>Common-first list: the common languages lead, any other code you hold
    /// sorts after so a saved set never reads as missing its own entries.</summary>
    private static readonly string[] CommonLanguages = { "en", "zh-cn", "ja", "es", "ko", "fr" };

    private static readonly IBrush ChipOff = Palette.DynamicAlpha(0x1F2F24u, 0.06, 0xFFFFFFu, 0.08);
    private static readonly IBrush ChipRing = Palette.DynamicAlpha(0x2F7042u, 0.35, 0x7FB98Fu, 0.45);

    private static Control LanguageDrawer()
    {
        var preferred = Settings.Shared.PreferredLanguages;
        // Full means the count has reached MaximumPreferred. Unselected chips are then dimmed, and
        // the limit note is shown.
        var full = preferred.Count >= DictationLanguage.MaximumPreferred;
        // The common codes come first, then any preferred code outside them in stored order. For
        // example, a preferred list of ["de", "en"] gives en, zh-cn, ja, es, ko, fr, de.
        var codes = CommonLanguages.Concat(preferred.Where(c => !CommonLanguages.Contains(c))).ToArray();
        var wrap = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
        foreach (var code in codes)
        {
            // The rank is the code's position in the preferred list and is shown 1-based on the
            // chip. With ["de", "en"], the en chip shows 2 and the de chip shows 1.
            var rank = preferred.ToList().IndexOf(code);
            var on = rank >= 0;
            // Disabled only changes how the chip looks. The press handler checks the limit again
            // on its own.
            var disabled = !on && full;
            var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            if (on)
                label.Children.Add(new TextBlock { Text = (rank + 1).ToString(L.Culture), FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center });
            label.Children.Add(new TextBlock { Text = DictationLanguage.NameFor(code), FontSize = 12.5, Foreground = Ink, FontWeight = on ? FontWeight.SemiBold : FontWeight.Regular });
            // A selected chip gets a surface fill, a ring and a shadow, and an unselected one gets
            // the plain chip fill with no border.
            var chip = new PressableBorder
            {
                Role = PressRole.CheckBox,
                IsChecked = on,
                Padding = new Thickness(10, 4),
                CornerRadius = new CornerRadius(12),
                Background = on ? Palette.Surface : ChipOff,
                BorderBrush = on ? ChipRing : Brushes.Transparent,
                BorderThickness = new Thickness(on ? 1 : 0),
                BoxShadow = !on ? default : BoxShadows.Parse("0 0.5 1 0 #24000000"),
                Opacity = disabled ? 0.45 : 1,
                Child = label,
            };
            var captured = code;
            FrameKit.Pressable(chip, () =>
            {
                // Reads the current list at press time and toggles the code in it. Removing always
                // works. Adding only works below the maximum, and otherwise the handler returns
                // without writing or redrawing.
                var now = Settings.Shared.PreferredLanguages.ToList();
                if (now.Contains(captured)) now.Remove(captured);
                else if (now.Count < DictationLanguage.MaximumPreferred) now.Add(captured);
                else return;
                // A new list is assigned rather than the existing one being changed, so the
                // settings setter runs.
                Settings.Shared.PreferredLanguages = now;
                Refresh();
            }, null, null, DictationLanguage.NameFor(code));
            chip.Focusable = false;
            wrap.Children.Add(chip);
        }
        var panel = new StackPanel { Spacing = 6, Margin = new Thickness(10, 2, 10, 8) };
        panel.Children.Add(wrap);
        // The note appears only while the list is full, which is when unselected chips stop
        // accepting presses.
        if (full)
            panel.Children.Add(new TextBlock { Text = L.T("language.add.limit %lld", 3L), FontSize = 11.5, Foreground = Muted });
        return panel;
    }

    /// <summary>The dictation gestures, each beside its <c>Keycap</c>.</summary>
    private static Control ShortcutDrawer()
    {
        var capture = ShortcutCapture.Shared;
        var rows = new StackPanel { Spacing = 2, Margin = new Thickness(10, 2, 10, 6) };
        // One row per dictation gesture, each with its name at the left and its keycap at the
        // right.
        foreach (var binding in Gestures)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 4) };
            var name = new TextBlock { Text = ShortcutBindingInfo.Title(binding), FontSize = 13, Foreground = Ink };
            name.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(name);
            var key = Keycap(binding, capture);
            Grid.SetColumn(key, 1);
            row.Children.Add(key);
            rows.Children.Add(row);
        }
        // This sheet's own rejection message takes precedence over the capture's. Either one is
        // shown in the danger color, and with neither the muted hint is shown.
        var complaint = _complaint ?? capture.Rejection;
        rows.Children.Add(new TextBlock
        {
            Text = complaint ?? L.T("floatbar.app.shortcuts.hint"),
            FontSize = 11.5,
            Foreground = complaint == null ? Muted : Palette.Danger,
            TextWrapping = TextWrapping.Wrap,
        });
        return rows;
    }

    /// <summary>
    /// The dictation gestures shown in the shortcuts drawer. Recordable also includes them when
    /// deciding which recordings to cancel.
    /// </summary>
    private static readonly ShortcutBinding[] Gestures =
    {
        ShortcutBinding.Dictation, ShortcutBinding.HandsFree, ShortcutBinding.PasteAgain,
    };

    private static readonly IBrush KeyInk = Palette.Dynamic(0x3F4741u, 0xD5DBD6u);
    private static readonly IBrush Track = Palette.DynamicAlpha(0x1F2F24u, 0.07, 0xFFFFFFu, 0.10);
    /// <summary>
    /// These two brushes style a keycap while it is recording. KeyInk, KeyBorder and Surface style
    /// it at rest.
    /// </summary>
    private static readonly IBrush KeyRecording = Palette.DynamicAlpha(0x2F7042u, 0.10, 0x7FB98Fu, 0.16);
    private static readonly IBrush KeyBorder = Palette.DynamicAlpha(0x1F2F24u, 0.18, 0xFFFFFFu, 0.22);
    private static readonly IBrush KeyBorderRecording = Palette.DynamicAlpha(0x2F7042u, 0.55, 0x7FB98Fu, 0.60);
    private static readonly IBrush SwitchOff = Palette.DynamicAlpha(0x1F2F24u, 0.18, 0xFFFFFFu, 0.22);

    /// <summary>The key beside its binding — click, press the combination,
    /// and the recorded shortcut is assigned; click again to leave recording.</summary>
    private static Control Keycap(ShortcutBinding binding, ShortcutCapture capture)
    {
        // The keycap works on field index 0 of its binding, the same index that Assign and
        // CancelCapture use.
        var field = ShortcutBindingInfo.Field(binding, 0);
        // The keycap counts as recording only while the capture's active field is exactly this
        // binding's field.
        var recording = capture.ActiveField == field;
        var label = recording ? L.T("shortcuts.recorder.recording") : ShortcutBindingInfo.Current(binding).FirstOrDefault()?.DisplayString ?? L.T("shortcuts.recorder.notSet");
        // At rest, a 2-pixel bottom border gives the key some depth. While recording, the keycap
        // switches to an even 1-pixel border, the recording fill and the primary-colored label.
        var pressable = new PressableBorder
        {
            MinWidth = 88,
            Padding = new Thickness(8, 2, 8, 3),
            CornerRadius = new CornerRadius(6),
            Background = recording ? KeyRecording : Palette.Surface,
            BorderBrush = recording ? KeyBorderRecording : KeyBorder,
            BorderThickness = recording ? new Thickness(1) : new Thickness(1, 1, 1, 2),
            Child = new TextBlock
            {
                Text = label,
                FontSize = 12,
                FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
                Foreground = recording ? Palette.Primary : KeyInk,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
        };
        FrameKit.Pressable(pressable, () =>
        {
            // Pressing the keycap that is recording cancels the capture. Pressing any other keycap
            // clears the old rejection and starts capture on its field.
            if (capture.ActiveField == field)
            {
                capture.Cancel();
            }
            else
            {
                _complaint = null;
                // When a combination is recorded, Assign's result is kept as the rejection text
                // and the sheet redraws to show it.
                capture.Begin(field, recorded =>
                {
                    _complaint = ShortcutBindingInfo.Assign(binding, recorded, 0);
                    Refresh();
                });
            }
            // This redraw runs on both branches, so the label switches to the recording text or
            // back to the bound shortcut straight away.
            Refresh();
        }, null, null, ShortcutBindingInfo.Title(binding));
        pressable.Focusable = false;
        return pressable;
    }


    /// <summary>Recompose live — a device change, or the capture ending, redraws the open sheet.</summary>
    internal static void Recompose() => global::Avalonia.Threading.Dispatcher.UIThread.Post(() => _rebuild?.Invoke());

    /// <summary>A list that stands in for the history when set.</summary>
    public static IReadOnlyList<NorneVik.Core.FloatBar.RecentItem>? PreviewItems = null;
    private static readonly IReadOnlyList<NorneVik.Core.FloatBar.RecentItem>? EnvPreviewItems = null;

    /// <summary>Which dependent-settings drawer is open (mic/languages/shortcuts inside this
    /// sheet). Starts closed.</summary>
    private static Drawer? _drawer;
    /// <summary>
    /// The three drawers that can open in place in the settings sheet.
    /// </summary>
    private enum Drawer { Mic, Languages, Shortcuts }

    /// <summary>
    /// Set by Transforms and QuickSettings and cleared by Closing. While it is null, Refresh and
    /// Recompose posts run nothing.
    /// </summary>
    private static Action? _rebuild;

    /// <summary>Why the last shortcut assignment was rejected, until the next attempt
    /// (<see cref="ShortcutBindingInfo.Assign"/> says, passed through verbatim) — the row's own
    /// echo below the keycaps.</summary>
    private static string? _complaint;

    /// <summary>Whether the drawers watch the seams — once, for the sheet's life.</summary>
    private static bool _watching;

    /// <summary>Closing discards the open drawer, any complaint and any recording in progress, so a
    /// sheet reopens clean.</summary>
    public static void Closing(Border sheet)
    {
        // Because the posted lambdas read _rebuild only when they run, clearing it here also turns
        // any rebuild still queued into a no-op.
        _rebuild = null;
        _drawer = null;
        _complaint = null;
        // Ends any recording of this sheet's bindings, so a reopened sheet shows no keycap stuck
        // recording.
        CancelCapture();
    }

    /// <summary>Every binding this sheet can record.</summary>
    private static IEnumerable<ShortcutBinding> Recordable =>
        Gestures.Concat(TransformInfo.All.Select(TransformInfo.Binding));

    /// <summary>Every capture, one path — the sheet closing and a drawer closing both cancel a
    /// recording of one of this sheet's bindings.</summary>
    private static void CancelCapture()
    {
        // Cancels only when the active field is field 0 of a gesture or transform binding. A
        // capture of any other field is left running.
        if (ShortcutCapture.Shared.ActiveField is { } recording &&
            Recordable.Any(g => ShortcutBindingInfo.Field(g, 0) == recording))
            ShortcutCapture.Shared.Cancel();
    }
}
