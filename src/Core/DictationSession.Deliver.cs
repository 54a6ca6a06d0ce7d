using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorneVik.Platform;

namespace NorneVik.Core;

public sealed partial class DictationSession
{
    /// <summary>
    /// The delivery of a finished cursor take: the server is asked for its text, the text waits
    /// for the take it follows, is pasted at the cursor and filed in history, and the coach and the
    /// score are asked about it. A take that brings back nothing, or fails, is filed so it can be
    /// tried again, and the pill says why.
    /// </summary>
    private async Task TranscribeAndDeliverAsync(Take take, byte[] wav, float peak, byte[] tail,
        AudioUploader? pendingUpload, ReleaseGrace.Report? graceReport, double duration, bool wasQuiet,
        bool wantsCoaching, FormattingLevel wantsFormatting, bool wantsTranslate, string? otherLanguage,
        bool wantsGaps, DictationMeta? meta, IReadOnlyList<string> keywords, CancellationToken cancel)
    {
        // The slices' own id names the take in the network trace, so both lanes land on one row.
        var traceId = pendingUpload?.Id ?? Guid.NewGuid().ToString();
        NetTrace.Shared.KeyUp(traceId);
        var keyUp = take.KeyUp ?? DateTimeOffset.UtcNow;
        // The sentence this take continues, when it is already on screen, rides along so the
        // formatting reads it as one.
        var prior = take.ContinuesPrevious && take.Previous?.Pasted is { } shown
            ? ContinuationRule.PriorTail(shown) : null;
        ServerClient.Transcription result;
        bool streamed;
        try
        {
            (result, streamed) = await SendTakeAsync(pendingUpload is { } uploader ? uploader.HandleAsync : null, tail,
                (upload, sentTail, attempt, fresh, token) => ServerClient.Shared.TranscribeAsync(wav,
                    wantsCoaching, wantsCoaching, wantsFormatting, wantsTranslate, keywords, upload, sentTail,
                    graceReport, meta, attempt, fresh, token, wantsGaps, prior),
                traceId, cancel);
        }
        catch (OperationCanceledException) when (take.Cancelled || cancel.IsCancellationRequested)
        {
            // ✕ already settled the take and released the pill.
            pendingUpload?.Discard();
            return;
        }
        catch (Exception ex)
        {
            NetTrace.Shared.Failed(traceId, ex);
            Log.Error("Session", "Dictation failed: " + ex.Message);
            pendingUpload?.Discard();
            if (take.Cancelled) return;
            var entry = HistoryStore.Shared.RecordFailure(wav, duration, meta?.AppId);
            var owner = OwnsSurface(take);
            Settle(take);
            if (ex is ServerException { Kind: ServerErrorKind.DailyLimit } server
                && DailyLimit.From(server.Code, server.RetryAfter, DateTimeOffset.UtcNow) is { } limit)
            {
                _dailyLimit = limit;
                if (!owner || !Raise(limit.Message, limit.Detail(DateTimeOffset.UtcNow))) ReleaseSurface();
                return;
            }
            var (label, words) = DeliveryFailure(ex);
            if (!owner || !Raise(label, words, retry: RetryDictation(wav, entry, meta?.AppId))) ReleaseSurface();
            return;
        }

        var totalMs = (int)(DateTimeOffset.UtcNow - keyUp).TotalMilliseconds;
        NetTrace.Shared.Answered(traceId, pendingUpload != null, pendingUpload != null && !streamed);
        _ = Fire(() => ServerClient.Shared.ReportTimingAsync(pendingUpload != null ? "streamed" : "monolithic",
            totalMs, (int)(duration * 1000), streamed));
        Signal(MessageSignal.ServerUp);
        if (take.Cancelled) return;

        var outcome = TakeOutcomes.Resolve(result.Text, result.Speech, new MicSummary(peak));
        Log.Notice("Session", $"take answered in {totalMs} ms ({(streamed ? "streamed" : "whole recording")}): {outcome}"
            + (wasQuiet ? ", quiet microphone" : ""));
        if (outcome != TakeOutcome.Paste)
        {
            // Nothing to paste: a voiceless capture is filed as such, an empty answer as a
            // recording to try again.
            if (outcome == TakeOutcome.NoSpeech)
                HistoryStore.Shared.RecordNoSpeech(wav, duration, Settings.Shared.KeepAudio, meta?.AppId);
            else if (outcome != TakeOutcome.NoSound)
                HistoryStore.Shared.RecordFailure(wav, duration, meta?.AppId);
            var owner = OwnsSurface(take);
            Settle(take);
            if (!owner || EmptyTakeNotice(outcome) is not { } notice || !Raise(notice)) ReleaseSurface();
            return;
        }

        // Text lands in the order the takes were spoken: a take still delivering before this one
        // goes first.
        if (take.Previous is { IsDone: false } previous) await previous.DoneAsync();
        if (take.Cancelled) return;
        var translated = result.Outcome == ServerClient.TranslateOutcome.Translated;
        var text = result.Text;
        // A later take that continues this sentence takes its full stop.
        if (take.StripFinalStop) text = ContinuationRule.StrippingFinalStop(text);
        if (take.ContinuesPrevious && take.Previous?.Pasted is { } before)
        {
            if (ContinuationRule.MidSentence(before)) text = ContinuationRule.LowercasingFirstWord(text, before, keywords);
            text = ContinuationRule.Joining(text, before);
        }
        var entryId = HistoryStore.Shared.Record(text.Trim(),
            result.Outcome == ServerClient.TranslateOutcome.TranslateFailed ? null : result.RawText,
            wav, duration, Settings.Shared.KeepAudio, meta?.AppId, translated);
        take.PasteStarted = true;
        var delivery = await CursorPaster.PasteAsync(text, take.TargetApp, "take");
        take.Pasted = text;
        NetTrace.Shared.Pasted(traceId);
        if (delivery.Landed) CorrectionWatcher.Shared.Arm(text);
        GetStarted.Shared.Mark(GetStarted.Step.Dictate);
        EmitTip(new TipEvent.TakeFinished(new TakeEvidence(wantsTranslate, otherLanguage, Array.Empty<GapWord>())
        {
            EntryId = entryId,
            TipShownDuringTake = take.HoldTipShown,
            SelectedWords = take.SelectedWords,
            CopiedNoTarget = delivery.Kind == PasteRoute.OutcomeKind.CopiedOnly && delivery.Why == PasteRoute.Reason.NoTarget,
            Translated = translated,
            FromBar = take.FromBar,
        }));
        if (result.Outcome != ServerClient.TranslateOutcome.TranslateFailed)
        {
            var read = result.RawText ?? result.Text;
            if (!translated) RequestScore(read, duration, entryId);
            if (wantsCoaching)
                RequestCoaching(read, result.CoachId, result.RecordId, entryId, wantsTranslate,
                    translated ? result.Text : null, wantsGaps, otherLanguage);
        }
        var owns = OwnsSurface(take);
        Settle(take);
        // Text left on the clipboard is said; otherwise the pill goes to the coach or away.
        if (!owns || !delivery.NeedsNotice || !Raise(PillMessage.PasteCopied)) ReleaseSurface();
    }

    /// <summary>
    /// Sends a finished take. When slices went up while it was recorded, the upload's id and
    /// the unsent tail race the whole recording, which leaves once the upload is slow to
    /// answer (<see cref="StreamHedge"/>); otherwise the whole recording goes alone. A service
    /// that is unavailable is asked again on <see cref="DictationRetry"/>'s schedule, retries
    /// and the hedge's own leg on a fresh connection. An expired upload is the client's to
    /// resend, inside <paramref name="transcribe"/>.
    /// </summary>
    internal static async Task<(ServerClient.Transcription Result, bool Streamed)> SendTakeAsync(
        Func<Task<UploadHandle?>>? handle, byte[] tail,
        Func<UploadHandle?, byte[]?, int, bool, CancellationToken, Task<ServerClient.Transcription>> transcribe,
        string traceId, CancellationToken cancel, TimeSpan? hedgeAfter = null)
    {
        var streaming = handle != null;
        var first = DateTime.UtcNow;
        UnavailableReason? lastError = null;
        for (var attempt = 1; ; attempt++)
        {
            var number = attempt;
            async Task<ServerClient.Transcription> Leg(UploadHandle? upload, CancellationToken token)
            {
                using var both = CancellationTokenSource.CreateLinkedTokenSource(token, cancel);
                return await NetTrace.Tagged(new NetTrace.Tag(traceId, upload != null ? "stream" : "batch", number),
                    () => transcribe(upload, upload != null ? tail : null, number,
                        NetSessions.UseFresh(upload != null, number, streaming), both.Token));
            }
            try
            {
                var (result, streamed) = handle != null
                    ? await StreamHedge.RaceAsync<UploadHandle, ServerClient.Transcription>(handle!, Leg, hedgeAfter)
                    : (await Leg(null, CancellationToken.None), false);
                if (lastError is { } reason) ReportRetry(number, true, reason);
                return (result, streamed);
            }
            catch (ServerException e) when (e.Reason is { } reason)
            {
                var wait = cancel.IsCancellationRequested ? null
                    : DictationRetry.NextDelay(number, e.RetryAfter, DateTime.UtcNow - first);
                if (wait is not { } delay)
                {
                    if (number > 1) ReportRetry(number, false, reason);
                    throw;
                }
                lastError = reason;
                Log.Notice("Session", $"transcription attempt {number} unavailable ({reason}) — trying again in {delay.TotalMilliseconds:F0} ms");
                await Task.Delay(delay, cancel);
            }
        }
    }

    /// <summary>What the pill says for a take that brought back nothing to paste.</summary>
    internal static PillMessage? EmptyTakeNotice(TakeOutcome outcome) => outcome switch
    {
        TakeOutcome.NoSpeech => PillMessage.NoSpeech,
        TakeOutcome.NoSound => PillMessage.MicNoSound,
        TakeOutcome.TooQuiet => PillMessage.MicTooQuiet,
        // An empty answer from a sounding microphone: the recording waits in history.
        TakeOutcome.Silence => PillMessage.SavedToHistory,
        _ => null,
    };

    /// <summary>
    /// The notice for a take the server did not transcribe, with the server's own sentence
    /// where it refused the take.
    /// </summary>
    internal static (PillMessage Label, string? Words) DeliveryFailure(Exception error) => error is ServerException server
        ? server.Kind switch
        {
            ServerErrorKind.Unauthorized => (PillMessage.SessionExpired, null),
            ServerErrorKind.SubscriptionRequired => (PillMessage.ChoosePlanToKeepDictating, null),
            ServerErrorKind.NotSignedIn => (PillMessage.SignInToDictate, null),
            ServerErrorKind.UpdateRequired => (UpdateMessage, null),
            ServerErrorKind.Refused => (PillMessage.Outage, ExternalOrNull(server.Message, PillMessage.Outage)),
            _ => (PillMessage.Outage, null),
        }
        : (PillMessage.Outage, null);
}
