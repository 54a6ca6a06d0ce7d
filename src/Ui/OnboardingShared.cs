using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorneVik.Core;

namespace NorneVik.Ui;

// The light-mode onboarding components, shared by every screen that needs
// them.
//   - TipLinePill                  : a before → after correction pill.
//   - SettingUpScreen              : the first-run 900ms animation.
//   - TakeScript                   : the longer demo sentences.
//   - TakeLineText / TakeLinesView : the scored-rounds bullet list.
//   - ReadAloudCard + statics      : the demo card + pieces.

public sealed class TipLinePill : Border
{
    public TipLinePill(string before, string after, bool stacked = false)
    {
        var spark = OB.Text("✦", 13, OB.Study);
        var was = OB.Text(before, 13, OB.Faint, FontWeight.Normal, stacked);
        was.TextDecorations = TextDecorations.Strikethrough;
        var arrow = OB.Glyph("\uE72A", 10, OB.Muted);
        var now = OB.Text(after, 14, OB.Study, FontWeight.SemiBold, stacked);
        // The arrow is not set to centre here, unlike the three text parts.
        foreach (var t in new[] { spark, was, now }) t.VerticalAlignment = VerticalAlignment.Center;

        Padding = new Thickness(16, 9);
        // The stacked pill is taller, so its corner radius is a little larger.
        CornerRadius = new CornerRadius(stacked ? 20 : 19);
        Background = OB.White;
        BoxShadow = OB.Shadow(3, 20, 0.08);

        if (stacked)
        {
            // Wraps rather than scrolls, with the new text on its own line,
            // so nothing is cut off on a narrow window.
            var line = new WrapPanel { ItemSpacing = 6 };
            line.Children.Add(spark);
            line.Children.Add(was);
            line.Children.Add(arrow);
            var stack = new StackPanel { Spacing = 2 };
            stack.Children.Add(line);
            stack.Children.Add(now);
            Child = stack;
        }
        else
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(spark);
            row.Children.Add(was);
            row.Children.Add(arrow);
            row.Children.Add(now);
            Child = row;
        }
    }
}

// The first-run moment: the mark, the app named, a bar shuttling back and
// forth, then it carries on.
public sealed class SettingUpScreen : ObScreen
{
    private DispatcherTimer? _timer;
    private DispatcherTimer? _shuttle;
    private Border? _bar;

    public SettingUpScreen(bool animated = true) : base(animated)
    {
        Rebuild();
    }

    protected override Control Build()
    {
        var col = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 18
        };
        var mark = Brand.Mark(34);
        // Brand.Mark may return null; in that case the title is the first item in the column.
        if (mark != null)
        {
            mark.HorizontalAlignment = HorizontalAlignment.Center;
            col.Children.Add(mark);
        }
        var title = OB.Text(
            L.T("onboarding.setting.title %@", Env.DisplayName),
            20, OB.Ink, FontWeight.Bold, true, TextAlignment.Center);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        col.Children.Add(title);

        var inner = new Border { Width = 56, Height = 3, CornerRadius = new CornerRadius(1.5), Background = OB.Ink,
                                 HorizontalAlignment = HorizontalAlignment.Left };
        var outer = new Border { Width = 140, Height = 3, CornerRadius = new CornerRadius(1.5),
                                 Background = OB.Soft, ClipToBounds = true,
                                 HorizontalAlignment = HorizontalAlignment.Center, Child = inner };
        col.Children.Add(outer);
        _bar = inner;

        var host = new Panel { Background = OB.White };
        host.Children.Add(col);
        return host;
    }

    protected override void OnShown()
    {
        // With animation off, the bar stays still at its left edge and the screen never advances
        // on its own.
        if (!Animated) return;

        // The bar shuttles side to side for the hold, moved with a leading
        // margin rather than an Avalonia animation.
        var phase = 0.0;
        // Background priority keeps the shuttle ticks behind layout and input work, while the
        // advance timer runs at Normal priority.
        _shuttle = new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Background, (_, _) =>
        {
            // At 0.045 radians every 30ms one full swing takes about 140 ticks, a little over four
            // seconds, far longer than the 900ms hold.
            phase += 0.045;
            if (_bar != null)
                _bar.Margin = new Thickness(42 + 42 * Math.Sin(phase), 0, 0, 0);
        });
        _shuttle.Start();

        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(900), DispatcherPriority.Normal, (_, _) =>
        {
            // The timer is stopped first so the advance happens once, even if the tick comes again
            // while the step changes.
            _timer?.Stop();
            // The screen moves the tour on only if it is still the current Setting step; if the
            // user has left or the flow has ended by then, nothing happens.
            if (Flow.IsActive && Flow.CurrentStep == OnboardingFlow.Step.Setting)
                Flow.GoTo(OnboardingFlow.Step.Help);
        });
        _timer.Start();
    }

    /// <summary>
    /// Both timers are stopped when the screen is hidden, so neither moves the bar nor advances the
    /// flow while the screen is off view.
    /// </summary>
    protected override void OnHidden() { _timer?.Stop(); _shuttle?.Stop(); }
}

// The demo scripts. Marked pieces are joined with no-break spaces so each
// one stays on one line when the card wraps.
public static class TakeScript
{
    public const string ChangeMind = "Let’s meet Tuesday at ten, no wait, Wednesday at ten in the small room.";
    public const string ChangeMindCue = "no wait, Wednesday";
    public static readonly string[] Cues = { "no wait", "wait" };

    public static string Unbroken(string piece)
        => TakeLines.HasUnspaced(piece) ? piece : piece.Replace(' ', '\u00A0');

    public static (string Text, IReadOnlyList<string> Marks) Mixed(TranslateSample sample) => Kept(sample.Mixed, sample.MixedPieces);
    public static (string Text, IReadOnlyList<string> Marks) Email(TranslateSample sample) => Kept(sample.Email, sample.EmailPieces);

    // Every piece is made unbroken in the sentence and returned as a mark.
    private static (string Text, IReadOnlyList<string> Marks) Kept(string sentence, IReadOnlyList<string> all)
    {
        var text = sentence;
        var marks = new List<string>();
        foreach (var piece in all)
        {
            var unbroken = Unbroken(piece);
            // Replace swaps every occurrence of the piece, and the unbroken form is also what is
            // returned as the mark, so Marked can find it in the returned text.
            text = text.Replace(piece, unbroken);
            marks.Add(unbroken);
        }
        return (text, marks);
    }
}

// The words of one scored Take line, as the bullet list presents them.
public static class TakeLineText
{
    public static string Text(TakeLine line) => line switch
    {
        TakeLine.TypedAsSaid   => L.T("onboarding.lines.typedAsSaid"),
        TakeLine.Fillers f     => L.T("onboarding.lines.fillers %lld", f.Count),
        TakeLine.Punctuation   => L.T("onboarding.lines.punctuation"),
        TakeLine.AllWordsKept  => L.T("onboarding.lines.allWordsKept"),
        TakeLine.Tidied        => L.T("onboarding.lines.tidied"),
        TakeLine.Gap g         => $"{g.Said} → {g.English}",
        TakeLine.EnglishKept   => L.T("onboarding.lines.englishKept"),
        TakeLine.SaidInOther o => L.T("onboarding.lines.saidInOther %@", o.Language),
        TakeLine.OtherWordsInEnglish o => L.T("onboarding.lines.otherInEnglish %@", o.Language),
        TakeLine.KeptSecond k  => L.T("onboarding.lines.keptSecond %@", k.Answer),
        TakeLine.TookOut t     => L.T("onboarding.lines.tookOut %@", t.Cue),
        _ => ""
    };
}

// The round's lines as a centred, wrapping row of ticked items.
public sealed class TakeLinesView : WrapPanel
{
    public TakeLinesView(IReadOnlyList<TakeLine> lines)
    {
        Orientation = Orientation.Horizontal;
        ItemSpacing = 22;
        LineSpacing = 6;
        HorizontalAlignment = HorizontalAlignment.Center;
        foreach (var line in lines)
        {
            var check = OB.Glyph("\uE73E", 11.5, OB.Accent);
            check.FontWeight = FontWeight.Bold;
            var text = OB.Text(TakeLineText.Text(line), 14, OB.Text2,
                               FontWeight.Normal, true);
            text.VerticalAlignment = VerticalAlignment.Center;
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            row.Children.Add(check);
            row.Children.Add(text);
            Children.Add(row);
        }
    }
}

public sealed class ReadAloudCard : Border
{
    /// <summary>
    /// The passed TextBlock is restyled in place, so its font, colour and wrapping set before this
    /// call are overwritten.
    /// </summary>
    public ReadAloudCard(bool said, TextBlock text,
                         TryNext? nextTime = null, double width = 280,
                         bool ownWords = false)
    {
        var stack = new StackPanel { Spacing = 10 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // said takes priority over ownWords when both are set.
        head.Children.Add(OB.Glyph(said ? "\uE720" : ownWords ? "\uE90A" : "\uE8BD", 11, OB.Muted));
        head.Children.Add(OB.Caps(said ? L.T("onboarding.takes.youSaid") : ownWords ? L.T("onboarding.takes.ownWords") : L.T("onboarding.takes.readAloud"), OB.Muted));
        stack.Children.Add(head);
        // What was said reads smaller and quieter than the line to read aloud.
        var size = said ? 14d : ownWords ? 15.5 : 17d;
        text.FontSize = size;
        text.FontWeight = said ? FontWeight.Normal : FontWeight.Medium;
        text.Foreground = said ? OB.Text3 : OB.Ink;
        text.LineHeight = size * 1.45;
        text.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(text);
        // The divider and the next-time row appear only when a suggestion is given.
        if (nextTime != null)
        {
            stack.Children.Add(new Border { Height = 1, Background = OB.Hairline, Margin = new Thickness(0, 2) });
            stack.Children.Add(OB.Caps(L.T("onboarding.takes.nextTime"), OB.Muted));
            // What was said, then the English to use next time.
            var rec = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap };
            rec.Inlines.Add(new Avalonia.Controls.Documents.Run(nextTime.Said) { Foreground = OB.Text2 });
            rec.Inlines.Add(new Avalonia.Controls.Documents.Run(" → ") { Foreground = OB.Faint });
            rec.Inlines.Add(new Avalonia.Controls.Documents.Run(nextTime.English) { Foreground = OB.Slate, FontWeight = FontWeight.SemiBold });
            stack.Children.Add(rec);
        }
        Width = width;
        Padding = new Thickness(18);
        CornerRadius = new CornerRadius(14);
        Background = OB.White;
        BorderBrush = OB.Hairline;
        BorderThickness = new Thickness(1);
        BoxShadow = OB.Shadow(8, 28, 0.06);
        VerticalAlignment = VerticalAlignment.Top;
        Child = stack;
    }

    /// The same text with every marked span picked out in colour: slate
    /// when asked for, the accent otherwise.
    public static TextBlock Marked(string text, IReadOnlyList<string>? marks = null, bool slate = false)
    {
        var tb = new TextBlock();
        // Each mark is located by its first ordinal match only; an empty mark or one not found in
        // the text is dropped rather than shown.
        var spans = (marks ?? [])
            .Select(m => (At: m.Length > 0 ? text.IndexOf(m, StringComparison.Ordinal) : -1, Len: m.Length))
            .Where(s => s.At >= 0)
            .OrderBy(s => s.At)
            .ToList();
        var cursor = 0;
        foreach (var (at, len) in spans)
        {
            // A span starting inside one already emitted is skipped, so overlapping marks never
            // colour the same text twice; the earlier start wins.
            if (at < cursor) continue;
            if (at > cursor) tb.Inlines.Add(new Avalonia.Controls.Documents.Run(text[cursor..at]));
            var piece = text[at..(at + len)];
            var back = slate ? OB.SlateTint : OB.AccentTint;
            var fore = slate ? OB.Slate : OB.AccentText;
            // A piece without spaces in unspaced script is kept whole as one
            // coloured word; a phrase wraps on its own spaces.
            Avalonia.Controls.Documents.Inline inline = TakeLines.HasUnspaced(piece) && !piece.Any(char.IsWhiteSpace)
                ? new Avalonia.Controls.Documents.InlineUIContainer(
                      new TextBlock { Text = piece, Background = back, Foreground = fore })
                  { BaselineAlignment = Avalonia.Media.BaselineAlignment.Baseline }
                : new Avalonia.Controls.Documents.Run(piece) { Background = back, Foreground = fore };
            tb.Inlines.Add(inline);
            // The cursor only ever moves forward, so every character of the text is emitted
            // exactly once, plain or coloured.
            cursor = at + len;
        }
        // Any tail after the last mark is added as plain text; with no usable marks the whole text
        // is one plain run.
        if (cursor < text.Length) tb.Inlines.Add(new Avalonia.Controls.Documents.Run(text[cursor..]));
        return tb;
    }

    public static TextBlock Plain(string text) => new() { Text = text };
}
