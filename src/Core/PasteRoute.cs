using System;
using System.Linq;

namespace NorneVik.Core;

/// <summary>
/// Decides where an automatic paste goes and whether it landed. Pure,
/// so every decision is testable without a desktop.
/// </summary>
public static class PasteRoute
{
    /// <summary>What a paste acts on: a process and its executable.</summary>
    public readonly record struct App(uint Pid, string Exe);

    /// <param name="keyDownApp">The app the interaction named at key-down.
    /// When present it is the answer, checked first and unconditionally.</param>
    /// <param name="lastOtherApp">The last frontmost app that was not this
    /// process. Consulted only when the interaction passed no app, and
    /// ignored when it is our own.</param>
    /// <param name="own">This process's id.</param>
    public static App? Target(App? keyDownApp, App? lastOtherApp, uint own)
        => keyDownApp ?? (lastOtherApp is { Pid: uint p } last && p != own ? lastOtherApp : null);

    /// <param name="target">The app the answer belongs in.</param>
    /// <param name="targetAlive">Whether that app still exists. Checked
    /// BEFORE it is activated.</param>
    /// <param name="frontmost">Which app the desktop currently reports in the
    /// foreground.</param>
    /// <param name="ourUITouched">Whether the paste request came in via one of
    /// OUR OWN UI clicks. Then a target other than this process is activated
    /// first even when it already reports as frontmost.</param>
    public static Step Plan(App? target, bool targetAlive, App? frontmost, uint own, bool ourUITouched)
    {
        // With no usable target, nothing is activated or posted, so the answer only goes to the
        // clipboard.
        if (Resolved(target, frontmost, own) is not { } landing) return Step.CopyOnly(Reason.NoTarget);
        if (!targetAlive) return Step.CopyOnly(Reason.TargetGone);
        // Already frontmost normally means post at once. After a click in our own UI, the target
        // is activated again even when it is reported frontmost, unless the target is this
        // process.
        return frontmost?.Pid == landing.Pid ? (ourUITouched && landing.Pid != own ? Step.ActivateFirst : Step.Post) : Step.ActivateFirst;
    }

    /// <summary>
    /// The target, or failing that the frontmost app unless that is this
    /// process.
    /// </summary>
    public static App? Resolved(App? target, App? frontmost, uint own)
        => target ?? (frontmost is { Pid: uint p } && p != own ? frontmost : null);

    /// <summary>
    /// <b>Did the target come forward?</b> After <see cref="Step.ActivateFirst"/>
    /// the paste is only sent when the target is now frontmost; otherwise the
    /// answer stays on the clipboard.
    /// </summary>
    public static Step AfterActivation(App target, App? frontmost)
        => frontmost?.Pid == target.Pid ? Step.Post : Step.CopyOnly(Reason.DidNotComeForward);

    /// <summary>
    /// The clipboard is put back only when nothing has replaced our copy
    /// since, and the answer is not meant to stay there for the user.
    /// </summary>
    public static bool RestoresClipboard(uint ourSequence, uint nowSequence, bool keepForUser)
        => !keepForUser && ourSequence == nowSequence;

    /// <summary>
    /// A reading of the focused element and the text it holds.
    /// </summary>
    public readonly record struct FieldProbe(string Element, string Value);

    /// <summary>
    /// The verdict on a single paste, judged from readings of the focused field taken before and
    /// after.
    /// </summary>
    public enum Landing
    {
        /// <summary>The pasted run's last words are now present where
        /// they were not.</summary>
        Confirmed,
        /// <summary>The tail is absent and nothing else changed before
        /// the deadline ran out.</summary>
        Missed,
        /// <summary>Nothing can be concluded from the readings.</summary>
        Unknown,
    }

    /// <summary>
    /// <b>What did the paste do to the place it landed?</b>
    /// </summary>
    public static Landing Classify(FieldProbe? before, FieldProbe? after, string text, bool deadlineHit)
    {
        // Reading the box failed entirely.
        if (after is not { Value: { } now }) return Landing.Unknown;
        // The needle is the tail of the pasted text. For "one two three four five six seven" it is
        // "two three four five six seven".
        string needle = Signature(text);
        // The paste itself tells us nothing when its text carries no
        // words to look for.
        if (needle.Length == 0) return Landing.Unknown;

        // Without a prior reading of the same element, there is nothing to compare against.
        // Finding the tail counts as proof, and not finding it proves nothing.
        if (before is not { Value: { } was } || before.Value.Element != after.Value.Element)
            return Count(needle, now) > 0 ? Landing.Confirmed : Landing.Unknown;

        // Comparing counts rather than presence means a field that already held the same tail
        // still confirms only when one more copy appears.
        if (Count(needle, now) > Count(needle, was)) return Landing.Confirmed;
        // The field changed some other way, or the window has not run
        // out yet: no verdict.
        if (now != was) return Landing.Unknown;
        // The field is unchanged, so a miss is declared only once the watch window has run out.
        return deadlineHit ? Landing.Missed : Landing.Unknown;
    }

    /// <summary>
    /// What the caller reports for a landing, with the delay it is given.
    /// Secure input can never be verified, so the answer is kept on the
    /// clipboard.
    /// </summary>
    public static (Outcome Outcome, TimeSpan? Keep) Settle(Landing landing, bool secureInput)
    {
        // Secure input overrides any landing, and no restore delay is given.
        if (secureInput) return (Outcome.PastedKeptOnClipboard, null);
        // A confirmed paste gets a zero delay, and an unknown one waits LateRestore. A miss gets
        // no delay, which leaves the answer where the user can reach it.
        return landing switch
        {
            Landing.Confirmed => (Outcome.Pasted, TimeSpan.Zero),
            Landing.Unknown => (Outcome.PastedUnverified, LateRestore),
            // The paste provably did not arrive.
            _ => (Outcome.Missed, null),
        };
    }

    /// <summary>
    /// The last six whitespace-separated words of the text, joined by
    /// single spaces.
    /// </summary>
    public static string Signature(string text)
    {
        // RemoveEmptyEntries drops the empty pieces that runs of whitespace would leave, so "a  b"
        // gives two words.
        string[] words = text.Split(NoSeparators, StringSplitOptions.RemoveEmptyEntries);
        // Fewer than six words means all of them are kept: Max clamps the skip count at 0.
        return string.Join(' ', words.Skip(Math.Max(0, words.Length - 6)));
    }

    /// <summary>
    /// Non-overlapping occurrences of <paramref name="needle"/> in
    /// <paramref name="field"/>, with whitespace runs collapsed to single
    /// spaces.
    /// </summary>
    public static int Count(string needle, string field)
    {
        // The field is normalised the same way the needle was built, so a tail broken across lines
        // or by double spaces in the field still matches.
        string words = string.Join(' ', field.Split(NoSeparators, StringSplitOptions.RemoveEmptyEntries));
        int n = 0;
        // Each search resumes after the previous match, so matches never overlap. For the needle
        // "a a" in "a a a", the count is 1.
        for (int i = words.IndexOf(needle, StringComparison.Ordinal); i >= 0; i = words.IndexOf(needle, i + needle.Length, StringComparison.Ordinal)) n++;
        return n;
    }

    /// <summary>No separators given: Split breaks on whitespace.</summary>
    private static readonly char[] NoSeparators = [];

    /// <summary>How long a paste is watched before a miss can be declared.</summary>
    public static readonly TimeSpan VerifyDeadline = TimeSpan.FromSeconds(2);

    /// <summary>How often the field is read while watching.</summary>
    public static readonly TimeSpan VerifyPoll = TimeSpan.FromMilliseconds(100);

    /// <summary>The delay an unverified paste is given.</summary>
    public static readonly TimeSpan LateRestore = TimeSpan.FromSeconds(2.5);

    /// <summary>What to do with the answer: paste, activate first, or only copy.</summary>
    public readonly record struct Step(StepKind Kind, Reason? Why = null)
    {
        /// <summary>
        /// Shared instances, because Post and ActivateFirst never carry a reason.
        /// </summary>
        public static readonly Step Post = new(StepKind.Post, null);
        public static readonly Step ActivateFirst = new(StepKind.ActivateFirst, null);

        /// <summary>
        /// Only copying always carries a reason, which ToString shows as "CopyOnly(TargetGone)".
        /// </summary>
        public static Step CopyOnly(Reason why) => new(StepKind.CopyOnly, why);

        public override string ToString()
            => Why is { } why ? $"{Kind}({why})" : Kind.ToString();
    }

    /// <summary>How a paste ended, as the caller reports it.</summary>
    public readonly record struct Outcome(OutcomeKind Kind, Reason? Why = null)
    {
        public static readonly Outcome Pasted = new(OutcomeKind.Pasted, null);
        public static readonly Outcome PastedUnverified = new(OutcomeKind.PastedUnverified, null);
        public static readonly Outcome PastedKeptOnClipboard = new(OutcomeKind.PastedKeptOnClipboard, null);
        public static readonly Outcome Missed = new(OutcomeKind.Missed, null);

        /// <summary>Anything but a paste that went in needs a notice.</summary>
        public bool NeedsNotice => Kind is not (OutcomeKind.Pasted or OutcomeKind.PastedUnverified);

        /// <summary>Whether a paste was sent at all.</summary>
        public bool Posted => Kind is not (OutcomeKind.Missed or OutcomeKind.CopiedOnly);

        /// <summary>Whether the paste is taken as having gone in.</summary>
        public bool Landed => Kind is OutcomeKind.Pasted or OutcomeKind.PastedUnverified;

        public override string ToString()
            => Why is { } why ? $"{Kind}({why})" : Kind.ToString();
    }

    /// <summary>
    /// NeedsNotice, Posted and Landed each test membership in this enum, so a new kind has to be
    /// placed in each of them.
    /// </summary>
    public enum OutcomeKind
    {
        Pasted,
        PastedUnverified,
        PastedKeptOnClipboard,
        Missed,
        CopiedOnly,
    }

    /// <summary>
    /// Why a paste fell back to copying only.
    /// </summary>
    public enum Reason
    {
        NoTarget,
        TargetGone,
        DidNotComeForward,
    }

    public enum StepKind
    {
        Post,
        ActivateFirst,
        CopyOnly,
    }
}
