/*
 * Builds the onboarding visuals: a small two-bubble sketch, a spoken-language picker screen and a
 * data-handling screen, all in Avalonia. Both screens derive from SplitScreenBase. Each
 * constructor registers a Watch on settings properties and then calls Rebuild, whose Build
 * override assembles a header column and some art and passes them to Split. The language screen
 * reads its pick from Settings.Shared.OnboardingProfile.Languages, where a null list means nothing
 * is picked. Clicking a row writes the toggled list back through UpdateProfile. The same TextBox
 * and ScrollViewer instances are moved into each rebuilt layout, so typing refills only the row
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// A small drawing: a greeting bubble, an English bubble and a dashed arrow between them.
/// </summary>
public sealed class TranslationSketch : Canvas
{
    /// <summary>
    /// Outline and text colour shared by both bubbles and by the connector of an unpicked sketch.
    /// </summary>
    private static readonly IBrush Line = OB.Hex(0x3A3F3B, 1.0);

    /// <summary>
    /// Falls back to an ellipsis when the flow's TranslateSample is null, so the result is never
    /// null.
    /// </summary>
    public static string LikelyGreeting =>
        NorneVik.Core.OnboardingFlow.Shared.TranslateSample?.Greeting ?? "…";

    /// <summary>
    /// The picked flag changes only colours: a warm fill on the greeting bubble, a slate tint and
    /// slate text on the English bubble, and a slate connector. The geometry is the same either
    /// way.
    /// </summary>
    public TranslationSketch(bool picked, string greeting)
    {
        Width = 180;
        Height = 131;
        // A figure: it must never intercept the pointer.
        IsHitTestVisible = false;
        // Greetings longer than six characters start at 13 points instead of 19, so a seven-letter
        // greeting gets 13pt. The DownOnly Viewbox then shrinks anything still wider than 66, but
        // never enlarges short text.
        var greetingBubble = Bubble(78, 50,
            fill: picked ? OB.Hex(0xF6E7C8, 1) : OB.White,
            tailLeft: true,
            text: new Viewbox
            {
                Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
                MaxWidth = 66,
                Child = new TextBlock
                {
                    Text = greeting,
                    FontSize = greeting.Length > 6 ? 13 : 19, FontWeight = FontWeight.Medium,
                    Foreground = Line,
                },
            },
            x: 7, y: 20.5, angle: -5);
        // Placed lower right and tilted the other way (4° against −5°), with its tail on the right
        // side.
        var englishBubble = Bubble(86, 50,
            fill: picked ? OB.SlateTint : OB.White,
            tailLeft: false,
            text: new TextBlock
            {
                Text = "Hello",
                FontFamily = OB.Serif, FontStyle = FontStyle.Italic,
                FontSize = 20,
                Foreground = picked ? OB.Slate : Line,
            },
            x: 89, y: 66.5, angle: 4);
        // The bubbles are added before the connector paths, so the dashed line and arrowhead are
        // drawn on top of them.
        Children.Add(greetingBubble);
        Children.Add(englishBubble);

        // The dashed connector between them and its arrowhead.
        var stroke = picked ? OB.Slate : Line;
        // A quadratic curve in canvas coordinates that starts at (70,52), bows towards control
        // point (96,48) and ends at (104,76).
        Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M 70,52 Q 96,48 104,76"),
            Stroke = stroke, Opacity = 0.8, StrokeThickness = 1.6,
            StrokeLineCap = PenLineCap.Round,
            StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 2.2, 2.2 },
        });
        // An open chevron whose middle point (104,77) sits at the curve's end, so its two strokes
        // read as the arrowhead.
        Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M 97,72 L 104,77 L 106,68"),
            Stroke = stroke, Opacity = 0.8, StrokeThickness = 1.6,
            StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
        });
    }

    /// <summary>An 11-point-radius bubble, its tail a bordered triangle dropping from the bottom edge
    /// on the side given by <paramref name="tailLeft"/>, the text centred above it (so it tilts
    /// with the figure).</summary>
    private static Control Bubble(double w, double h, IBrush fill, bool tailLeft, Control text,
        double x, double y, double angle)
    {
        // The body's bottom edge sits 10 above the panel's bottom, leaving that strip for the
        // tail; with h = 50 the body is 40 tall.
        var tailY = h - 10;
        // The tail is centred 16 in from the chosen side.
        var tailX = tailLeft ? 16d : w - 16;
        // d mirrors the tail. For a left tail d = -1 and tailX = 16, so the tail runs (23,39.5) →
        // (14,50) → (10,39.5). For a right tail with w = 86 it runs (63,39.5) → (72,50) →
        // (76,39.5).
        var d = tailLeft ? -1 : 1;
        // Path text for a clockwise rounded rectangle with 11-unit corner arcs, followed by a
        // separate open tail figure whose ends sit 0.5 inside the body edge. Invariant formatting
        // keeps '.' as the decimal separator, which Geometry.Parse needs; under a comma-decimal
        // culture, 39.5 would print as 39,5 and read as two numbers.
        var data =
            FormattableString.Invariant($"M {11},0 H {w - 11} A {11},{11} 0 0 1 {w},{11} V {tailY - 11} A {11},{11} 0 0 1 {w - 11},{tailY} ")
          + FormattableString.Invariant($"H {11} A {11},{11} 0 0 1 0,{tailY - 11} V {11} A {11},{11} 0 0 1 {11},0 Z ")
          + FormattableString.Invariant($"M {tailX - 7 * d},{tailY - 0.5} L {tailX + 2 * d},{h} L {tailX + 6 * d},{tailY - 0.5}");
        // One path carries both figures, so the body and the tail share the same fill and the same
        // 1.7 outline.
        var body = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(data),
            Fill = fill, Stroke = Line, StrokeThickness = 1.7,
            StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
        };
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;
        // The 13 bottom margin centres the text in the 37 units above the tail strip rather than
        // in the whole 50-unit panel.
        text.Margin = new Thickness(0, 0, 0, 13);
        // The panel is sized exactly w × h, so the path coordinates and the rotation centre both
        // match the bubble's own box.
        var bubble = new Panel { Width = w, Height = h };
        bubble.Children.Add(body);
        bubble.Children.Add(text);
        // rotate() from its own centre, so the figure tilts in place.
        bubble.RenderTransform = new RotateTransform(angle);
        // The Canvas offsets place the unrotated box; the rotation is then applied around its
        // centre.
        Canvas.SetLeft(bubble, x);
        Canvas.SetTop(bubble, y);
        return bubble;
    }
}

/// <summary>
/// Onboarding step where languages are picked in order from a searchable list. The order matters:
/// the first pick is tagged in its row and named in the footnote.
/// </summary>
public sealed class LanguagesScreen : SplitScreenBase
{
    /// <summary>
    /// Fixed height of the scrolling list; about six 38-unit rows fit before it scrolls.
    /// </summary>
    public const double ListHeight = 236;

    /// <summary>
    /// Created once and moved into each rebuilt header, so text typed into it survives a rebuild.
    /// </summary>
    private readonly TextBox _search;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Holds the language rows; FillRows clears and refills it in place.
    /// </summary>
    private readonly StackPanel _rows = new();
    /// <summary>
    /// Both fields are reassigned on each Build to the controls of the latest layout.
    /// </summary>
    private TextBlock? _footnote;
    private Pressable? _continue;

    public LanguagesScreen(bool animated = true) : base(animated)
    {
        _search = new TextBox
        {
            Watermark = L.T("onboarding.languages.search"),
            FontSize = 14,
            Height = 38, Padding = new Thickness(12, 9),
            CornerRadius = new CornerRadius(9),
            Background = OB.White, BorderBrush = OB.ChipLine, BorderThickness = new Thickness(1),
            Foreground = OB.Ink, VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10),
        };
        AutomationProperties.SetName(_search, L.T("onboarding.languages.search"));
        _search.TextChanged += (_, _) => FillRows();
        _scroll = new ScrollViewer
        {
            Height = ListHeight,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = _rows,
        };
        // Rebuilds whenever the onboarding profile changes.
        Watch(Settings.Shared, nameof(Settings.OnboardingProfile));
        // Runs Build once, so the screen has content before any setting changes.
        Rebuild();
    }

    /// <summary>
    /// Init-only hook that presets the search text and refills the rows for that query straight
    /// away.
    /// </summary>
    public string PreviewQuery { init { _search.Text = value; FillRows(); } }

    /// <summary>The current pick, empty when nothing is picked.</summary>
    private static IReadOnlyList<string> Picked =>
        Settings.Shared.OnboardingProfile.Languages ?? Array.Empty<string>();

    protected override Control Build()
    {
        // Reused across rebuilds, so the search box and the list leave their old parents first.
        if (_search.Parent is Panel oldHost) oldHost.Children.Remove(_search);
        // The Border that hosts the list is a Decorator, so clearing its Child frees the
        // ScrollViewer for the new Border below. Avalonia does not let a control take a second
        // parent.
        if (_scroll.Parent is Decorator box) box.Child = null;

        // Read once here, so the footnote, the rows' context, the art and the Split flag in this
        // build all agree on one pick.
        var picked = Picked;
        var header = new StackPanel();
        var heading = ObShapes.SplitHeading(L.T("onboarding.languages.title"),
            L.T("onboarding.languages.subtitle"));
        heading.Margin = new Thickness(0, 0, 0, 16);
        header.Children.Add(heading);
        header.Children.Add(_search);
        header.Children.Add(new Border
        {
            // layer-clipped too.
            CornerRadius = new CornerRadius(11), ClipToBounds = true,
            Background = OB.White, BorderBrush = OB.ChipLine, BorderThickness = new Thickness(1),
            Child = _scroll,
        });
        _footnote = OB.Text(Footnote(picked), 12.5, OB.Text3);
        _footnote.Margin = new Thickness(0, 10, 0, 0);
        header.Children.Add(_footnote);
        // The rows are refilled here too, since a rebuild must show the new pick's order numbers
        // and tag.
        FillRows();
        // The last argument is true only when at least one language is picked.
        var split = Split(header, Art(picked), picked.Count > 0);
        // DefaultAction is read only after Split has built the layout.
        _continue = DefaultAction;
        return split;
    }

    /// <summary>The line under the list: English always when nothing is picked,
    /// detection when the pick gives no hint language, and otherwise the line
    /// naming the first language.</summary>
    public static string Footnote(IReadOnlyList<string> picked)
    {
        // An empty pick, including a null Languages list, gives the English-always line.
        if (picked.Count == 0) return L.T("onboarding.languages.englishAlways");
        if (!FitsHints(picked)) return L.T("onboarding.languages.detect");
        // This names picked[0] whenever AppliedLanguages is non-empty, even if picked[0] is not
        // one of the applied languages.
        return L.T("onboarding.languages.first %@",
            NorneVik.Core.OnboardingFlow.LanguageName(picked[0]));
    }

    /// <summary>Would this pick, in order, give the comparative modes at least one hint language?</summary>
    public static bool FitsHints(IReadOnlyList<string> picked) =>
        NorneVik.Core.OnboardingFlow.AppliedLanguages(picked).Count > 0;

    /// <summary>
    /// Rebuilds every row from the current pick and search text, treating a null text as an empty
    /// query. No row control is reused, so each row's state comes from Settings.
    /// </summary>
    private void FillRows()
    {
        var picked = Picked;
        _rows.Children.Clear();
        // Without animation only the first eight rows are shown.
        var rendered = Animated
            ? SpokenLanguageList.Rows(picked, _search.Text ?? "", NorneVik.Core.OnboardingFlow.SystemCulture)
            : SpokenLanguageList.Rows(picked, _search.Text ?? "",
                NorneVik.Core.OnboardingFlow.SystemCulture).Take(8);
        foreach (var item in rendered)
            _rows.Children.Add(Row(item, picked));
    }

    private Control Row(SpokenLanguageList.Item item, IReadOnlyList<string> picked)
    {
        // slot is the code's position in the pick, or -1 when absent. With the pick [sv, nb], the
        // nb row gets slot 1 and its pip shows 2.
        var slot = picked.ToList().IndexOf(item.Code);
        var on = slot >= 0;
        var pip = new Border
        {
            Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
            Background = on ? OB.Ink : OB.White,
            BorderBrush = on ? OB.Ink : OB.MarkLine, BorderThickness = new Thickness(1.5),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Only picked rows get a number, formatted with L.Culture.
        if (on)
            pip.Child = new TextBlock
            {
                Text = (slot + 1).ToString(L.Culture), FontSize = 11, FontWeight = FontWeight.Bold,
                Foreground = OB.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        var names = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        names.Inlines!.Add(new Avalonia.Controls.Documents.Run(item.Autonym)
        {
            FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = OB.Ink,
        });
        // The second name is appended only when it differs, so a language whose autonym equals its
        // name appears once.
        if (item.Name != item.Autonym)
            names.Inlines.Add(new Avalonia.Controls.Documents.Run("   " + item.Name)
            { FontSize = 13, Foreground = OB.Text3 });
        Grid.SetColumn(names, 1);
        // Columns: the pip, then the names taking the remaining width and trimmed with an
        // ellipsis, then the optional tag.
        var cell = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12,
        };
        cell.Children.Add(pip);
        cell.Children.Add(names);
        // Only the first pick gets the tag, matching the footnote that names picked[0].
        if (slot == 0)
        {
            var first = new Border
            {
                Padding = new Thickness(8, 3), CornerRadius = new CornerRadius(9),
                Background = OB.GreenTint, VerticalAlignment = VerticalAlignment.Center,
                Child = OB.Text(L.T("onboarding.languages.firstTag"), 11,
                    OB.AccentText, FontWeight.SemiBold, false),
            };
            Grid.SetColumn(first, 2);
            cell.Children.Add(first);
        }
        // Exposed as a check box whose checked state is the membership test above.
        var row = new Pressable
        {
            Role = PressRole.CheckBox, IsChecked = on, Height = 38,
            Padding = new Thickness(14, 0), Child = cell,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            BorderBrush = OB.Hairline, BorderThickness = new Thickness(0, 0, 0, 1),
        };
        // The colour uses the on value captured when the row was built. Picked rows ignore hover;
        // others get a hover tint.
        row.Paint = s => row.Background = on ? OB.Hex(0xE4EEE6, 0.45)
            : (s.Hover ? OB.Hex(0xFAF9F6, 1) : Brushes.Transparent);
        // The row does not change its own look on click; it shows a new state only when the rows
        // are rebuilt.
        row.Click += () => Toggle(item.Code);
        // Assistive technology hears the autonym and the name together when they differ, joined by
        // a comma.
        AutomationProperties.SetName(row, item.Name == item.Autonym ? item.Name : $"{item.Autonym}, {item.Name}");
        return row;
    }

    private void Toggle(string code)
    {
        // An emptied list is stored as null, the same state that Picked reads as nothing picked.
        UpdateProfile(p =>
        {
            var list = Toggled(p.Languages, code);
            return p with { Languages = list.Count == 0 ? null : list };
        });
        Flow.ApplySpokenLanguages();
        // Picked is read after the profile update, so it reflects the toggle just made.
        if (Picked.Count == 0)
        {
            // When the last language is unpicked, the preferred languages are cleared before
            // SeedLanguages runs.
            Settings.Shared.PreferredLanguages = [];
            Flow.SeedLanguages();
        }
    }

    private static Control Art(IReadOnlyList<string> picked)
    {
        // English picks are left out of the tilted stack, and only the first three others are
        // kept, in pick order.
        var translations = picked.Where(c => !NorneVik.Core.OnboardingFlow.IsEnglish(c)).Take(3).ToList();
        var panel = new Panel { Width = 470, Height = 376 };
        panel.Children.Add(OB.Art("ob-firstlang-art", Stretch.Uniform));
        // Up to three non-English picks, the first larger, tilted together;
        // English in serif italic off to the right once anything is picked.
        var stack = new StackPanel
        {
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(30, 96, 0, 0),
            RenderTransform = new RotateTransform(-6),
        };
        // Index 0 gets a larger, heavier and darker style than the rest.
        for (var i = 0; i < translations.Count; i++)
            stack.Children.Add(new TextBlock
            {
                Text = NorneVik.Core.SpokenLanguageList.ItemFor(translations[i]).ShortAutonym,
                FontSize = i == 0 ? 24 : 15,
                FontWeight = i == 0 ? FontWeight.Medium : FontWeight.Normal,
                Foreground = i == 0 ? OB.Text2 : OB.Text3,
            });
        panel.Children.Add(stack);
        // Tested on the whole pick, so an English-only pick shows the English label above an empty
        // stack.
        if (picked.Count > 0)
        {
            var english = new TextBlock
            {
                Text = "English", FontFamily = OB.Serif, FontStyle = FontStyle.Italic,
                FontSize = 26,
                Foreground = OB.Slate,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 82, 10, 0),
                RenderTransform = new RotateTransform(5),
            };
            panel.Children.Add(english);
        }
        // A metric group is pinned at 470 × 376 points, so it cannot fill the pane:
        // the art steps down as one whole unit, never enlarged.
        return new Viewbox
        {
            Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Margin = new Thickness(40, 0),
            Child = panel,
        };
    }
}

/// <summary>
/// Onboarding step that states how history, audio and coaching data are handled, with switches for
/// keeping audio and for coaching.
/// </summary>
public sealed class DataScreen : SplitScreenBase
{
    public DataScreen(bool animated = true) : base(animated)
    {
        // Rebuilds when either toggle changes.
        Watch(Settings.Shared, nameof(Settings.Coaching), nameof(Settings.KeepAudio));
        Rebuild();
    }

    protected override Control Build()
    {
        // The rows read the settings once per build. A switch writes straight to Settings.Shared,
        // and the watch registered in the constructor rebuilds the screen so the rows restyle.
        var s = Settings.Shared;
        var header = new StackPanel();
        header.Children.Add(ObShapes.SplitHeading(L.T("onboarding.data.title"),
            L.T("onboarding.data.noTraining")));
        var rows = new StackPanel { Spacing = 12 };
        // History has no switch; it is a fixed statement whose detail is formatted with
        // HistoryStore.EntryLimit.
        rows.Children.Add(StatementRow(L.T("onboarding.data.history"),
            L.T("win.onboarding.data.history.detail %lld", HistoryStore.EntryLimit)));
        rows.Children.Add(DataRow(L.T("onboarding.data.audio"), OB.Text(
            L.T("win.onboarding.data.audio.kept %lld", HistoryStore.AudioLimit),
            13, OB.Text3), s.KeepAudio, v => s.KeepAudio = v));
        // The detail itself swaps: prose carrying the privacy URL while coaching is on, plain text
        // while it is off.
        rows.Children.Add(DataRow(L.T("onboarding.help.coach"),
            s.Coaching
                ? OB.Prose(L.T("onboarding.data.coach.on %@", Env.PrivacyUrl.ToString()),
                    13, OB.Text3, OB.Accent)
                : OB.Text(L.T("onboarding.data.coach.off"), 13, OB.Text3),
            s.Coaching, v => s.Coaching = v));
        header.Children.Add(rows);
        var footer = OB.Text(L.T("onboarding.data.footer"), 13, OB.Text3);
        footer.Margin = new Thickness(0, 16, 0, 0);
        header.Children.Add(footer);
        // True is passed unconditionally, unlike the language screen, which passes it only when
        // something is picked.
        return Split(header, ObShapes.SplitArt("ob-data-art"), true);
    }

    /// <summary>A title and a detail on a well, with a laptop glyph at the right.</summary>
    private static Control StatementRow(string title, string detail)
    {
        var column = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        column.Children.Add(OB.Text(title, 15, OB.Text2, FontWeight.SemiBold));
        column.Children.Add(OB.Text(detail, 13, OB.Text3));
        var laptop = OB.Glyph("\uE7F8", 17, OB.Accent);
        // A fixed 34-unit width with centred text gives the glyph's Auto column a constant size.
        laptop.Width = 34;
        laptop.TextAlignment = TextAlignment.Center;
        Grid.SetColumn(laptop, 1);
        var box = new Border
        {
            Padding = new Thickness(16, 14), CornerRadius = new CornerRadius(11), Background = OB.Well,
        };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        row.Children.Add(column); row.Children.Add(laptop);
        box.Child = row;
        return box;
    }

    /// <summary>A titled row with its detail and a switch at the right, tinted while on.</summary>
    private static Control DataRow(string title, Control detail, bool on, Action<bool> set)
    {
        var column = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        column.Children.Add(OB.Text(title, 15, OB.Text2, FontWeight.SemiBold));
        column.Children.Add(detail);
        var toggle = OB.Switch(on, set, title);
        Grid.SetColumn(toggle, 1);
        // The tint and border use the on value captured at build time, so flipping the switch
        // changes them only after the rebuild.
        var box = new Border
        {
            Padding = new Thickness(16, 14), CornerRadius = new CornerRadius(11),
            Background = on ? OB.GreenTint : OB.White,
            BorderBrush = on ? OB.Accent : OB.ChipLine, BorderThickness = new Thickness(on ? 1.5 : 1),
        };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        row.Children.Add(column); row.Children.Add(toggle);
        box.Child = row;
        return box;
    }
}
