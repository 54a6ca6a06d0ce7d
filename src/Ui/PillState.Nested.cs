using System.Collections.Generic;
using System.Diagnostics;
using NorneVik.Core;

namespace NorneVik.Ui;

public sealed partial class PillState
{
    public enum Kind
    {
        Recording, Processing, Coaching, Rewriting, CoachClear, Idle, Tip, Retrying,
        /// <summary>
        /// The takeaway read back the other way. The card's text lives on
        /// <see cref="PillPhase.Card"/>, which is absent on every other kind.
        /// </summary>
        Translated,

        /// <summary>One sentence of advice shown as a card.</summary>
        ProTip,

        /// <summary>A short pass of congratulations when a visit ends.</summary>
        Celebrating,
    }

    public enum Target
    {
        Mic,
        Translate,
        Discard,
        Insert,
        /// <summary>The hands-free nudge line.</summary>
        Nudge,
    }

    /// <summary>
    /// One microphone, as the menu offers it.
    /// </summary>
    /// <remarks>
    /// <see cref="Id"/> is the stable device id. What the menu shows is <see cref="Name"/>, and
    /// <see cref="Kind"/> is the picture the menu draws beside it.
    /// </remarks>
    public readonly record struct MicMenuRow(string? Id, string Name, MicKind Kind = MicKind.Generic);

    /// <summary>A message as it is shown — its id, its text and its optional detail.</summary>
    public sealed record ShownMessage(PillMessage Id, string Text, string? Detail)
    {
        public static ShownMessage Of(PillMessage id, string? argument = null)
        {
            var def = MessageCatalog.Def(id);
            // For these definitions, the text is always the catalog text and the argument becomes
            // the detail. A null argument means no detail.
            if (def.DetailFromArgument)
                return new ShownMessage(id, PillMessages.Text(id), argument);
            // Without an argument, the catalog text is used. With one, it is either formatted into
            // the text or, for ids that take no argument, replaces the text entirely.
            var text = argument is null
                ? PillMessages.Text(id)
                : PillMessages.TakesArgument(id)
                    ? PillMessages.Text(id, argument, PillMessage.MicSwitched)
                    : argument;
            // Here the detail comes only from the definition's key, never from the argument.
            var detail = def.DetailKey is { } key ? L.T(key) : null;
            return new ShownMessage(id, text, detail);
        }

        /// <summary>The definition this shows.</summary>
        public MessageDef Def => MessageCatalog.Def(Id);

        /// <summary>What the message's button says, for the width it must be given.</summary>
        public string? ActionTitle => Def.Action is { } action
            ? L.T(MessageActions.TitleKey(action))
            : null;
    }

    /// <summary>Where the tip's clock has got to — the fraction travelled and the seconds left.</summary>
    public readonly record struct TipClockState(double Fraction, double SecondsLeft, bool Running);

    /// <summary>Monotonic seconds for the bar's timing.</summary>
    public static class Clock
    {
        /// <summary>
        /// The cast to double comes before the division, so fractions of a second survive. A
        /// timestamp of 30,000,000 at a frequency of 10,000,000 reads as 3.0.
        /// </summary>
        public static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
    }

    /// <param name="Kind">Which phase this is.</param>
    /// <param name="Tip">The coach tip, for <see cref="Kind.Tip"/>.</param>
    /// <param name="Also">The coach's asides shown with the tip.</param>
    /// <param name="More">How many more tips there are, or the retry attempt.</param>
    /// <param name="Card">The translation card, for <see cref="Kind.Translated"/>.</param>
    /// <param name="Pro">The pro tip, for <see cref="Kind.ProTip"/>.</param>
    /// <param name="Words">The words celebrated, for <see cref="Kind.Celebrating"/>.</param>
    public readonly record struct PillPhase(
        Kind Kind,
        CoachTip? Tip = null,
        IReadOnlyList<CoachAside>? Also = null,
        int More = 0,
        TranslationCard? Card = null,
        ProTip? Pro = null,
        IReadOnlyList<string>? Words = null)
    {
        public static readonly PillPhase Recording = new(Kind.Recording);
        public static readonly PillPhase Processing = new(Kind.Processing);
        public static readonly PillPhase Coaching = new(Kind.Coaching);
        public static readonly PillPhase Rewriting = new(Kind.Rewriting);
        /// <summary>The coach had nothing this time.</summary>
        public static readonly PillPhase CoachClear = new(Kind.CoachClear);
        public static readonly PillPhase Idle = new(Kind.Idle);

        /// <summary>
        /// The attempt rides in More, which StatusWords reads for the retrying status.
        /// </summary>
        public static PillPhase Retrying(int attempt)
            => new(Kind.Retrying, More: attempt);

        /// <summary>
        /// More here is the count of further tips, the same field Retrying uses for its attempt.
        /// </summary>
        public static PillPhase ShowTip(CoachTip tip, IReadOnlyList<CoachAside> also, int more) =>
            new(Kind.Tip, Tip: tip, Also: also, More: more);

        /// <summary>A takeaway, to be read back the other way.</summary>
        public static PillPhase ShowTranslation(TranslationCard card) => new(Kind.Translated, Card: card);

        /// <summary>One sentence of advice promoted to a card.</summary>
        public static PillPhase ShowProTip(ProTip tip) => new(Kind.ProTip, Pro: tip);

        /// <summary>The visit's end-of-session congratulations.</summary>
        public static PillPhase Celebrate(IReadOnlyList<string> words) =>
            new(Kind.Celebrating, Words: words);

        /// <summary>
        /// Only tips, translations and pro tips count as cards. Celebrating is not a card, though
        /// it is interactive.
        /// </summary>
        public bool IsCard => Kind is Kind.Tip or Kind.Translated or Kind.ProTip;

        /// <summary>Whether this phase is a status: processing, coaching, rewriting or retrying.</summary>
        public bool IsStatus => Kind is Kind.Retrying or Kind.Coaching or Kind.Rewriting or Kind.Processing;
    }
}
