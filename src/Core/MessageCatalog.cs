/*
 * Maps each PillMessage to a MessageDef row: its severity, its effect on a dictation take, its
 * line count, the ways it goes away, and its controls and action. Separately, it maps some
 * messages to an optional RichDetail for the bubble's Detail button. MessageCatalog.Def builds the
 * row from a switch, and MessageDef derives its rank, two-line detail key, timeout and signal
 * clearing from that row's fields. All runs Def over PillMessages.All, so one message without a
 * row makes it throw. Every string here is a resource key or an icon name, not display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorneVik.Core;

/// <summary>One catalogue row. <see cref="DetailKey"/> exists only for two-line plain tooltips.</summary>
public sealed record MessageDef(
    PillMessage Id,
    MessageSeverity Severity,
    TakeEffect TakeEffect,
    IReadOnlySet<MessageExit> Exits,
    MessageControls Controls,
    MessageAction? Action,
    int Lines,
    bool DetailFromArgument = false)
{
    /// <summary>True when the message can be dismissed, so it stays until acted on (outage, daily limit,
    /// mic denied, pause, sign-in).</summary>
    public bool Sticky => Exits.Contains(MessageExit.Dismiss);

    /// <summary>
    /// Notices always rank 0 whatever their TakeEffect, and only errors take the effect's rank. For
    /// example, Updating and Outage share TakeEffect.End(endDictation: true), yet Updating ranks 0
    /// while Outage ranks whatever that effect reports.
    /// </summary>
    public int Rank => Severity == MessageSeverity.Notice ? 0 : TakeEffect.Rank;

    /// <summary>
    /// A two-line message whose own key begins with "win." gets "win.pill.msgDetail." plus its
    /// name; any other two-line message gets "pill.msgDetail." plus its name. In the catalogue that
    /// covers Outage and UpdatePaused. DailyLimit has two lines but sets DetailFromArgument, so its
    /// second line comes from a supplied argument and this yields null.
    /// </summary>
    public string? DetailKey => Lines == 2 && !DetailFromArgument
        ? (PillMessages.Key(Id).StartsWith("win.", StringComparison.Ordinal) ? "win." : "") + "pill.msgDetail." + PillMessages.Name(Id)
        : null;

    /// <summary>
    /// Takes the shortest timeout exit, so a row with several would close at the earliest one.
    /// Updating, with Time(8) beside a ServerUp signal, gives 8. Rows with no timeout exit, such as
    /// Outage or MicDenied, give null, because Min over an empty nullable sequence returns null;
    /// those messages wait for another exit.
    /// </summary>
    public double? Timeout => Exits.Where(e => e.Kind == MessageExitKind.Timeout).Select(e => (double?)e.Seconds).Min();

    /// <summary>
    /// Builds the same Cleared exit the catalogue used and looks it up in the set, so a match
    /// depends on MessageExit values comparing equal by content. For example, MicDead clears on
    /// SoundDetected and MicNotFound on MicReconnected.
    /// </summary>
    public bool ClearsOn(MessageSignal signal) => Exits.Contains(MessageExit.Cleared(signal));
}

/// <summary>The display catalogue. Names and details are resource keys; callers localise at the boundary.</summary>
public static class MessageCatalog
{
    /// <summary>
    /// Builds a fresh MessageDef, with its own hash set of exits, on every call; nothing is cached.
    /// </summary>
    public static MessageDef Def(PillMessage id)
    {
        // Short static helpers that keep each table row on one line; they only wrap the
        // MessageExit factories.
        static MessageExit Time(double s) => MessageExit.Timeout(s);
        static MessageExit On(MessageSignal s) => MessageExit.Cleared(s);

        // Captures id from the enclosing method so rows need not repeat it. ToHashSet drops any
        // duplicate exit in the array. The defaults mean no controls, no action, and a detail line
        // taken from the resource catalogue rather than from an argument.
        MessageDef Row(
            MessageSeverity severity,
            TakeEffect effect,
            int lines,
            MessageExit[] exits,
            MessageControls controls = MessageControls.None,
            MessageAction? action = null,
            bool detailFromArgument = false) =>
            new(id, severity, effect, exits.ToHashSet(), controls, action, lines, detailFromArgument);

        // Messages joined with "or" share one row. The discard arm throws
        // ArgumentOutOfRangeException, so a PillMessage value added without a row fails here at
        // runtime rather than at compile time.
        return id switch
        {
            PillMessage.Outage => Row(MessageSeverity.Error, TakeEffect.End(endDictation: true), 2, [MessageExit.Dismiss, On(MessageSignal.ServerUp)], action: MessageAction.Retry),
            PillMessage.Updating => Row(MessageSeverity.Notice, TakeEffect.End(endDictation: true), 1, [On(MessageSignal.ServerUp), Time(8)]),
            PillMessage.UpdatePaused => Row(MessageSeverity.Error, TakeEffect.End(), 2, [MessageExit.Dismiss], action: MessageAction.Update),
            PillMessage.NothingDictatedYet => Row(MessageSeverity.Notice, TakeEffect.OutsideTake, 1, [Time(2.5)]),
            PillMessage.NoSpeech => Row(MessageSeverity.Error, TakeEffect.End(), 1, [Time(4)]),
            PillMessage.SavedToHistory => Row(MessageSeverity.Notice, TakeEffect.End(), 1, [Time(4)]),
            PillMessage.PasteCopied => Row(MessageSeverity.Notice, TakeEffect.End(endDictation: true), 1, [MessageExit.Dismiss, Time(5)]),
            PillMessage.TranslateUnavailable => Row(MessageSeverity.Notice, TakeEffect.Continue, 1, [Time(2.5), MessageExit.TakeEnds], MessageControls.Take),

            PillMessage.DailyLimit => Row(MessageSeverity.Error, TakeEffect.BlockStart, 2, [MessageExit.Dismiss, Time(8)], detailFromArgument: true),
            PillMessage.DailyLimitEveryone => Row(MessageSeverity.Error, TakeEffect.BlockStart, 1, [MessageExit.Dismiss, Time(8)]),
            PillMessage.MicDenied => Row(MessageSeverity.Error, TakeEffect.BlockStart, 1, [MessageExit.Dismiss], action: MessageAction.OpenSettings),
            PillMessage.MicTooQuiet => Row(MessageSeverity.Notice, TakeEffect.End(), 1, [Time(4)], MessageControls.Mic),
            PillMessage.MicNoSound => Row(MessageSeverity.Error, TakeEffect.End(), 1, [MessageExit.Dismiss, Time(6)], MessageControls.Mic),
            PillMessage.MicDead => Row(MessageSeverity.Error, TakeEffect.Continue, 1, [On(MessageSignal.SoundDetected), MessageExit.TakeEnds], MessageControls.Mic | MessageControls.Cancel | MessageControls.Confirm),
            PillMessage.MicNotFound => Row(MessageSeverity.Error, TakeEffect.BlockStart, 1, [On(MessageSignal.MicReconnected), Time(6)], MessageControls.Mic),
            PillMessage.MicNotResponding => Row(MessageSeverity.Error, TakeEffect.BlockStart, 1, [MessageExit.Dismiss, Time(6)], MessageControls.Mic),
            PillMessage.MicWontStart => Row(MessageSeverity.Error, TakeEffect.BlockStart, 1, [MessageExit.Dismiss, On(MessageSignal.MicReconnected)], MessageControls.Mic),
            PillMessage.MicBackOn or PillMessage.MicUsing or PillMessage.MicSwitched => Row(MessageSeverity.Notice, TakeEffect.Continue, 1, [Time(2.5), MessageExit.TakeEnds], MessageControls.Take),
            PillMessage.MicNoneConnected => Row(MessageSeverity.Error, TakeEffect.BlockStart, 1, [On(MessageSignal.MicReconnected), MessageExit.Dismiss], MessageControls.Mic),
            PillMessage.AirPodsTip => Row(MessageSeverity.Notice, TakeEffect.OutsideTake, 1, [Time(4)]),
            PillMessage.SignInToDictate => Row(MessageSeverity.Error, TakeEffect.BlockStart, 1, [MessageExit.Dismiss, On(MessageSignal.SignedIn)], action: MessageAction.SignIn),
            PillMessage.SessionExpired => Row(MessageSeverity.Error, TakeEffect.End(endDictation: true), 1, [MessageExit.Dismiss, On(MessageSignal.SignedIn)], action: MessageAction.SignIn),
            PillMessage.ChoosePlanToKeepDictating => Row(MessageSeverity.Error, TakeEffect.End(endDictation: true), 1, [MessageExit.Dismiss, On(MessageSignal.PlanChosen)], action: MessageAction.ChoosePlan),
            PillMessage.FreeWordsUsedUp or PillMessage.ChoosePlanToStart => Row(MessageSeverity.Error, TakeEffect.BlockStart, 1, [MessageExit.Dismiss, On(MessageSignal.PlanChosen)], action: MessageAction.ChoosePlan),
            PillMessage.EnterInviteCode => Row(MessageSeverity.Error, TakeEffect.BlockStart, 1, [MessageExit.Dismiss, On(MessageSignal.PlanChosen)], action: MessageAction.OpenSettings),

            PillMessage.TransformSelectText => Row(MessageSeverity.Notice, TakeEffect.OutsideTake, 1, [Time(2.5)]),
            PillMessage.ProofreadTooLong => Row(MessageSeverity.Notice, TakeEffect.OutsideTake, 1, [Time(3.5)]),
            PillMessage.ProofreadFailed => Row(MessageSeverity.Error, TakeEffect.OutsideTake, 1, [MessageExit.Dismiss, Time(6)], action: MessageAction.Retry),
            PillMessage.CopiedInstead => Row(MessageSeverity.Notice, TakeEffect.OutsideTake, 1, [Time(4)]),
            _ => throw new ArgumentOutOfRangeException(nameof(id), id, "a PillMessage case without a catalogue row")
        };
    }

    /// <summary>
    /// Re-evaluated on every access into a new list in PillMessages.All order; a single missing row
    /// makes the whole property throw from Def.
    /// </summary>
    public static IReadOnlyList<MessageDef> All => PillMessages.All.Select(Def).ToList();

    /// <summary>What the bubble's Detail button opens. Ordinary pairs are an icon, a title and a body;
    /// icon-only statements are an icon and a body.</summary>
    public static RichDetail? Detail(PillMessage id) => id switch
    {
        PillMessage.MicTooQuiet or PillMessage.MicNoSound or PillMessage.MicDead => new(
            "mic.slash", "pill.detail.noSound.title", "pill.detail.noSound.body",
            DetailControl.MicrophonePicker,
            [new("pill.detail.micSettings", DetailAction.Open(DetailPlace.Microphone))]),

        PillMessage.Outage => new("icloud.slash", "pill.detail.outage.title", "pill.detail.outage.body"),
        PillMessage.NoSpeech => new("mic.slash", null, "pill.detail.noSpeech.body"),
        PillMessage.SavedToHistory => new("clock", null, "pill.detail.savedToHistory.body"),
        PillMessage.MicDenied => new("lock.shield", null, "win.pill.detail.micDenied.body",
            Buttons: [new("win.permission.openWindowsSettings", DetailAction.Open(DetailPlace.SystemMicrophonePrivacy))]),
        PillMessage.MicNotFound or PillMessage.MicNotResponding or PillMessage.MicWontStart or PillMessage.MicNoneConnected =>
            new("mic.badge.xmark", null, "pill.detail.micMissing.body", DetailControl.MicrophonePicker),
        PillMessage.PasteCopied => new("doc.on.clipboard", "pill.detail.pasteCopied.title", "win.pill.detail.pasteCopied.body"),
        PillMessage.SessionExpired => new(
            "person.crop.circle.badge.exclamationmark",
            null,
            "win.pill.detail.sessionExpired.body",
            Buttons: [new("pill.msgAction.signIn", new DetailAction(DetailActionKind.SignIn, DetailPlace.SpokenLanguages))]),
        PillMessage.ChoosePlanToKeepDictating or PillMessage.FreeWordsUsedUp or PillMessage.ChoosePlanToStart => new(
            "creditcard",
            "pill.detail.plan.title",
            "pill.detail.plan.body",
            DetailControl.PlanPrices,
            [new("pill.msgAction.choosePlan", new DetailAction(DetailActionKind.ChoosePlan, DetailPlace.SpokenLanguages))]),
        PillMessage.TranslateUnavailable => new(
            "translate",
            "translate.tooltip.unavailable.title",
            "translate.tooltip.unavailable.body",
            Buttons: [new("translate.tooltip.unavailable.link", DetailAction.Open(DetailPlace.SpokenLanguages))]),
        _ => null
    };
}
