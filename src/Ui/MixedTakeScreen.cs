using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using NorneVik.Core;
using static NorneVik.Core.OnboardingFlow;

namespace NorneVik.Ui;

/// Try it: the dictation take. The two app moments the old app rehearsed — a chat reply the
/// learner says in mixed English and `TranslateLanguageName`, and an email reply they say
/// whole — telling the user where every part went, which was the shape's whole promise.
///
/// A live coach result arrives as a card beside the text box, exactly where dictation
/// inserts the translated part when this works in the real app.
public sealed class MixedTakeScreen : ObScreen
{
    readonly Step _step;

    public MixedTakeScreen(Step step, bool animated = true) : base(animated)
    {
        _step = step;
        // Rebuilds on practice state, recorded takes and coach reads, so a new take or a late
        // coach result swaps the read card without leaving the step.
        Watch(Flow, nameof(Flow.Practice), nameof(Flow.Takes), nameof(Flow.TranslateReads));
        Watch(Settings.Shared, nameof(Settings.Dictation), nameof(Settings.PreferredLanguages),
            nameof(Settings.OnboardingProfile));
        // Sign-in changes the greeting name the chat question reads, so the session state is
        // watched too.
        Watch(SessionStore.Shared, nameof(SessionStore.State));
        Rebuild();
    }

    /// <summary>
    /// One screen class serves two steps: TryWithHelp draws the email reply, any other step draws
    /// the mixed chat reply.
    /// </summary>
    bool IsEmail => _step == Step.TryWithHelp;

    protected override Control Build()
    {
        // No take yet means the learner hasn't spoken for this step; every branch below keys off
        // this null.
        var take = Flow.Takes.GetValueOrDefault(_step);
        var sample = Flow.TranslateSample;
        var translateName = Flow.TranslateLanguageName;
        var primary = Settings.Shared.PrimaryDictation.DisplayString;

        var column = new StackPanel();
        column.Children.Add(ObShapes.CardHeading(IsEmail
            ? L.T("onboarding.tryWithHelp.title") : L.T("onboarding.tryMixed.title"),
            IsEmail
                ? L.T("onboarding.tryWithHelp.subtitle %@", translateName)
                : sample is null
                    ? L.T("onboarding.tryMixed.subtitleOwn %@ %@", primary, translateName)
                    : L.T("onboarding.tryMixed.subtitle %@ %@", primary, translateName)));

        Control message = IsEmail
            ? DrawnApps.Mail(new PracticeField(_step, 70),
                "Dana Keller", L.T("onboarding.tryWithHelp.subject"))
            : DrawnApps.Chat(ChatQuestion(), new PracticeField(_step, 52,
                L.T("onboarding.app.messageSam")), take is not null);

        Control read;
        double target;
        if (take is not null)
        {
            // Only a gap finding becomes a coach card; any other coach result falls through to the
            // celebrating read card.
            var gap = GapTip(Flow.TranslateReads.GetValueOrDefault(_step));
            if (gap is not null)
            {
                // The excerpt keeps the word it's about whole, so the card's chip is the
                // word the learner actually said — not a bare subword the textbox would
                // tint as a letter-family match and greet with the negative colour.
                read = new CoachCardView(gap, Excerpt(take.Text, gap.Target ?? gap.After)) { Width = 300, VerticalAlignment = VerticalAlignment.Top };
                // The coach card sits higher beside the text box than the read cards, which all
                // use 30.
                target = 12;
            }
            else
            {
                read = new ReadAloudCard(true, ReadAloudCard.Marked(take.Said), width: 250);
                target = 30;
            }
        }
        else if (sample is not null)
        {
            (string prompt, IReadOnlyList<string> marks) =
                IsEmail ? TakeScript.Email(sample) : TakeScript.Mixed(sample);
            // Without a take the card is unchecked and marks the words the script wants said in
            // the translate language.
            read = new ReadAloudCard(false, ReadAloudCard.Marked(prompt, marks), width: 250);
            target = 30;
        }
        else
        {
            // With no sample the learner picks their own words, so the card is plain text and
            // silent.
            read = new ReadAloudCard(false,
                ReadAloudCard.Plain(IsEmail
                    ? L.T("onboarding.tryWithHelp.own %@", translateName)
                    : L.T("onboarding.tryMixed.own %@", translateName)), width: 250, ownWords: true);
            target = 30;
        }

        column.Children.Add(TakeRow.Make(
            message, take is not null ? 440 : 470,
            take is not null ? L.T("onboarding.sticker.nice") : null, read, target));

        // Without a sample the hint asks the learner to say something of their own rather than
        // read the script.
        TakeRow.AddFooter(column, _step, sample is null
            ? L.T("onboarding.takes.hintSay %@ %@", "\uE000", translateName)
            : L.T("onboarding.takes.hintRead %@", "\uE000"),
            b => DefaultAction = b);
        return ObShapes.Card(column);
    }

    static string ChatQuestion()
    {
        var name = OB.FirstName;
        return name is null ? L.T("onboarding.tryMixed.questionNoName") : L.T("onboarding.tryMixed.question %@", name);
    }

    /// The coach's tip when it's the gap one that names a non-English word — what the
    /// read card offers. Any other result (a clean try, a consistency repeat of an
    /// earlier miss, say) keeps the read card its old celebration. The aside is the
    /// same gap finding the result shows as a second card, so the flow never tells the
    /// one miss twice.
    public static OnboardingTip? GapTip(CoachResult? read)
    {
        // A step with no coach result yet has no tip.
        if (read is null) return null;
        // The primary tip wins; the asides are searched only when the primary is not a gap.
        if (read.Tip is { Kind: CoachKind.Gap } tip) return OnboardingTip.From(tip);
        var aside = read.Also.FirstOrDefault(a => a.Kind == CoachKind.Gap);
        return aside is null ? null : OnboardingTip.From(aside);
    }

    /// What the gap tip shows as its before: the few words around the missed word.
    /// [reach] is how many words back from the word the piece can open at — the
    /// chat piece's messages allow five.
    public static string Excerpt(string sentence, string word, int reach = 5)
    {
        var words = sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Matches by containment, ignoring case, so "café," still finds "café"; the first matching
        // word wins.
        var i = Array.FindIndex(words, w => w.Contains(word, StringComparison.OrdinalIgnoreCase));
        // A word not found in the sentence returns the whole sentence rather than an empty
        // excerpt.
        if (i < 0) return sentence;
        var lo = Math.Max(0, i - reach);
        // Keeps at most one word after the match. Ten words with a match at index 7 and reach 5
        // give words 2..8, ellipses on both sides.
        var hi = Math.Min(words.Length - 1, i + 1);
        return (lo > 0 ? "…" : "") + string.Join(' ', words[lo..(hi + 1)]).Trim(',', '.', ';')
            + (hi < words.Length - 1 ? "…" : "");
    }
}

/// The whole take: a message said whole in the translate language, shown as plain text.
public sealed class WholeTakeScreen : ObScreen
{
    public WholeTakeScreen(bool animated = true) : base(animated)
    {
        Watch(Flow, nameof(Flow.Practice), nameof(Flow.Takes), nameof(Flow.TranslateReads));
        Watch(Settings.Shared, nameof(Settings.Dictation), nameof(Settings.PreferredLanguages),
            nameof(Settings.OnboardingProfile));
        Rebuild();
    }

    protected override Control Build()
    {
        const Step step = Step.TryWhole;
        var take = Flow.Takes.GetValueOrDefault(step);
        var translateName = Flow.TranslateLanguageName;

        var column = new StackPanel();
        column.Children.Add(ObShapes.CardHeading(L.T("onboarding.tryWhole.title %@", translateName),
            L.T("onboarding.tryWhole.subtitle")));

        Control message = DrawnApps.Mail(new PracticeField(step, 96),
            L.T("onboarding.app.buildingManager"), L.T("onboarding.app.kitchenTap"));
        var sample = Flow.TranslateSample;
        // Shows what was said, else the sample's whole text, else an invitation to say one's own.
        var said = take?.Said ?? sample?.Whole ?? L.T("onboarding.tryWhole.own %@", translateName);
        var read = Flow.TranslateReads.GetValueOrDefault(step);
        var reading = new ReadAloudCard(take is not null, ReadAloudCard.Plain(said),
            read?.TryNext, width: take is not null ? 310 : 250,
            ownWords: take is null && sample is null);
        column.Children.Add(TakeRow.Make(message, take is not null ? 450 : 470,
            take is not null ? L.T("onboarding.sticker.good") : null, reading, 30));
        TakeRow.AddFooter(column, step, sample is null
            ? L.T("onboarding.takes.hintSay %@ %@", "\uE000", translateName)
            : L.T("onboarding.tryWhole.hint %@ %@", "\uE000", translateName),
            b => DefaultAction = b);
        return ObShapes.Card(column);
    }
}
