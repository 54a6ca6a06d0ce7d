using Avalonia.Threading;
using NorneVik.Core;
using NorneVik.Platform;
using NorneVik.Ui;
using Xunit;
using static NorneVik.Tests.ServiceFixture;

namespace NorneVik.Tests;

/// <summary>The account and data jobs, each through the program's own classes as the app joins them, against
/// the service stand-in. Change password, new recovery code and stats go through ServerClient, which is what
/// the settings pane and DictationSession call.</summary>
[Collection("service")]
public class ServiceTests
{
    /// <summary>
    /// This is the password SignedInAsync registers with, so tests that sign in through the fixture
    /// can use it as the account's current password.
    /// </summary>
    const string Password = "correct horse 1";
    static readonly SessionStore Session = SessionStore.Shared;
    static readonly ServerClient Server = ServerClient.Shared;

    static string NewName() => "u" + Guid.NewGuid().ToString("N")[..12];

    [Fact]
    public async Task CreatingAnAccountChecksTheNameGivesARecoveryCodeAndAdoptsTheSession()
    {
        var name = NewName();
        Assert.Equal(new ServerClient.UsernameAvailability(true, true), await Server.UsernameAvailableAsync(name));
        Assert.Null(await Server.UsernameSignUpSiteKeyAsync());
        // A new account gets a recovery code to save before its session is adopted.
        var step = Assert.IsType<AuthStep.SaveCode>(await AccountActions.RegisterAsync(name, Password));
        // Recovered is false for a fresh sign-up and true after a recovery, as tested further
        // down.
        Assert.Equal((name, false), (step.Username, step.Recovered));
        Assert.False(string.IsNullOrEmpty(step.Code));
        await AccountActions.AdoptAsync(step.Pending);
        Assert.Equal((SessionStore.Stage.Ready, name), (Session.State.Stage, Session.State.User!.Username));
        Assert.Equal(step.Pending.Token, Session.Token);
        // Once registered, the name is no longer available.
        Assert.False((await Server.UsernameAvailableAsync(name)).Available);
        // The server's refusal codes read as the program's own sentences.
        foreach (var (user, password, key) in new[] { (name, Password, "account.error.taken"),
            ("a!", Password, "account.username.rule"), (NewName(), "short", "account.password.rule") })
            Assert.Equal(L.T(key), (await Assert.ThrowsAsync<AccountException>(() => AccountActions.RegisterAsync(user, password))).Message);
    }

    [Fact]
    public async Task UsernameSignInRefusesAWrongPasswordAndAdoptsTheRightOneAfterAChange()
    {
        var made = await SignedInAsync();
        // A password change needs the current password; a wrong one is refused.
        await Assert.ThrowsAsync<AccountException>(() => Server.ChangePasswordAsync("not the password", "another password 3"));
        await Server.ChangePasswordAsync(Password, "another password 3");
        await AccountActions.SignOutAsync();
        // After the change the old password is refused, and the failed attempt leaves the session
        // signed out.
        await Assert.ThrowsAsync<AccountException>(() => AccountActions.SignInWithUsernameAsync(made.Username, Password));
        Assert.False(Session.State.IsSignedIn);
        await AccountActions.SignInWithUsernameAsync(made.Username, "another password 3");
        // The new password signs in to the same account, matched by user id.
        Assert.Equal(made.Pending.User.Id, Session.State.User!.Id);
    }

    [Fact]
    public async Task ARecoveryCodeFindsItsOwnerSetsANewPasswordAndIsReplaced()
    {
        var made = await SignedInAsync();
        // Settings' new code replaces the one the account was made with.
        var code = await Server.NewRecoveryCodeAsync();
        // Once a new code is issued, the account's first code no longer finds its owner.
        await Assert.ThrowsAsync<AccountException>(() => AccountActions.RecoveryCodeOwnerAsync(made.Code));
        made = made with { Code = code };
        await AccountActions.SignOutAsync();
        // Signed out, the current code resolves to the recovery step for its account.
        Assert.Equal(new AuthStep.RecoverPassword(made.Code, made.Username), await AccountActions.RecoveryCodeOwnerAsync(made.Code));
        // Recovery sets the new password and hands back a fresh code to save, marked Recovered.
        var saved = Assert.IsType<AuthStep.SaveCode>(await AccountActions.RecoverAsync(made.Code, "a new password 2"));
        Assert.Equal((made.Username, true), (saved.Username, saved.Recovered));
        await AccountActions.AdoptAsync(saved.Pending);
        Assert.Equal(made.Pending.User.Id, Session.State.User!.Id);
        // The code used for recovery is replaced, so it no longer resolves.
        await Assert.ThrowsAsync<AccountException>(() => AccountActions.RecoveryCodeOwnerAsync(made.Code));
        await Assert.ThrowsAsync<AccountException>(() => AccountActions.SignInWithUsernameAsync(made.Username, Password));
    }

    [Fact]
    public async Task SigningOutEndsTheSessionHereAndOnTheServer()
    {
        var made = await SignedInAsync();
        await AccountActions.SignOutAsync();
        Assert.Equal(SessionStore.SessionState.SignedOut, Session.State);
        // After sign-out the token is known to be absent, and the sign-in gate is shown.
        Assert.True(Session.TokenKnownAbsent);
        Assert.True(SignInGate.Shared.IsActive);
        // The old token, put back by hand, is refused, and the refresh signs out again.
        Session.Store(made.Pending.Token, made.Pending.User, made.Pending.Subscription);
        await Session.RefreshAsync();
        Assert.False(Session.State.IsSignedIn);
    }

    [Fact]
    public async Task DeletingTheAccountSignsOutAndFreesTheName()
    {
        var made = await SignedInAsync();
        await AccountActions.DeleteAccountAsync();
        // Deletion reports no error, ends the session, and frees the name for a new account.
        Assert.Null(Session.LastError);
        Assert.False(Session.State.IsSignedIn);
        Assert.True((await Server.UsernameAvailableAsync(made.Username)).Available);
    }

    [Fact]
    public async Task SettingsGoUpAndComeBackOnTheNextPull()
    {
        await SignedInAsync();
        var settings = Settings.Shared;
        // Both values are set against their defaults, which the reset below restores. Only a real
        // pull can then bring these values back.
        settings.TranslateEnabled = true; // the build scope
        settings.Coaching = false; // the account scope
        // Quitting blocks the UI thread on the pending push (App.OnExit): it still goes up.
        var quitting = new Thread(() =>
        {
            // Nothing posted to this context ever runs. Any continuation inside FlushAsync that
            // returned to the captured context would hang, and the join below would time out.
            SynchronizationContext.SetSynchronizationContext(new BlockedUiThread());
            SettingsSync.Shared.FlushAsync().GetAwaiter().GetResult();
        });
        quitting.Start();
        // The flush has to finish within ten seconds on the blocked thread.
        Assert.True(quitting.Join(TimeSpan.FromSeconds(10)));
        settings.ResetSyncedToDefaults();
        Assert.Equal((false, true), (settings.TranslateEnabled, settings.Coaching));
        await SettingsSync.Shared.PullAsync();
        Assert.Equal((true, false), (settings.TranslateEnabled, settings.Coaching));
    }

    [Fact]
    public async Task DictionaryTermsAreAddedRefusedRecategorisedRenamedAndRemovedOnTheServer()
    {
        await SignedInAsync();
        var terms = TermStore.Shared;
        // The fresh account starts with no terms, which is why Single holds below.
        Assert.IsType<TermStore.AddOutcome.Added>(await terms.AddAsync("Nornevik"));
        // The server's 422 unsupported_character reads as the program's sentence, with a suggestion.
        Assert.Equal(new TermStore.AddOutcome.Refused(L.T("dictionary.add.unsupported %@", "+") + " " + L.T("dictionary.add.try %@", "Acme Co")),
            await terms.AddAsync("Acme+Co"));
        await terms.SetCategoryAsync("Nornevik", TermCategory.Product);
        // Rename returns true when the server accepts the new spelling, and the category set
        // before it is kept.
        Assert.True(await terms.RenameAsync("Nornevik", "NorneVik"));
        await terms.RefreshAsync();
        var entry = Assert.Single(terms.Entries);
        Assert.Equal(("NorneVik", TermCategory.Product), (entry.Term, entry.Category));
        await terms.RemoveAsync("NorneVik");
        await terms.RefreshAsync();
        Assert.Empty(terms.Entries);
    }

    [Fact]
    public async Task DebugReportsAreNumberedInTurn()
    {
        await SignedInAsync();
        var form = FeedbackModel.Shared;
        // Send does not wait for the upload. The helper polls every 20 ms until the phase leaves
        // Sending, and then reads the report's number.
        async Task<int> FileAsync(string words)
        {
            form.Prepare("app_shell");
            form.Text = words;
            form.IncludeDiagnostics = false;
            form.Send();
            while (form.Phase == FeedbackModel.PhaseKind.Sending) await Task.Delay(20);
            Assert.Equal(FeedbackModel.PhaseKind.Sent, form.Phase);
            return form.SentSeq;
        }
        // The array's awaits run left to right, so the fresh account's first report gets 1 and the
        // second gets 2.
        Assert.Equal(new[] { 1, 2 }, new[] { await FileAsync("The bar stayed up."), await FileAsync("It did it again.") });
        // A sent report's text goes with it; an unsent one is still there when the form opens again.
        form.Prepare("app_shell");
        // A sent report's text is cleared from the form, while unsent text stays for the next
        // Prepare.
        Assert.Empty(form.Text);
        form.Text = "Half a thought";
        form.Prepare("app_shell");
        Assert.Equal("Half a thought", form.Text);
    }

    [Fact]
    public async Task ANewDeviceShowsTheTotalsTheServiceKept()
    {
        var made = await SignedInAsync();
        // One second of a tone, as the recorder writes it (16 kHz mono 16-bit), dictated elsewhere.
        var pcm = new byte[32000];
        for (var i = 0; i < 16000; i++) BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(8000 * Math.Sin(i * 0.17)));
        // The dictation goes straight to the server, so this device's history never records it;
        // only the service's stats know about it.
        await Server.TranscribeAsync(AudioRecorder.WavFile(pcm), coach: false, meta: DictationMeta.From(null, null, Settings.Shared.StyleApps, 9));
        // This device has no history and no totals of the account yet.
        var history = HistoryStore.Shared;
        // The account's history folder is read from a private field, because no public member
        // exposes it.
        var folder = (string)typeof(HistoryStore).GetField("_accountDirectory", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(history)!;
        // History is deactivated before its folder is deleted, and activated again as if on a new
        // device.
        history.Deactivate();
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        history.Activate(made.Pending.User.Id);
        // Activation fills the totals from the service in the background. The loop polls every 50
        // ms and fails after ten seconds.
        for (var until = DateTime.UtcNow.AddSeconds(10); history.Totals.Dictations == 0; await Task.Delay(50))
            Assert.True(DateTime.UtcNow < until, "Home's totals never took the service's stats");
        Assert.True(history.Totals.Words > 0);
    }

    [Fact]
    public async Task BillingNeverPaysAndARefusedCodeLeavesTheAccountOnItsAllowance()
    {
        await SignedInAsync();
        // The code, spaces included, is refused: the call returns false and sets LastError.
        Assert.False(await AccountActions.RedeemAsync(" FREE-YEAR "));
        Assert.NotNull(Session.LastError);
        await Session.RefreshAsync();
        // After the refusal a refresh shows the account unpaid and on its allowance.
        Assert.Equal((false, true), (Session.State.Subscription!.IsPaid, Session.State.Subscription.OnAllowance));
    }

    [Fact]
    public async Task AnOutdatedBuildIsRefusedAndToldTheServersMinimum()
    {
        var (stub, port) = ServiceFixture.Start("--min-version", "999.0");
        try
        {
            ForceUpdate.Notice? notice = null;
            ForceUpdate.Shared.OnNotice += n => notice = n;
            // Even the unauthenticated site-key request is refused with UpdateRequired.
            var refused = await Assert.ThrowsAsync<ServerException>(() => new ServerClient(ServiceFixture.Sessions(port)).UsernameSignUpSiteKeyAsync());
            Assert.Equal(ServerErrorKind.UpdateRequired, refused.Kind);
            // RunJobs runs the queued UI-thread work here, so the notice arrives before it is
            // checked.
            Dispatcher.UIThread.RunJobs(); // the notice is posted to the UI thread
            Assert.Equal(new ForceUpdate.Notice(ForceUpdate.NoticeKind.Rebuild, "999.0"), notice);
        }
        finally { ServiceFixture.Stop(stub); }
    }

    /// <summary>A UI thread that is blocked: nothing posted to it runs.</summary>
    sealed class BlockedUiThread : SynchronizationContext
    {
        /// <summary>
        /// Posted callbacks are dropped, never queued or run.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }
}
