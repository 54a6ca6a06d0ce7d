using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// Renders a fix brief as Avalonia inlines: the struck words before the fix, or only
/// the letters that change.
public static class BriefText
{
    /// <summary>
    /// Placeholder marking where the words go in a localised sentence. It is a private-use
    /// character, so ordinary translated text will not contain it by accident.
    /// </summary>
    const string Slot = "\uE000";

    public sealed record Look(
        double Size, IBrush Tint, IBrush Ink, IBrush Muted, FontWeight FixWeight,
        double ArrowSize = 9, double Spacing = 5, double BeforeMaxWidth = 160,
        bool Strikes = true, bool Wraps = false);

    /// The fix of a coach tip. A gap shows as a plain before → after swap without
    /// strikethrough; every other kind goes through the one-line brief built from the
    /// hint and its context.
    public static Control ForTip(CoachKind kind, string before, string after,
        BriefForm? hint, string context, Look style) => kind switch
        {
            CoachKind.Gap => Line(new Brief.Swap(before, after), style with { Strikes = false }),
            _ => Line(Brief.OneLine(before, after, hint, context), style),
        };

    /// A brief as a control. A swap that does not wrap gets a grid, the struck words
    /// left and the fix after the arrow: “Colour → Color”. Anything else is one text
    /// block of runs.
    public static Control Line(Brief brief, Look style)
    {
        // Only a non-wrapping swap gets the three-column grid. A wrapping swap falls through to a
        // text block, so its runs can flow onto several lines.
        if (brief is Brief.Swap swap && !style.Wraps)
        {
            // The first two columns are Auto and the fix takes the rest. The before text is capped
            // by BeforeMaxWidth, so a long struck phrase cannot push the fix out of view.
            var split = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"), VerticalAlignment = VerticalAlignment.Center };
            split.Children.Add(new TextBlock
            {
                Inlines = { Struck(swap.Before, style) },
                FontSize = style.Size,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = style.BeforeMaxWidth,
                VerticalAlignment = VerticalAlignment.Center,
            });
            split.Children.Add(new TextBlock
            {
                Text = "\uE72A", FontFamily = Icons.Font, FontSize = style.ArrowSize,
                Foreground = style.Muted, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(style.Spacing, 0), [Grid.ColumnProperty] = 1,
            });
            split.Children.Add(new TextBlock
            {
                Inlines = { Fix(swap.After, style) }, FontSize = style.Size,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                [Grid.ColumnProperty] = 2,
            });
            return split;
        }
        // The one-line form trims with an ellipsis and keeps MaxLines at 1. The wrapping form
        // drops both so that the whole brief stays readable.
        var block = style.Wraps
            ? new TextBlock { FontSize = style.Size, Foreground = style.Ink, TextWrapping = TextWrapping.Wrap }
            : new TextBlock
            {
                FontSize = style.Size, Foreground = style.Ink,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1,
                VerticalAlignment = VerticalAlignment.Center,
            };
        AddRuns(block.Inlines, brief, style);
        return block;
    }

    /// An inline change renders letter for letter where a letter edit is found, marking
    /// only the letters added or removed; otherwise the struck words and then the fix.
    /// Say and drop read as a sentence with the words in the localisation's slot.
    public static void AddRuns(InlineCollection inlines, Brief brief, Look style)
    {
        switch (brief)
        {
            case Brief.Inline inline:
                // For a small letter change, only the changed letters are highlighted. For
                // example, "colour" to "color" marks just the removed "u".
                if (LetterEdit.Between(inline.Struck, inline.Fix) is { } edit)
                {
                    inlines.Add(Plain(inline.Lead + edit.Head, style));
                    // An edit shows either added or removed letters. Added letters are preferred
                    // and underlined; removed ones are struck only when Look.Strikes is set.
                    inlines.Add(new Run(edit.Added.Length > 0 ? edit.Added : edit.Removed)
                    {
                        Foreground = style.Tint,
                        TextDecorations = edit.Added.Length > 0 ? TextDecorations.Underline
                            : (style.Strikes ? TextDecorations.Strikethrough : null),
                    });
                    inlines.Add(Plain(edit.Rest + inline.Tail, style));
                    break;
                }
                inlines.Add(Plain(inline.Lead, style));
                inlines.Add(Struck(inline.Struck, style));
                // An empty fix means a pure deletion. The spacer and fix run are then skipped, so
                // no stray space follows the struck words.
                if (inline.Fix.Length > 0)
                {
                    inlines.Add(Plain(" ", style));
                    inlines.Add(Fix(inline.Fix, style));
                }
                inlines.Add(Plain(inline.Tail, style));
                break;
            case Brief.Insert insert:
                foreach (var run in insert.Runs)
                    inlines.Add(run.Mark switch
                    {
                        Brief.Mark.Added => new Run(run.Text)
                        {
                            Foreground = style.Tint,
                            TextDecorations = TextDecorations.Underline,
                        },
                        Brief.Mark.Punctuation => new Run(run.Text) { Foreground = style.Tint },
                        _ => Plain(run.Text, style),
                    });
                break;
            case Brief.Say say:
                // The slot text is passed as the format argument, so the translated sentence comes
                // back with the placeholder where the words belong. Sentence then splits on it.
                Sentence(inlines, L.T("brief.say %@", Slot), Fix(say.Words, style), style);
                break;
            case Brief.Drop drop:
                Sentence(inlines, L.T("brief.drop %@", Slot), Struck(drop.Words, style), style);
                break;
            case Brief.Swap swap:
                inlines.Add(Struck(swap.Before, style));
                inlines.Add(new Run(" → ") { Foreground = style.Muted });
                inlines.Add(Fix(swap.After, style));
                break;
        }
    }

    /// A sentence with the words placed where the localisation puts the slot; without
    /// a slot, the words alone.
    static void Sentence(InlineCollection inlines, string sentence, Run words, Look style)
    {
        // Ordinal comparison matches the placeholder character exactly, regardless of culture.
        var at = sentence.IndexOf(Slot, StringComparison.Ordinal);
        // If the translation lost the placeholder, only the words are shown, rather than the
        // sentence without them.
        if (at < 0) { inlines.Add(words); return; }
        // Empty leading or trailing pieces are skipped, so a placeholder at either end adds no
        // empty runs.
        if (at > 0) inlines.Add(Plain(sentence[..at], style));
        inlines.Add(words);
        if (at + Slot.Length < sentence.Length)
            inlines.Add(Plain(sentence[(at + Slot.Length)..], style));
    }

    static Run Plain(string text, Look style) => new(text) { Foreground = style.Ink };
    /// <summary>
    /// Struck words always use the muted colour. Only the line-through depends on Strikes, which
    /// gap tips turn off.
    /// </summary>
    static Run Struck(string text, Look style) => new(text) { TextDecorations = style.Strikes ? TextDecorations.Strikethrough : null, Foreground = style.Muted };
    static Run Fix(string text, Look style) => new(text) { Foreground = style.Tint, FontWeight = style.FixWeight };
}
