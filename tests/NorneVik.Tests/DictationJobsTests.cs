/*
 * Runs the dictation jobs end to end through the program's own classes: a test capture source
 * pushes PCM into AudioRecorder, drained slices go through AudioUploader, and ServerClient.Shared
 * talks to the service set up by ServiceFixture. Tests that reach the service call SignedInAsync
 * first. Membership in the "service" collection keeps xUnit from running these tests in parallel
 * with others in that collection. The rest check pure rules such as paste-again, transform
 * write-back, microphone menus and ducking.
 */
using NorneVik.Core;
using NorneVik.Platform;
using NorneVik.Ui;
using Xunit;
using static NorneVik.Tests.ServiceFixture;

namespace NorneVik.Tests;

/// <summary>The dictation jobs, each through the program's own classes as DictationSession joins them: the recorder fed
/// PCM by a capture source, the uploader and ServerClient against the service stand-in, the hook's bindings, the
/// paste, transform, microphone, coach and ducking rules.</summary>
[Collection("service")]
public class DictationJobsTests
{
    /// <summary>A capture source the test speaks through: what it is handed goes to the recorder as captured PCM.</summary>
    private sealed class Mic : ICaptureSource
    {
        public string Name => "Test mic";
        public string Uid => "mic-1";
        /// <summary>
        /// The same rate the recorder records at.
        /// </summary>
        public int SourceRate => AudioRecorder.SampleRate;
        public DateTime LastBufferUtc => DateTime.UtcNow;
        /// <summary>
        /// The recorder installs its handler here; Say calls it synchronously, so the samples are
        /// buffered before Say returns.
        /// </summary>
        public Action<byte[], int> OnPcm { get; set; } = (_, _) => { };
        public Action<Exception> OnStopped { get; set; } = _ => { };
        public void Start() { }
        public void Dispose() { }
        public void Say(byte[] pcm) => OnPcm(pcm, pcm.Length);
    }

    /// <summary>
    /// Hands back the one test mic for any uid and reports it both connected and as the live
    /// default.
    /// </summary>
    private sealed class OneMic(Mic mic) : CaptureBackend
    {
        public override ICaptureSource Create(string? uid) => mic;
        public override bool IsConnected(string uid) => true;
        public override string? LiveDefault() => mic.Uid;
    }

    /// <summary>Seconds of a 440 Hz tone (or of silence) as 16 kHz 16-bit PCM.</summary>
    private static byte[] Tone(double seconds, short level = 8000) => Enumerable.Range(0, (int)(seconds * AudioRecorder.SampleRate))
        .SelectMany(i => BitConverter.GetBytes((short)(level * Math.Sin(2 * Math.PI * 440 * i / AudioRecorder.SampleRate)))).ToArray();

    /// <summary>The take's app, as DictationMeta.Now reads it from the window in front at the press.</summary>
    private static readonly DictationMeta Notepad = new("notepad.exe", 9, StyleCategory.Personal);

    /// <summary>
    /// Each slice but the last is spoken and then drained into the uploader; the last is drained
    /// only as the tail, before the recorder stops, so the tail is not part of any uploaded slice.
    /// </summary>
    private static async Task<(AudioRecorder.Stopped Stopped, AudioUploader Uploader, byte[] Tail)> RecordAsync(params byte[][] slices)
    {
        var mic = new Mic();
        var recorder = new AudioRecorder(new OneMic(mic));
        await recorder.StartAsync([null]);
        var uploader = new AudioUploader();
        // slices[..^1] is every slice but the last.
        foreach (var slice in slices[..^1]) { mic.Say(slice); uploader.Send(recorder.DrainNewSamples()); }
        mic.Say(slices[^1]);
        var tail = recorder.DrainNewSamples();
        return (await recorder.StopWithPeakAsync(), uploader, tail);
    }

    [Fact]
    public async Task HeldTakeGoesUpInSlicesAndTheServiceTranscribesThemWithTheTail()
    {
        await SignedInAsync();
        // Two 1 s slices go up through the uploader, and the 0.5 s slice stays behind as the tail.
        var (stopped, uploader, tail) = await RecordAsync(Tone(1), Tone(1), Tone(0.5));
        var upload = await uploader.HandleAsync();
        // The handle counts the two uploaded slices as chunks.
        Assert.Equal(new UploadHandle(uploader.Id, 2), upload);
        // 0.5 s at 16 kHz is 8000 samples of 2 bytes each, so 16000 bytes.
        Assert.Equal(16_000, tail.Length);
        // The upload and tail are sent together with the full WAV, and coaching is requested.
        var said = await ServerClient.Shared.TranscribeAsync(stopped.Wav, coach: true, upload: upload, tail: tail, meta: Notepad);
        // The stand-in hears the two slices and the tail as one 2.5 s take, and keeps it for the coach.
        Assert.StartsWith("heard 2.5 seconds of audio with 2.5 seconds of speech", said.RawText);
        // A coach id comes back because coaching was requested.
        Assert.NotNull(said.CoachId);
    }

    [Fact]
    public async Task ASilentTakeHasNoPeakAndAShortOneIsAnAccident()
    {
        var (silent, _, _) = await RecordAsync(Tone(1, 0), Tone(1, 0));
        Assert.Equal(0f, silent.Peak);                  // the take is dropped as "no sound from your microphone"
        // A 44-byte header plus 2 s × 16000 samples × 2 bytes = 64000 bytes of data.
        Assert.Equal(44 + 64_000, silent.Wav.Length);
        // A 0.13 s take with zero peak is treated as accidental; a 2.5 s take peaking at 0.2 is
        // not.
        Assert.True(AccidentalTake.IsAccidental(0.13, 0f, AudioRecorder.QuietInputRms));
        Assert.False(AccidentalTake.IsAccidental(2.5, 0.2f, AudioRecorder.QuietInputRms));
    }

    [Fact]
    public void AHandsFreeToggleEchoingTheEndIsRefusedOnce()
    {
        var guard = new RestartGuard();
        guard.Ended(5000);
        // The start comes 100 ms after the end at 5000 and is refused, with the 100 ms gap
        // returned.
        Assert.Equal(100UL, guard.RefuseStart(5100));
        Assert.Null(guard.RefuseStart(5150));           // the stamp is spent: the next press starts a take
    }

    [Fact]
    public async Task ACancelledTakeDeletesItsSlicesOnTheService()
    {
        await SignedInAsync();
        var (_, uploader, _) = await RecordAsync(Tone(1), Tone(0.5));
        Assert.Equal(1, (await uploader.HandleAsync())!.Chunks);   // the slice is on the service
        // Discarding is expected to delete the uploaded slices on the service.
        uploader.Discard();
        ServerException? gone = null;
        // Polls for up to 40 × 50 ms = 2 s, since the deletion does not have to be done when
        // Discard returns.
        for (var i = 0; i < 40 && gone is null; i++)
        {
            await Task.Delay(50);
            using var head = ServerClient.Shared.ChunkRequest(HttpMethod.Head, uploader.Id);
            // A HEAD on the chunk reports the missing upload by throwing ServerException.
            try { await ServerClient.Shared.SendAsync(head); } catch (ServerException e) { gone = e; }
        }
        Assert.Equal(ServerErrorKind.UploadExpired, gone?.Kind);
        Assert.Null(await uploader.HandleAsync());      // nothing of it is referenced again
    }

    [Fact]
    public void PasteAgainTakesTheNewestShownTakesInTheOrderTheyWereSaid()
    {
        var now = DateTimeOffset.UtcNow;
        // Each tuple is text, time, app and hidden flag; the hidden take and the blank one are
        // left out, and the rest are ordered by time.
        var recent = FloatBar.RecentItems([("second", now, "notepad.exe", false), ("hidden", now.AddSeconds(1), "notepad.exe", true),
            ("first", now.AddSeconds(-5), "notepad.exe", false), (" ", now.AddSeconds(2), "notepad.exe", false)]);
        // A count of 1 takes the newest shown take.
        Assert.Equal("second", FloatBar.PasteText(recent, 1));
        // An offset of 1 skips the newest, giving the one before it.
        Assert.Equal("first", FloatBar.PasteText(recent, 1, 1));
        // Two takes are joined with a newline, oldest first, in the order they were said.
        Assert.Equal("first\nsecond", FloatBar.PasteText(recent, 2));
        // An offset past the end of the list gives null.
        Assert.Null(FloatBar.PasteText(recent, 1, 2));
    }

    [Fact]
    public async Task TranslateOnReachesTheTranscribeRequest()
    {
        await SignedInAsync();
        var (stopped, _, _) = await RecordAsync(Tone(1));
        var plain = await ServerClient.Shared.TranscribeAsync(stopped.Wav, coach: false, format: FormattingLevel.Light, meta: Notepad);
        // The same audio sent with translate on comes back marked Translated; without it the
        // outcome is null.
        var translated = await ServerClient.Shared.TranscribeAsync(stopped.Wav, coach: false, format: FormattingLevel.Light, translate: true, meta: Notepad);
        Assert.Null(plain.Outcome);
        Assert.Equal(ServerClient.TranslateOutcome.Translated, translated.Outcome);
    }

    [Fact]
    public async Task TransformRewritesTheSelectionKeepingItsSpacesAndOnlyWritesBackWhereItIsUnchanged()
    {
        await SignedInAsync();
        const string selection = " i could of gone there \n";
        // Prepare gives the text to send and a refusal, which is None for this selection.
        var (sent, refusal) = TransformRules.Prepare(selection);
        Assert.Equal(TransformRules.Refusal.None, refusal);
        var result = await ServerClient.Shared.TransformAsync(sent, TransformKind.Polish);
        // The rewritten text is put back inside the selection's own leading space and trailing
        // space and newline.
        Assert.Equal(" I could have gone there. \n", TransformRules.Replacement(selection, sent, result));
        // A transform that returns the text unchanged gives no replacement.
        Assert.Null(TransformRules.Replacement("Fine.", "Fine.", await ServerClient.Shared.TransformAsync("Fine.", TransformKind.Nativize)));
        // Write-back is allowed only while both numbers match and the selection text is still the
        // one that was sent.
        Assert.True(SelectionRules.CanWriteBack(7, 7, sent, selection));
        Assert.False(SelectionRules.CanWriteBack(7, 7, sent, "i could"));   // moved: the result is copied instead
        Assert.False(SelectionRules.CanWriteBack(7, 8, sent, selection));
    }

    [Fact]
    public async Task AnAccountPastItsFreeWordsIsAskedToChooseAPlanForATransform()
    {
        // The account stub starts with zero free words, so the transform is refused.
        await AccountJobsTests.WithStubAsync(["--free-words", "0"], async _ =>
        {
            await SignedInAsync();
            var refused = await Assert.ThrowsAsync<ServerException>(() => ServerClient.Shared.TransformAsync("i could of gone", TransformKind.Polish));
            // The refusal maps to the choose-a-plan message with no detail.
            Assert.Equal((PillMessage.ChoosePlanToKeepDictating, null), DictationSession.TransformPillMessage(refused));
        });
    }

    [Fact]
    public void MicrophoneMenusListTheCaptureDevicesAndAChoiceLeadsTheLadder()
    {
        // Shared state, so this test sets its own device list before reading it.
        var selection = MicrophoneSelection.Shared;
        AudioDevice monitor = new("{0.0.1.00000000}.{a}", "Monitor of Null Output"), pulse = new("{0.0.1.00000000}.{b}", "PulseAudio");
        selection.Apply([pulse, monitor], pulse);
        var rows = DictationSession.MicMenuRows(selection);
        // The first row names the system default by its device's name, followed by each device in
        // the order it was applied.
        Assert.Equal(new[] { L.T("mic.systemDefaultNamed %@", "PulseAudio"), "PulseAudio", "Monitor of Null Output" }, rows.Select(r => r.Name));
        // Choosing a device puts it at the head of the ladder and ticks it.
        selection.Choose(monitor.Uid);
        Assert.Equal(monitor.Uid, selection.Ladder[0]);
        Assert.Equal(monitor.Uid, selection.TickedUid);
        // A null choice clears the tick.
        selection.Choose(null!);
        Assert.Null(selection.TickedUid);
    }

    [Fact]
    public async Task CoachStreamsATipForASlipAndAnswersAFollowUp()
    {
        await SignedInAsync();
        const string said = "I could of gone home.";
        var leads = new List<CoachTip?>();
        // Each poll builds its own id; the state callback records the lead tip and returns true to
        // keep the stream going.
        var outcome = await CoachStream.RunAsync(
            (after, fresh, cancel) => ServerClient.Shared.CoachPollAsync("c_" + Guid.NewGuid().ToString("N"), said, null, false, after, fresh, cancel),
            state => { leads.Add(state.Lead); return true; }, () => DateTime.UtcNow, default);
        var tip = outcome.Result!.Tip;
        Assert.Equal(("I could of gone home.", "I could have gone home."), (tip.Before, tip.After));
        Assert.Contains(leads, l => l?.After == tip.After);      // the card could show before the reading was done
        Assert.False(string.IsNullOrWhiteSpace(await ServerClient.Shared.FollowUpAsync("Why?", tip, said, [])));
    }

    /// <summary>
    /// An audio session whose volume lives in Level, so the test can read what the engine set.
    /// </summary>
    private sealed class Player(uint pid, string name, float volume) : IDuckableSession
    {
        public float Level = volume;
        public string Identifier => name + pid;
        public uint ProcessId => pid;
        public string ProcessName => name;
        public bool IsSystemSounds => false;
        public bool IsMuted => false;
        public bool IsExpired => false;
        public float? Volume => Level;
        public bool SetVolume(float value) { Level = value; return true; }
    }

    [Fact]
    public void DuckingQuietsOtherAppsOnlyAndPutsThemBack()
    {
        var music = new Player(40, "spotify", 0.8f);
        var us = new Player(7, "NorneVik", 0.9f);
        // The engine lists the two sessions and is given this program's process id 7 and its name,
        // so its own session is left alone.
        var engine = new DuckingEngine(() => [music, us], Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"), 7, "NorneVik", _ => { });
        // Only the other app's session is ducked, so the count is 1.
        Assert.Equal(1, engine.Duck());
        // The music drops to 0.05, and this program keeps its 0.9.
        Assert.Equal(0.05, music.Level, 3);
        Assert.Equal(0.9f, us.Level);
        // Restoring after the take puts one session back, and the music returns to its 0.8.
        Assert.Equal((1, 0), engine.Restore("take ended"));
        Assert.Equal(0.8, music.Level, 3);
        // A host that cannot list its sessions leaves nothing to duck and nothing to restore.
        var none = new DuckingEngine(() => [], Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"), 7, "NorneVik", _ => { });
        Assert.Equal((0, (0, 0)), (none.Duck(), none.Restore("take ended")));
    }
}
