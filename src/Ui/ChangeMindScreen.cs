using Avalonia.Controls;
using NorneVik.Core;

namespace NorneVik.Ui;

// The revision mid-sentence: the sentence changes course after a cue ("no wait, ..."), and the
// meeting lands in the calendar as the final version. On the translate path the sample, or the
// user's own sentence, is in the user's language.
public sealed class ChangeMindScreen : ObScreen
{
    public ChangeMindScreen(bool animated = true) : base(animated)
    {
        // The screen rebuilds when the practice state, the takes, or any of these settings change.
        Watch(Flow, "Practice", "Takes");
        Watch(Settings.Shared, "Dictation", "TranslateEnabled", "PreferredLanguages",
            "OnboardingProfile");
        Rebuild();
    }

    protected override Control Build()
    {
        // `sample` is null outside the translate path, and also on it when the language has no
        // sample.
        bool translate = Flow.TranslatePath;
        var sample = translate ? Flow.TranslateSample : null;
        string name = Flow.TranslateLanguageName;
        Flow.Takes.TryGetValue(OnboardingFlow.Step.ChangeMind, out var take);

        var content = new StackPanel();
        content.Children.Add(ObShapes.CardHeading(L.T("onboarding.changeMind.title"),
            Subtitle(translate, sample, name)));

        // The calendar shows the meeting as booked once a take for this step exists.
        var window = CalendarWindow.Make(
            new PracticeField(OnboardingFlow.Step.ChangeMind, minHeight: 52), take != null);
        ReadAloudCard detail;
        if (take != null)
        {
            // What was said, with the cue marked.
            detail = new ReadAloudCard(true,
                ReadAloudCard.Marked(take.Said, CueMarks(translate ? sample : null, translate, take.Said)));
        }
        else if (!translate)
        {
            detail = new ReadAloudCard(false, ReadAloudCard.Marked(
                "Let’s meet Tuesday at ten, no wait, Wednesday at ten in the small room.",
                ["no wait, Wednesday"]));
        }
        else if (sample != null)
        {
            detail = new ReadAloudCard(false, ReadAloudCard.Marked(sample.ChangeMind, [sample.CueSpan]));
        }
        else
        {
            // No sample for this language: the user says a sentence of their own.
            detail = new ReadAloudCard(false, ReadAloudCard.Plain(L.T("onboarding.changeMindOther.own %@", name)), ownWords: true);
        }
        content.Children.Add(TakeRow.Make(window, 470, take != null ? L.T("onboarding.sticker.good") : null,
            detail, cardTop: 30));

        string instruction = translate && sample == null
            ? L.T("onboarding.takes.hintSay %@ %@", "\uE000", name)
            : L.T("onboarding.takes.hintRead %@", "\uE000");
        TakeRow.AddFooter(content, OnboardingFlow.Step.ChangeMind, instruction, b => DefaultAction = b);
        return ObShapes.Card(content);
    }

    private static string Subtitle(bool translate, TranslateSample? sample, string name)
    {
        if (!translate) return L.T("onboarding.changeMind.subtitle");
        if (sample == null) return L.T("onboarding.changeMindOther.subtitleOwn %@", name);   // their own sentence, in their language
        return L.T("onboarding.changeMindOther.subtitle %@ %@", name, sample.Cues[0]);
    }

    /// <summary>The words to mark in what was said: the sample's cue span when it appears as is,
    /// otherwise the first known cue found, extended over the word that follows it.</summary>
    public static IReadOnlyList<string> CueMarks(TranslateSample? sample, bool translate, string said)
    {
        // An exact match of the whole span is tried first and is case-sensitive. The fallback
        // search that follows ignores case.
        if (sample != null && said.Contains(sample.CueSpan, StringComparison.Ordinal))
            return [sample.CueSpan];
        IReadOnlyList<string> cues = translate ? sample?.Cues ?? [] : TakeScript.Cues;
        string? cue = cues.FirstOrDefault(c => said.Contains(c, StringComparison.OrdinalIgnoreCase));
        if (cue == null) return [];
        int at = said.IndexOf(cue, StringComparison.OrdinalIgnoreCase);
        int end = at + cue.Length;
        while (end < said.Length && !char.IsLetter(said[end])) end++;
        if (end < said.Length && TakeLines.HasUnspaced(said[end].ToString()))
            end = Math.Min(said.Length, end + 2);    // unspaced scripts: take the next two characters
        else
            while (end < said.Length && char.IsLetter(said[end])) end++;
        // Trimming removes the separators that were crossed, so a cue at the very end of what was
        // said comes out without its trailing punctuation.
        return [said[at..end].Trim(' ', ',', '，', '、', '。', '.')];
    }
}
