/*
 * Drives DictationSession.SendTakeAsync with a transcribe function that records the form of each
 * leg and answers from a per-test rule. The checks are that a held upload sends its id and tail,
 * that an unstreamed take sends the whole recording, that a stalled upload is hedged on a fresh
 * connection after a timeout, that an outage is retried while an expired upload is not, and how an
 * empty take maps to a pill message.
 */
using NorneVik.Core;
using NorneVik.Platform;
using Xunit;

namespace NorneVik.Tests;

/// <summary>The delivery of a finished take, through DictationSession's own request half and verdicts.</summary>
public class DeliveryTests
{
    /// <summary>
    /// The form of one leg: the upload id or null, the tail bytes or null, the one-based attempt
    /// number, and whether a fresh connection was asked for.
    /// </summary>
    private sealed record Sent(string? UploadId, byte[]? Tail, int Attempt, bool Fresh);

    /// <summary>Stands where ServerClient.TranscribeAsync is called, noting which form each leg sent.</summary>
    private sealed class Legs(Func<Sent, Task<ServerClient.Transcription>> answer)
    {
        /// <summary>
        /// Appended under a lock because a hedged send may start legs from more than one task.
        /// </summary>
        public readonly List<Sent> Sent = new();

        /// <summary>
        /// Matches the transcribe delegate SendTakeAsync takes; the cancellation token is ignored,
        /// and each call is recorded before its answer is returned.
        /// </summary>
        public Task<ServerClient.Transcription> Transcribe(UploadHandle? upload, byte[]? tail, int attempt, bool fresh, CancellationToken _)
        {
            var sent = new Sent(upload?.Id, tail, attempt, fresh);
            lock (Sent) Sent.Add(sent);
            return answer(sent);
        }
    }

    /// <summary>
    /// Four bytes standing for the audio recorded after the last uploaded slice.
    /// </summary>
    private static readonly byte[] Tail = [1, 2, 3, 4];
    /// <summary>
    /// An already-completed transcription with the same text in both text fields.
    /// </summary>
    private static Task<ServerClient.Transcription> Said(string text) => Task.FromResult(new ServerClient.Transcription(text, text, null, null));

    [Fact]
    public async Task HeldUploadSendsItsIdAndTailAndNothingElse()
    {
        var legs = new Legs(_ => Said("hello there"));
        // The upload resolves at once, so exactly one leg goes out with "up-1", the tail, attempt
        // 1 and no fresh connection, and the result counts as streamed.
        var (result, streamed) = await DictationSession.SendTakeAsync(
            () => Task.FromResult<UploadHandle?>(new UploadHandle("up-1", 3)), Tail, legs.Transcribe, "t1", default);
        Assert.True(streamed);
        Assert.Equal("hello there", result.Text);
        Assert.Equal(new[] { new Sent("up-1", Tail, 1, false) }, legs.Sent);
    }

    [Fact]
    public async Task UnstreamedTakeSendsTheWholeRecordingOnThePool()
    {
        var legs = new Legs(_ => Said("hi"));
        // A null upload getter sends the whole recording: the leg has neither id nor tail and uses
        // the pooled connection.
        var (_, streamed) = await DictationSession.SendTakeAsync(null, Tail, legs.Transcribe, "t2", default);
        Assert.False(streamed);
        Assert.Equal(new[] { new Sent(null, null, 1, false) }, legs.Sent);
    }

    [Fact]
    public async Task SlowUploadIsHedgedWithTheWholeRecordingOnAFreshConnection()
    {
        // Never completed, so the upload handle never resolves and only the timeout can move the
        // send on.
        var never = new TaskCompletionSource<UploadHandle?>();
        var legs = new Legs(_ => Said("hedged"));
        // After the 20 ms timeout the whole recording goes out on a fresh connection; the stalled
        // upload never sends a leg, so only one is recorded.
        var (result, streamed) = await DictationSession.SendTakeAsync(
            () => never.Task, Tail, legs.Transcribe, "t3", default, TimeSpan.FromMilliseconds(20));
        Assert.False(streamed);
        Assert.Equal("hedged", result.Text);
        Assert.Equal(new[] { new Sent(null, null, 1, true) }, legs.Sent);
    }

    [Fact]
    public async Task UnavailableServiceIsAskedAgainOnAFreshConnection()
    {
        // Attempt 1 fails as an outage with no retry delay; attempt 2 succeeds, and the log shows
        // it was sent on a fresh connection.
        var legs = new Legs(s => s.Attempt == 1
            ? Task.FromException<ServerClient.Transcription>(new ServerException(UnavailableReason.Http5xx, "busy", TimeSpan.Zero))
            : Said("second time"));
        var (result, _) = await DictationSession.SendTakeAsync(null, Tail, legs.Transcribe, "t4", default);
        Assert.Equal("second time", result.Text);
        Assert.Equal(new[] { new Sent(null, null, 1, false), new Sent(null, null, 2, true) }, legs.Sent);
    }

    [Fact]
    public async Task ExpiredUploadThatSurvivesTheClientsResendIsNotRetriedAndReadsAsAnOutage()
    {
        // Every leg fails with UploadExpired, which is taken to have already survived the client's
        // own resend.
        var legs = new Legs(_ => Task.FromException<ServerClient.Transcription>(
            new ServerException(ServerErrorKind.UploadExpired, "expired")));
        var error = await Assert.ThrowsAsync<ServerException>(() => DictationSession.SendTakeAsync(
            () => Task.FromResult<UploadHandle?>(new UploadHandle("up-2", 1)), Tail, legs.Transcribe, "t5", default));
        // One leg only: an expired upload is not retried.
        Assert.Single(legs.Sent);
        // DeliveryFailure shows the expired upload as an outage with no detail, while Unauthorized
        // maps to SessionExpired.
        Assert.Equal((PillMessage.Outage, (string?)null), DictationSession.DeliveryFailure(error));
        Assert.Equal(PillMessage.SessionExpired,
            DictationSession.DeliveryFailure(new ServerException(ServerErrorKind.Unauthorized, "x")).Label);
    }

    [Fact]
    public void EmptyTranscriptPastesNothingAndSaysWhy()
    {
        // Resolve joins the transcript, the speech verdict and the mic peak; EmptyTakeNotice turns
        // that into a pill message, or null when the text should be pasted.
        PillMessage? Verdict(string text, SpeechVerdict? speech, float peak)
            => DictationSession.EmptyTakeNotice(TakeOutcomes.Resolve(text, speech, new MicSummary(peak)));
        // Empty text with a healthy peak of 0.3 is kept only in history.
        Assert.Equal(PillMessage.SavedToHistory, Verdict("", null, 0.3f));
        // Punctuation-only text with a peak of 0.005 is blamed on a quiet microphone.
        Assert.Equal(PillMessage.MicTooQuiet, Verdict(" . ", null, 0.005f));
        // Text given with SpeechVerdict.None gives NoSpeech even though the peak is healthy.
        Assert.Equal(PillMessage.NoSpeech, Verdict("thanks for watching", SpeechVerdict.None, 0.3f));
        // Real text gives no notice, so it is pasted.
        Assert.Null(Verdict("Hello.", null, 0.3f));
    }
}
