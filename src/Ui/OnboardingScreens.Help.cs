/*
 * Builds three pieces of the onboarding UI in Avalonia: a coach card showing a tip's
 * before-and-after rewrite, a level screen that places the learner on a six-band strip, and a
 * split screen where dictation, translation and coaching are switched on. LevelScreen may fetch a
 * first score in the background and post its label to Flow.FirstRead on the UI thread. Its Build
 * reads that value to choose the current and next band. Both screens register the properties they
 * depend on with Watch before the first Rebuild. Choices are written straight to Flow or
 * Settings.Shared rather than to local fields.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

public sealed class CoachCardView : Border {
    public CoachCardView(OnboardingTip tip, string context = null, bool compact = false) {
        var body = new StackPanel { Spacing = compact ? 6 : 10 };
        // Gap tips use slate and other tips use the study colour. The same tint is reused for the
        // label, the glyph and the "after" line.
        var tint = tip.IsGap ? OB.Slate : OB.Study;
        // Gap tips get a glyph beside the kind label. Other tips get a single TextBlock whose Run
        // carries a star prefix.
        if (tip.IsGap) {
            var glyph = OB.Glyph("\uE8C1", compact ? 12 : 14, tint);
            var kind = OB.Text(tip.Kind, compact ? 12 : 13.5, tint, FontWeight.SemiBold);
            kind.VerticalAlignment = VerticalAlignment.Center;
            body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { glyph, kind } });
        } else {
            var kind = new TextBlock { FontSize = compact ? 12 : 13.5, FontWeight = FontWeight.SemiBold, Foreground = tint };
            kind.Inlines.Add(new Avalonia.Controls.Documents.Run("✦  " + tip.Kind));
            body.Children.Add(kind);
        }
        body.Children.Add(OB.Text(tip.Headline, compact ? 13.5 : 16, OB.Ink, FontWeight.Bold, true));

        // For non-gap tips the "before" text is faint and struck through, marking it as replaced.
        // Gap tips keep it unstruck in the muted colour.
        var before = OB.Text(tip.Before, compact ? 12 : 13.5, tip.IsGap ? OB.Muted : OB.Faint, FontWeight.Normal, true);
        if (!tip.IsGap) before.TextDecorations = TextDecorations.Strikethrough;
        var after = OB.Text(tip.After, compact ? 13 : 15.5, tint, FontWeight.SemiBold, true);
        body.Children.Add(new StackPanel { Spacing = 2, Children = { before, after } });

        // The context sentence only appears in the full-size card. The highlighted phrase is
        // tip.Target for gap tips, falling back to After when Target is null; for other tips it is
        // Before.
        if (context is { Length: > 0 } && !compact)
            body.Children.Add(ContextLine(context, tip.IsGap ? tip.Target ?? tip.After : tip.Before));

        // Assumes Explanation is non-null; an empty string simply skips the prose block.
        if (tip.Explanation.Length > 0)
            body.Children.Add(CoachProseText.Block(tip.Explanation, compact ? 12.5 : 13.5, OB.Text2));

        // The follow-up pill is added last on every card, compact or not.
        body.Children.Add(new Border {
            Padding = new Thickness(12, compact ? 6 : 9),
            CornerRadius = new CornerRadius(16),
            Background = OB.Well,
            Child = OB.Text(L.T("onboarding.coach.followUp"), compact ? 12 : 13, OB.Faint),
        });

        Padding = new Thickness(compact ? 12 : 18);
        CornerRadius = new CornerRadius(12);
        Background = OB.White;
        BorderBrush = OB.Hairline;
        BorderThickness = new Thickness(1);
        BoxShadow = OB.Shadow(6, 28, 0.07);
        Child = body;
    }

    /// <summary>
    /// Splits the sentence around the first case-insensitive match of before, making the middle run
    /// bold. Example: "We wait for data" with before "WAIT" gives hit 3 and the runs "We ", "wait",
    /// " for data". The bold part keeps the sentence's own casing. An empty before or no match
    /// leaves plain text.
    /// </summary>
    private static TextBlock ContextLine(string sentence, string before) {
        var line = new TextBlock { FontSize = 13, Foreground = OB.Faint, TextWrapping = TextWrapping.Wrap };
        var hit = before.Length > 0 ? sentence.IndexOf(before, System.StringComparison.OrdinalIgnoreCase) : -1;
        if (hit < 0) {
            line.Text = sentence;
            return line;
        }
        line.Inlines.Add(new Avalonia.Controls.Documents.Run(sentence[..hit]));
        line.Inlines.Add(new Avalonia.Controls.Documents.Run(sentence[hit..(hit + before.Length)])
            { FontWeight = FontWeight.Bold, Foreground = OB.Text2 });
        line.Inlines.Add(new Avalonia.Controls.Documents.Run(sentence[(hit + before.Length)..]));
        return line;
    }
}

public sealed class LevelScreen : ObScreen {
    public LevelScreen(bool animated = true) : base(animated) {
        // FirstRead is watched so that a score arriving after OnShown rebuilds the strip and
        // subtitle.
        Watch(Flow, nameof(OnboardingFlow.FirstRead));
        Rebuild();
    }

    /// <summary>
    /// Fetching only runs for animated screens, when no first read exists yet and ProgressScores is
    /// enabled. It tries at most twice: immediately, then after four seconds. The first response
    /// with an Overall value posts its label on the UI thread and stops the loop. Exceptions are
    /// logged, and the loop moves on to the next try. If both tries fail, FirstRead stays null. The
    /// task is not awaited.
    /// </summary>
    protected override void OnShown() {
        if (!Animated || Flow.FirstRead is not null || !Settings.Shared.ProgressScores) return;
        _ = System.Threading.Tasks.Task.Run(async () => {
            foreach (var delay in new[] { 0, 4 }) {
                await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(delay));
                try {
                    var scores = await ServerClient.Shared.FetchScoresAsync();
                    if (scores.Window.Overall is int overall) {
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => { Flow.FirstRead = ScoreBands.Label(overall); });
                        return;
                    }
                } catch (System.Exception ex) {
                    Log.Info("Onboarding", "No first read yet: " + ex.Message);
                }
            }
        });
    }

    /// <summary>
    /// Without a first read the screen assumes B1.
    /// </summary>
    public static string BandFor(string firstRead) => firstRead ?? "B1";
    private static readonly string[] Bands = ["A1", "A2", "B1", "B2", "C1", "C2"];

    /// <summary>
    /// Steps one band up and caps at the top. For example, "B2" is index 3 and gives "C1", while
    /// "C2" is index 5, where Min(6, 5) gives "C2" again. Any string outside the six bands gives
    /// "C1".
    /// </summary>
    public static string NextBand(string band) {
        var i = System.Array.IndexOf(Bands, band);
        return i < 0 ? "C1" : Bands[System.Math.Min(i + 1, Bands.Length - 1)];
    }

    /// <summary>
    /// One comparison column: a small caps caption, the example in italic serif quotes, and a
    /// wrapping note.
    /// </summary>
    private static Control Column(string caption, string example, string note) {
        var quote = new TextBlock {
            Text = "“" + example + "”",
            FontFamily = OB.Serif,
            FontStyle = FontStyle.Italic,
            FontSize = 17,
            Foreground = OB.Ink,
            TextWrapping = TextWrapping.Wrap,
        };
        return new StackPanel { Spacing = 6, Children = {
            OB.Caps(caption, size: 10.5),
            quote,
            OB.Text(note, 13.5, OB.Text3, FontWeight.Normal, true),
        } };
    }

    protected override Control Build() {
        var band = LevelScreen.BandFor(Flow.FirstRead);
        var next = LevelScreen.NextBand(band);
        // The -4 side margins cancel the 4-unit margin on each tile, so the outer tiles line up
        // with the card edges.
        var strip = new UniformGrid { Rows = 1, Margin = new Thickness(-4, 0, -4, 18) };
        foreach (var b in Bands) {
            var picked = b == band;
            // At C2 the next band equals the current band, so no tile is tinted as "next".
            var isNext = b == next && b != band;
            var ink = picked ? OB.White : isNext ? OB.Study : OB.Faint;
            var name = OB.Text(LevelScreen.LevelCopy.Name(b), 11, ink, FontWeight.Normal, true, TextAlignment.Center);
            // A fixed height with at most two lines keeps every tile the same height, whether the
            // localized name wraps or not.
            name.Height = 28;
            name.MaxLines = 2;
            name.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            strip.Children.Add(new Border {
                Margin = new Thickness(4, 0),
                Padding = new Thickness(6, 8),
                CornerRadius = new CornerRadius(9),
                Background = picked ? OB.Study : isNext ? OB.StudyTint : OB.Well,
                Child = new StackPanel { Spacing = 2, Children = { OB.Text(b, 15, ink, FontWeight.Bold, true, TextAlignment.Center), name } },
            });
        }

        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 20, Margin = new Thickness(0, 0, 0, 16) };
        columns.Children.Add(Column(L.T("onboarding.level.soundsLike %@", band), LevelScreen.LevelCopy.Example(band), LevelScreen.LevelCopy.Summary(band)));
        // The second column only appears when there is a higher band, that is, below C2. At C2 the
        // first column sits alone in the left half.
        if (band != next) {
            var added = Column(L.T("onboarding.level.adds %@", next), LevelScreen.LevelCopy.Example(next), LevelScreen.LevelCopy.Summary(next));
            Grid.SetColumn(added, 1);
            columns.Children.Add(added);
        }
        var panel = new StackPanel { Children = { strip, columns,
            OB.Text(L.T("onboarding.level.note"), 12, OB.Muted, FontWeight.Normal, true)
        } };
        var card = OB.Card(panel, 580);
        card.Margin = new Thickness(0, 0, 0, 22);
        var pressable = OB.Button(L.T("common.continue"), Flow.Advance);
        pressable.Width = 300;
        pressable.HorizontalAlignment = HorizontalAlignment.Center;
        // The Continue button becomes the screen's default action.
        DefaultAction = pressable;
        var body = new StackPanel();
        // The subtitle wording depends on whether the band came from a score or from the B1
        // default.
        body.Children.Add(ObShapes.CardHeading(L.T("onboarding.level.title"), Flow.FirstRead is null ? L.T("onboarding.level.subtitle.guess") : L.T("onboarding.level.subtitle")));
        body.Children.Add(card);
        body.Children.Add(pressable);
        return ObShapes.Card(body);
    }

    /// <summary>
    /// Name and Summary map each band to a localization key, and any string other than A1 to C1
    /// falls through to the C2 text. Example returns fixed English sentences whatever the locale.
    /// </summary>
    public static class LevelCopy {
        public static string Name(string band) => band switch {
            "A1" => L.T("level.name.A1"),
            "A2" => L.T("level.name.A2"),
            "B1" => L.T("level.name.B1"),
            "B2" => L.T("level.name.B2"),
            "C1" => L.T("level.name.C1"),
            _ => L.T("level.name.C2"),
        };

        public static string Summary(string band) => band switch {
            "A1" => L.T("level.summary.A1"),
            "A2" => L.T("level.summary.A2"),
            "B1" => L.T("level.summary.B1"),
            "B2" => L.T("level.summary.B2"),
            "C1" => L.T("level.summary.C1"),
            _ => L.T("level.summary.C2"),
        };

        public static string Example(string band) => band switch {
            "A1" => "Data first, please.",
            "A2" => "Wait for data. Then decide.",
            "B1" => "We wait for the data, and after we decide.",
            "B2" => "I think we should wait for the data, because if not we will be guessing.",
            "C1" => "Let’s hold the launch until the data’s in; otherwise we’re guessing.",
            _ => "It’s less a delay than a deliberate pause; shipping now would cost us more than it saves.",
        };
    }
}

public abstract class SplitScreenBase : ObScreen {
    protected SplitScreenBase(bool animated) : base(animated) { }

    /// <summary>
    /// Continue defaults to the localized title and Flow.Advance. A secondary link is built only
    /// when secondaryTitle is non-null, and it does nothing if no handler is given. ObShapes.Split
    /// gets a callback through which it sets DefaultAction.
    /// </summary>
    protected Control Split(Control left, Control right, bool canContinue = true, string continueTitle = null, System.Action onContinue = null, string secondaryTitle = null, System.Action onSecondary = null) {
        var pressable = OB.Button(continueTitle ?? L.T("common.continue"), onContinue ?? Flow.Advance, enabled: canContinue);
        Pressable secondary = secondaryTitle is { } label
            ? OB.Link(label, onSecondary ?? (() => { }), OB.Accent, 14, weight: FontWeight.SemiBold)
            : null;
        return ObShapes.Split(this, pressable, left, right, p => DefaultAction = p, secondary);
    }

    /// <summary>
    /// Reads the current profile, passes it to change, and stores whatever it returns. The change
    /// function must return the whole profile, not a delta.
    /// </summary>
    protected static void UpdateProfile(System.Func<OnboardingProfile, OnboardingProfile> change) =>
        Settings.Shared.OnboardingProfile = change(Settings.Shared.OnboardingProfile);

    /// <summary>
    /// Returns a new list with value flipped in or out; a null list counts as empty. For example,
    /// toggling "a" in ["a","b"] gives ["b"], and toggling "c" gives ["a","b","c"]. Only the first
    /// copy of a duplicate is removed.
    /// </summary>
    protected static IReadOnlyList<string> Toggled(IReadOnlyList<string> list, string value) {
        var next = (list ?? System.Array.Empty<string>()).ToList();
        if (!next.Remove(value)) next.Add(value);
        return next;
    }
}

/// <summary>Split cards: what gets turned on.</summary>
public sealed class HelpScreen : SplitScreenBase {
    public HelpScreen(bool animated = true) : base(animated) {
        Watch(Flow, nameof(OnboardingFlow.WantsDictation));
        // Coaching and translation are watched on Settings, while dictation is watched on Flow,
        // matching where each toggle writes.
        Watch(Settings.Shared, nameof(Settings.Coaching), nameof(Settings.TranslateEnabled));
        Rebuild();
    }

    protected override Control Build() {
        // Reads the settings once so the cards, the polaroids and the Continue state all use the
        // same values.
        var settings = Settings.Shared;
        var coaching = settings.Coaching;
        var translating = settings.TranslateEnabled;

        var left = new StackPanel();
        if (OB.FirstName is { } first) {
            var welcome = OB.Text(L.T("onboarding.help.welcome %@", first), 15, OB.Accent, FontWeight.SemiBold, true);
            welcome.Margin = new Thickness(0, 0, 0, 10);
            left.Children.Add(welcome);
        }
        left.Children.Add(ObShapes.SplitHeading(
            L.T("onboarding.help.title %@", Env.DisplayName),
            L.T("onboarding.help.subtitleAny")));

        // The dictation card toggles Flow.WantsDictation, while the translation and coach cards
        // flip the shared settings directly.
        left.Children.Add(new StackPanel { Spacing = 12, Children = {
            OB.ChoiceCard(L.T("onboarding.help.dictation"), Flow.WantsDictation, () => Flow.WantsDictation = !Flow.WantsDictation, mark: OB.Mark.Checkbox, detail: L.T("onboarding.help.dictation.detail")),
            OB.ChoiceCard(L.T("onboarding.help.translation"), translating, () => settings.TranslateEnabled = !settings.TranslateEnabled, mark: OB.Mark.Checkbox, detail: L.T("onboarding.help.translation.detail"), tint: (OB.SlateTint, OB.Slate)),
            OB.ChoiceCard(L.T("onboarding.help.coach"), coaching, () => settings.Coaching = !settings.Coaching, true, OB.Mark.Checkbox, L.T("onboarding.help.coach.detail")),
        } });

        // Each polaroid tilts further when its feature is picked, for example dictation -4 instead
        // of -1.
        var dictationPolaroid = Polaroid(PencilArt("ob-help-dictation-sketch", "ob-help-dictation-color", Flow.WantsDictation), L.T("onboarding.help.dictation"), Flow.WantsDictation, OB.Ink, Flow.WantsDictation ? -4 : -1);

        Control translationPolaroid = Polaroid(new TranslationSketch(translating, TranslationSketch.LikelyGreeting), L.T("onboarding.help.translation"), translating, OB.Slate, translating ? 3 : 1, dy: -18);
        // Negative left margins make the polaroids overlap. ZIndex puts translation on top, coach
        // next and dictation at the bottom.
        translationPolaroid.Margin = new Thickness(-34, 0, 0, 0);
        translationPolaroid.ZIndex = 3;

        var coachPolaroid = Polaroid(PencilArt("ob-help-coach-sketch", "ob-help-coach-color", coaching), L.T("onboarding.help.coach"), coaching, OB.Study, coaching ? 5 : 2, 6);
        coachPolaroid.Margin = new Thickness(-34, 0, 0, 0);
        coachPolaroid.ZIndex = 2;

        dictationPolaroid.ZIndex = 1;
        var stack = new StackPanel {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new Avalonia.Media.RotateTransform(-1),
            Children = { dictationPolaroid, translationPolaroid, coachPolaroid },
        };
        // A DownOnly viewbox shrinks the polaroid stack to fit the right pane but never enlarges
        // it.
        var drawing = new Viewbox {
            Margin = new Thickness(28),
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            Child = new Border { Padding = new Thickness(16, 34, 16, 16), Child = stack },
        };
        // Continue is enabled only when at least one of the three features is on.
        return Split(left, drawing, Flow.WantsDictation || coaching || translating);
    }

    /// <summary>
    /// The sketch is always drawn, and the colour art is layered over it at the same size only when
    /// the feature is picked.
    /// </summary>
    private static Control PencilArt(string sketch, string color, bool picked) {
        var tile = new Panel { Width = 180, Height = 131 };
        tile.Children.Add(OB.Art(sketch, Stretch.Fill));
        if (picked) tile.Children.Add(OB.Art(color, Stretch.Fill));
        return tile;
    }

    /// <summary>
    /// The polaroid is rotated by tilt and then shifted vertically by dy. The label's viewbox
    /// shrinks long localized labels to the frame width. Labels turn grey when the feature is not
    /// picked.
    /// </summary>
    private static Control Polaroid(Control picture, string label, bool picked, Avalonia.Media.IBrush ink, double tilt, double dy = 0) {
        return new Border {
            Width = 200,
            Padding = new Thickness(10, 10, 10, 14),
            Background = OB.White,
            BoxShadow = OB.Shadow(6, 24, 0.10),
            RenderTransform = new Avalonia.Media.TransformGroup {
                Children = { new Avalonia.Media.RotateTransform(tilt), new Avalonia.Media.TranslateTransform(0, dy) }
            },
            Child = new StackPanel {
                Spacing = 8,
                Children = {
                    picture,
                    new Viewbox {
                        Stretch = Stretch.Uniform,
                        StretchDirection = StretchDirection.DownOnly,
                        Child = new TextBlock { Text = label, FontFamily = OB.Serif, FontSize = 22, Foreground = picked ? ink : OB.Grey },
                    },
                },
            },
        };
    }
}
