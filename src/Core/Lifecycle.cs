using System.Text.Json;

namespace NorneVik.Core;

/// <summary>
/// Mirrors the Swift `TakeEffect`: a <see cref="TakeEvent"/>'s consequence
/// for the take lifecycle (spec "The take lifecycle" / "Lifecycle mapping").
///
/// Carries an explicit <see cref="CopyWords"/>: the timeout event ends the
/// take WITH copying, but the phased event's own labelling conflates the
/// two — `block-decision-needed` is labelled `retryable: false`, yet the
/// Block requires TWO timeouts whenever a speech segment is in progress (only
/// "no possible recognition" Blocks on the first), so the client derives the
/// distinction; a non-empty dictionary at a Block is that first-timeout case.
/// Carrying the flag inside the effect keeps its one producer and one
/// consumer together, instead of recomputing it at the call site.
/// </summary>
public readonly record struct TakeEffect(TakeEffectKind Kind, bool CopyWords = false)
{
    /// <summary>
    /// Continue keeps the take running — a message may still be on screen
    /// from seconds ago. (Ranked below Block and End — see below — but not
    /// the lowest: the Both voices' model is encoded as the
    /// message's completion, not a fold rule.)
    /// </summary>
    public static readonly TakeEffect Continue = new(TakeEffectKind.Continue);

    /// <summary>
    /// First retryable failure while capture is active: keep capturing into
    /// retry grace, with the take's dictionary replaced by the block preview.
    /// </summary>
    public static readonly TakeEffect BlockStart = new(TakeEffectKind.BlockStart);

    /// <summary>
    /// CopyWords is set only through End. The static Continue, BlockStart and OutsideTake all carry
    /// false.
    /// </summary>
    public static TakeEffect End(bool endDictation = false) => new(TakeEffectKind.End, endDictation);

    /// <summary>
    /// No active take (`ignored:*`, redundant): the one event that never
    /// outranks a message — an `ignored:take-inactive` must not close a
    /// visible message outright; it only loses the DB race to events that do
    /// mean something.
    /// </summary>
    public static readonly TakeEffect OutsideTake = new(TakeEffectKind.OutsideTake);

    /// <summary>
    /// Relative weight, for ordering concurrently visible messages by which
    /// state won the race — not a fold over both (see `OverlayPill.
    /// TransientMessages`). The prior global minimum-fold framing did the job
    /// until block preview existed; it is not restored.
    ///
    /// <para>Anchored by a device failure: a No-speech warning flipped to
    /// "saved" next to a pill that still claimed to be recording, so a glance
    /// could not tell the two apart.</para>
    /// </summary>
    public int Rank => Kind switch
    {
        TakeEffectKind.BlockStart => 4,
        TakeEffectKind.End => 3,
        TakeEffectKind.Continue => 2,
        _ => 1,
    };
}

/// <summary>
/// Why a status message left the screen — the overlay fades on any of these.
///
/// Explicit <see cref="Signal"/> clears key on the signal: a stale occurrence
/// delivered late while a newer one of the same signal holds the slot leaves
/// the newer one alone (the retained watcher re-sees the event at flush, so
/// no transition is lost). This was a reason string back when the
/// decision crossed a process boundary as text; the signal itself now travels
/// the actor message unchanged, with no encode/decode in between.
/// </summary>
public readonly record struct MessageExit(
    MessageExitKind Kind,
    double Seconds = 0,
    MessageSignal Signal = MessageSignal.SoundDetected)
{
    /// <summary>
    /// Dismiss and TakeEnds carry no duration and keep the default Signal. Only a Cleared exit's
    /// Signal is meaningful.
    /// </summary>
    public static readonly MessageExit Dismiss =
        new(MessageExitKind.Dismiss);
    /// <summary>
    /// TakeEnds means the message left because its take finished, as opposed to being dismissed or
    /// timing out.
    /// </summary>
    public static readonly MessageExit TakeEnds =
        new(MessageExitKind.TakeEnds);

    /// <summary>The message's timeout element elapsed.</summary>
    public static MessageExit Timeout(double seconds) =>
        new(MessageExitKind.Timeout, seconds);

    /// <summary>A later state retired this message's signal.</summary>
    public static MessageExit Cleared(MessageSignal signal) =>
        new(MessageExitKind.Cleared, Signal: signal);
}

/// <summary>
/// Mirrors the Swift <c>MessageAction.overlayTitleKey</c>: each action's
/// overlay-button localization key, so the
/// overlay renders a translated title instead of the raw locale string it
/// used to receive over the wire (<c>OverlayPillState.LocaleStrings</c> still
/// carries all the keys in every state; only the visible button tracks the
/// action). Each state's default and each key's English source are mirrored
/// from the retired Swift reference implementation
/// (<c>MessageUI.swift</c>) and are parity-pinned by
/// <c>OverlayLocalizationTests</c>.
/// </summary>
public static class MessageActions
{
    /// <summary>
    /// Any action not listed here, including future enum members, falls back to the update key
    /// rather than throwing.
    /// </summary>
    public static string TitleKey(this MessageAction action) => action switch
    {
        MessageAction.Retry => "pill.msgAction.retry",
        MessageAction.OpenSettings => "pill.msgAction.openSettings",
        MessageAction.ChoosePlan => "pill.msgAction.choosePlan",
        MessageAction.SignIn => "pill.msgAction.signIn",
        _ => "pill.msgAction.update",
    };
}
