using Avalonia.Controls;
using NorneVik.Core;
using NorneVik.Platform;
using NorneVik.Ui;
using Xunit;
using static NorneVik.Tests.ServiceFixture;

namespace NorneVik.Tests;

/// <summary>The main window's jobs (home history, dictionary, coach, shortcuts, tray) through the
/// classes its pages call, against the service stand-in.</summary>
[Collection("service")]
public class MainWindowJobsTests
{
    /// <summary>Two seconds of a tone, as the recorder files it.</summary>
    static byte[] Wav()
    {
        // 64000 bytes hold 32000 16-bit samples; at the recorder's 16 kHz that is two seconds, the
        // length passed as 2 below.
        var pcm = new byte[64000];
        // Sample i goes into bytes i*2 and i*2+1. The sine steps 0.17 rad per sample at amplitude
        // 8000, well inside the short range.
        for (var i = 0; i < 32000; i++) BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(8000 * Math.Sin(i * 0.17)));
        return AudioRecorder.WavFile(pcm);
    }

    [Fact]
    public async Task HistoryFilesAFailedTakeRetriesItAndEveryChangeRebuildsTheList()
    {
        await SignedInAsync();
        var history = HistoryStore.Shared;
        var changes = 0;
        history.AnyChanged += () => changes++;
        // The failed take is filed with its audio, so it can be retried later.
        var id = history.RecordFailure(Wav(), 2);
        var failed = history.Entries.Single(e => e.Id == id);
        Assert.True(changes > 0 && failed.CanRetry);
        Assert.Equal(HistoryRetry.Outcome.Transcribed, await HistoryRetry.RetryAsync(failed));
        // The retried transcript names the length of the audio it got, which shows the filed
        // two-second recording was the one sent.
        Assert.Contains("2.0 seconds of audio", failed.Text);
        // The retry counts as the account's first dictation.
        Assert.Equal(1, history.Totals.Dictations);
        // Keep audio off lets the kept recording go; delete and clear each say so.
        Settings.Shared.KeepAudio = false;
        Assert.Null(history.AudioPath(failed));
        Settings.Shared.KeepAudio = true;
        history.Record("Second take.", null, Wav(), 2, keepAudio: true);
        // The counter is reset here, so it counts only the delete and the clear.
        changes = 0;
        history.Delete(failed);
        Assert.Equal(1, changes);
        history.Clear();
        // One change for the delete and one for the clear, which leaves no entries.
        Assert.Equal((2, 0), (changes, history.Entries.Count));
        // Totals outlive Clear: the retried take and "Second take." still count as 2.
        Assert.Equal(2, history.Totals.Dictations);
    }

    [Fact]
    public async Task DictionaryRefusesWhatTheServiceRefusesAndLearnsAFixItCanUndo()
    {
        await SignedInAsync();
        var terms = TermStore.Shared;
        // A host name is refused as an identifier, and "the" as a word the service does not allow.
        Assert.Equal(new TermStore.AddOutcome.Refused(L.T("dictionary.add.identifier")), await terms.AddAsync("www.example.com"));
        Assert.Equal(new TermStore.AddOutcome.Refused(L.T("dictionary.add.notAllowed")), await terms.AddAsync("the"));
        // A common word the service keeps listen-only gets its capitals back on request.
        Assert.True(Assert.IsType<TermStore.AddOutcome.Added>(await terms.AddAsync("Apple")).CommonWord);
        // The term is set to listen-only on the server directly. The refresh then pulls that state
        // into the local store.
        await ServerClient.Shared.PatchTermAsync("Apple", new Dictionary<string, object?> { ["listenOnly"] = true });
        await terms.RefreshAsync();
        Assert.True(terms.Entries.Single(e => e.Term == "Apple").ListenOnly);
        await terms.AlwaysUseCapitalsAsync("Apple");
        Assert.False(terms.Entries.Single(e => e.Term == "Apple").ListenOnly);
        // A fix of a pasted line is learned, announced once, and undone from the banner.
        await terms.RefreshAsync();
        const string pasted = "Lunch with nora vick on Friday.";
        // Only the pasted line's part of the before/after text is paired. Here that is the change
        // from "nora vick" to "Norah Vikberg".
        var pairs = EditPairs.Pairs("Hi. " + pasted, "Hi. Lunch with Norah Vikberg on Friday.", pasted);
        Assert.Equal(["Norah Vikberg"], await ServerClient.Shared.LearnCorrectionsAsync(pairs, "notepad"));
        await terms.RefreshAsync();
        // FreshlyLearned is what the banner shows; removing the term below is its undo.
        Assert.True(terms.FreshlyLearned is { Term: "Norah Vikberg", IsLearned: true });
        await terms.RemoveAsync("Norah Vikberg");
        await terms.RefreshAsync();
        Assert.DoesNotContain(terms.Entries, e => e.Term == "Norah Vikberg");
    }

    [Fact]
    public async Task CoachedSlipsBecomeHabitsWithTheirOwnExamples()
    {
        await SignedInAsync();
        // "could of" is in four of the seven takes. Each takeyou gets a new random id, so every
        // one counts as a separate take.
        foreach (var text in new[] { "I could of sent the report yesterday but we need to discuss about the numbers first.",
            "We should discuss about the launch because the new plan is more better than the old one.",
            "Please send me the informations about the meeting and any advices you have for me.",
            "I am very interesting in this position and would like to talk at your earliest convenient.",
            "So basically we could of finished earlier if the data had been ready on time for us.",
            "She could of called us before the meeting started but she forgot about it again today.",
            "Um you know we could of done it better if the the team had had more time." })
            await ServerClient.Shared.CoachAsync(Guid.NewGuid().ToString(), text);
        var coach = CoachData.Shared;
        await coach.RefreshAsync();
        // The habit slipped on most opens with the takes that showed it.
        var habit = coach.AllHabits.MaxBy(h => h.MissCount)!;
        await coach.LoadDetailAsync(habit.Id);
        Assert.NotEmpty(coach.Details[habit.Id].Examples);
    }

    [Fact]
    public void AShortcutWindowsOwnsIsWarnedAboutAndTheSuggestionClearsTheWarning()
    {
        // A neutral fixed environment keeps the collision check from depending on the machine
        // running the test.
        var quiet = ShortcutCollisions.FixedEnvironment.Neutral;
        Settings.Shared.Dictation = [Shortcut.ReleaseDefault];
        var copilotKey = new Shortcut.ModifierChord([ModifierKey.LeftShift, ModifierKey.LeftWin]);
        // Null means the chord was accepted. It joins the release default as the second dictation
        // shortcut, which is why the advice below points at index 1.
        Assert.Null(ShortcutBinding.Dictation.Assign(copilotKey));
        var (index, advice) = ShortcutCollisions.FirstDictationAdvice(quiet)!.Value;
        Assert.Equal((1, "copilotKey"), (index, advice.Collision.Claim.Id));
        Assert.Equal(new Shortcut.ModifierChord([ModifierKey.RightControl]), advice.Suggestion);
        // Assigning the suggestion at that index replaces the colliding chord instead of adding
        // one.
        ShortcutBinding.Dictation.Assign(advice.Suggestion, index);
        Assert.Null(ShortcutCollisions.FirstDictationAdvice(quiet));
        // Settings.Shared is shared across tests, so the default dictation shortcut is restored.
        Settings.Shared.Dictation = [Shortcut.DefaultDictation];
    }

    [Fact]
    public void TrayMenuOffersToStopAHandsFreeTakeAndSendsTheToggle()
    {
        var sent = new List<HotkeyEvent>();
        // Single makes each lookup fail unless exactly one item carries that header. So the start
        // item must exist when not recording, and the stop item when recording.
        NativeMenuItem Item(bool recording, string key) => TrayMenu.Build(true, recording, sent.Add).Items
            .OfType<NativeMenuItem>().Single(i => i.Header == L.T(key));
        Item(false, "menu.handsFree.start");
        ((INativeMenuItemExporterEventsImplBridge)Item(true, "menu.handsFree.stop")).RaiseClicked();
        // Clicking stop sends only the hands-free toggle, not a separate stop event.
        Assert.Equal([HotkeyEvent.HandsFreeToggle], sent);
    }
}
