using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorneVik.Core;
using NorneVik.Platform;
using NorneVik.Ui;
using Xunit;
using Step = NorneVik.Core.OnboardingFlow.Step;

namespace NorneVik.Tests;

/// <summary>The sign-in gate, walkthrough and background jobs a user meets, through the program's own classes
/// against the service stand-in. The person at the browser is played here: the shell's "open this URL" goes to an
/// xdg-open on PATH that only writes the URL down, and the test answers the stand-in's sign-in pages with it.</summary>
[Collection("service")]
public class AccountJobsTests
{
    static readonly SessionStore Session = SessionStore.Shared;
    /// <summary>
    /// Filled by Browser() when the class is first used, so PATH already holds the recording
    /// xdg-open before any test opens a URL.
    /// </summary>
    static readonly string Opened = Browser();

    static string Browser()
    {
        var dir = Directory.CreateTempSubdirectory("nornevik-browser-").FullName;
        var open = Path.Combine(dir, "xdg-open");
        // $0 is the script's own path, so the log lands beside it as xdg-open.log, which is the
        // path Browser returns.
        File.WriteAllText(open, "#!/bin/sh\nprintf '%s\\n' \"$1\" >> \"$0.log\"\n");
#pragma warning disable CA1416 // the tests run on Linux
        // Without the execute bit the shell could not run the script, and the program would open
        // no URL.
        File.SetUnixFileMode(open, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
#pragma warning restore CA1416
        // Prepending the folder puts this xdg-open ahead of any real one, for the whole test
        // process.
        Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
        return open + ".log";
    }

    /// <summary>The next URL the program hands to the browser.</summary>
    static async Task<string> NextUrlAsync(int seen)
    {
        // Polls every 50 ms for up to 20 s; seen is the log's length before the action, so
        // lines[seen] is the first URL opened after it.
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; await Task.Delay(50))
            if (File.Exists(Opened) && File.ReadAllLines(Opened) is { } lines && lines.Length > seen) return lines[seen];
        throw new TimeoutException("The program opened no URL in the browser");
    }

    static int UrlsSoFar => File.Exists(Opened) ? File.ReadAllLines(Opened).Length : 0;

    /// <summary>
    /// Redirects are not followed, so SignInPageAsync can read the Location header instead of
    /// landing at its target.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>Fills the stand-in's sign-in page in, as the browser stand-in does, and returns where it sends the browser.</summary>
    static async Task<string> SignInPageAsync(string url, string email)
    {
        // The email is joined with "&", so the URL passed in must already carry a query.
        using var answer = await Http.GetAsync(url + "&email=" + Uri.EscapeDataString(email));
        Assert.Equal(HttpStatusCode.Redirect, answer.StatusCode);
        return answer.Headers.Location!.OriginalString;
    }

    [Fact]
    public async Task GoogleAndAppleSignInsAreFinishedInTheBrowserAndFindTheSameAccount()
    {
        Session.SignOut();
        // A random address ("g" plus 10 hex digits) makes a new account on every run.
        var email = "g" + Guid.NewGuid().ToString("N")[..10] + "@nornevik.test";

        // Counted before the sign-in starts, so the next logged URL belongs to this sign-in.
        var seen = UrlsSoFar;
        // Not awaited yet: the sign-in waits on the browser, which the test plays in the meantime.
        var google = AccountActions.SignInWithGoogleAsync();
        var consent = new Uri(await NextUrlAsync(seen));
        var back = await SignInPageAsync(consent.ToString(), email);
        var tab = Http.GetStringAsync(back); // the loopback answers the tab once the service agreed
        await google;
        Assert.Contains(L.T("signIn.browserPage.signedIn.title"), await tab);
        Assert.Null(Session.LastError);
        var user = Session.State.User!;
        Assert.Equal(email, user.Email);

        Session.SignOut();
        var apple = AccountActions.SignInWithAppleAsync();
        // The log line at seen is Google's consent page, so Apple's URL is the one after it.
        var authorize = new Uri(await NextUrlAsync(seen + 1));
        Assert.Equal("appleid.apple.com", authorize.Host);
        var callback = new Uri(await SignInPageAsync($"http://127.0.0.1:{consent.Port}/auth/apple/authorize{authorize.Query}", email));
        // Handing the callback over by hand is what lets the awaited apple task finish.
        Assert.True(AppleSignIn.HandleCallback(callback));
        Assert.False(AppleSignIn.HandleCallback(callback)); // once only
        await apple;
        Assert.Null(Session.LastError);
        // Signing in through both providers with one email must yield one user id.
        Assert.Equal(user.Id, Session.State.User!.Id);
        Assert.Equal((false, null), (Session.IsBusy, Session.SignInBrowser));
    }

    [Fact]
    public async Task CancellingTheWaitForTheBrowserIsSilentAndLeavesNobodySignedIn()
    {
        // The same cancellation check runs for both providers in turn.
        foreach (var signIn in new Func<Task>[] { AccountActions.SignInWithAppleAsync, AccountActions.SignInWithGoogleAsync })
        {
            Session.SignOut();
            var seen = UrlsSoFar;
            var waiting = signIn();
            // Waiting for the URL makes sure the sign-in has reached the wait for the browser
            // before it is cancelled.
            await NextUrlAsync(seen);
            Assert.True(Session.IsBusy);
            AccountActions.CancelSignIn();
            await waiting;
            // Cancelling leaves no error behind, no pending browser and nobody signed in.
            Assert.Equal((false, null, null, false), (Session.IsBusy, Session.SignInBrowser, Session.LastError, Session.State.IsSignedIn));
        }
    }

    [Fact]
    public async Task ASiteKeyAsksForTheHumanCheckAndOnlyTheChecksTokenRegisters()
    {
        await WithStubAsync(["--turnstile-site-key", "test"], async port =>
        {
            Assert.Equal("test", await ServerClient.Shared.UsernameSignUpSiteKeyAsync());
            var name = "t" + Guid.NewGuid().ToString("N")[..10];
            // Without a token from the check, registration is refused.
            await Assert.ThrowsAsync<AccountException>(() => AccountActions.RegisterAsync(name, "correct horse 1"));
            // The check page posts {token, interactive} to the app; the token is good for one registration.
            var page = await Http.GetStringAsync($"http://127.0.0.1:{port}/turnstile");
            var token = Regex.Match(page, "token:'([^']+)'").Groups[1].Value;
            Assert.IsType<AuthStep.SaveCode>(await AccountActions.RegisterAsync(name, "correct horse 1", token, true));
            // The same token is refused a second time, even for a different name.
            await Assert.ThrowsAsync<AccountException>(() => AccountActions.RegisterAsync(name + "x", "correct horse 1", token, true));
        });
    }

    [Fact]
    public async Task TheWalkthroughOpensForANewAccountRunsToItsEndAndIsMarkedDoneOnTheService()
    {
        var flow = OnboardingFlow.Shared;
        // Clears any walkthrough left open by an earlier test, before the sign-in starts a new
        // one.
        flow.DismissForNow();
        Session.SignOut();
        await ServiceFixture.SignedInAsync();
        // A new account's sign-in opens the walkthrough by itself, on Setting and not as a user
        // request.
        Assert.Equal((true, Step.Setting, false), (flow.IsActive, flow.CurrentStep, flow.IsUserRequested));
        // The expected walk is the flow's order from Setting on; earlier steps are not part of it
        // for this account.
        var order = flow.Order.SkipWhile(s => s != Step.Setting).ToList();
        var walked = new List<Step> { flow.CurrentStep };
        // Advances one step at a time, recording each, until the flow reports that it is
        // finishing.
        for (flow.Advance(); !flow.IsFinishing; flow.Advance()) walked.Add(flow.CurrentStep);
        Assert.Equal(order, walked);
        Assert.Contains(Step.Key, walked);
        Assert.Contains(Step.FloatingBar, walked);
        Assert.Equal(Step.Plan, walked[^1]); // an account on its free words ends on the plans
        // Marking the walkthrough done on the service does not finish at once, so this polls for
        // up to 10 s.
        for (var until = DateTime.UtcNow.AddSeconds(10); !(await ServerClient.Shared.MeAsync()).User.OnboardingCompleted; await Task.Delay(50))
            Assert.True(DateTime.UtcNow < until, "The service never heard the walkthrough was finished");
        // Once the service has it marked done, no automatic run is offered again.
        Assert.Null(OnboardingFlow.AutomaticRun(Session.State.User!));
        // Help > Walkthrough from the tray opens it again, on the account's first page.
        flow.DismissForNow();
        flow.Begin(userRequested: true);
        Assert.Equal((true, Step.Setting, true), (flow.IsActive, flow.CurrentStep, flow.IsUserRequested));
        flow.DismissForNow();
    }

    [Fact]
    public void TheYearlyPlanReadsAsItsMonthlyShareAndWhatItSaves()
    {
        // 8400 cents a year is 700 a month, shown as "$7.00".
        SessionStore.Plan Plan(string interval, int cents, string currency = "usd") => new(interval, cents, currency, "", interval);
        Assert.Equal("$7.00", PlansSettings.PerMonth(Plan("year", 8400)));
        Assert.Equal("¥700", PlansSettings.PerMonth(Plan("year", 840000, "jpy"))); // no minor unit
        // 70000 / 12 is 5833.33 minor units, shown as "58.33 CHF".
        Assert.Equal("58.33 CHF", PlansSettings.PerMonth(Plan("year", 70000, "chf")));
        // Twelve monthly payments cost 10800 against 8400 for the year, a saving of 2400 / 10800,
        // about 22 percent.
        Assert.Equal(22, PlansSettings.Saving([Plan("month", 900), Plan("year", 8400)]));
        // Plans in different currencies give no saving figure.
        Assert.Null(PlansSettings.Saving([Plan("month", 900), Plan("year", 8400, "eur")]));
    }

    [Fact]
    public async Task ALinkGivenToASecondLaunchReachesTheRunningOne()
    {
        // Continuations run asynchronously, so the listener's thread does not go on to run the
        // rest of the test.
        var got = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The first claim wins; the second claim below, from the same process, plays the second
        // launch.
        Assert.True(UrlProtocol.ClaimSingleInstance());
        UrlProtocol.ListenForOtherInstances(message => got.TrySetResult(message));
        Assert.False(UrlProtocol.ClaimSingleInstance()); // the second launch
        UrlProtocol.ForwardToRunningInstance("nornevik://auth?state=s&code=c");
        Assert.Equal("nornevik://auth?state=s&code=c", await got.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void AnUpdateCheckThatCannotReachTheFeedSpeaksOnlyWhenItWasAskedFor()
    {
        var model = new UpdateModel();
        var state = new UpdateModel.State();
        // A scheduled check starts a check.
        Assert.Equal([new UpdateModel.Action.StartCheck()], model.Reduce(state, new UpdateModel.Event.CheckDue()));
        // A scheduled check that cannot reach the feed says nothing.
        Assert.Empty(model.Reduce(state, new UpdateModel.Event.FeedSaw(null!, Failed: true)));
        Assert.Equal([new UpdateModel.Action.StartCheck()], model.Reduce(state, new UpdateModel.Event.UserClicked()));
        // After a click, the same failure is reported to the user.
        Assert.Equal([new UpdateModel.Action.SayCheckFailed()], model.Reduce(state, new UpdateModel.Event.FeedSaw(null!, Failed: true)));
        // A forced request that found nothing to install leaves a later download to ask first.
        Assert.Equal([new UpdateModel.Action.StartCheck()], model.Reduce(state, new UpdateModel.Event.Forced()));
        // A forced check that fails ends in NothingToInstall instead of a failure message.
        Assert.Equal([new UpdateModel.Action.NothingToInstall()], model.Reduce(state, new UpdateModel.Event.FeedSaw(null!, Failed: true)));
        model.Reduce(state, new UpdateModel.Event.UserClicked());
        model.Reduce(state, new UpdateModel.Event.FeedSaw("2.0.0", Failed: false));
        // A clicked check that saw 2.0.0 asks to restart once that version is ready.
        Assert.Equal([new UpdateModel.Action.ConfirmRestart("2.0.0")], model.Reduce(state, new UpdateModel.Event.Ready("2.0.0")));
    }

    [Fact]
    public async Task ALostTaskFailureIsReportedToTheServiceAsACrash()
    {
        var state = Path.Combine(Directory.CreateTempSubdirectory("nornevik-state-").FullName, "service.json");
        await WithStubAsync(["--state", state], async _ =>
        {
            Diagnostics.Shared.StartObservingCrashes();
            LoseAFailure();
            for (var until = DateTime.UtcNow.AddSeconds(20); ; await Task.Delay(100))
            {
                // A lost task's failure only surfaces once the task is collected and finalised, so
                // each pass forces a collection.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                var crash = Crashes(state).FirstOrDefault(d => d["body"]!["detail"]!.ToString().Contains("lost on purpose"));
                if (crash is not null)
                {
                    // The report must carry this install's id and the app version 1.0.0.
                    Assert.Equal((Diagnostics.Shared.InstallId, "1.0.0"), (crash["body"]!["installId"]!.ToString(), crash["body"]!["appVersion"]!.ToString()));
                    return;
                }
                Assert.True(DateTime.UtcNow < until, "No crash report reached the service");
            }
        });
    }

    /// <summary>
    /// Kept out of line so that no reference to the task stays in the test method's frame and
    /// blocks its collection.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void LoseAFailure() => _ = Task.Run(() => throw new InvalidOperationException("lost on purpose"));

    static IEnumerable<JsonNode> Crashes(string state)
    {
        // A file that is missing or half written gives no reports, and polling goes on.
        try { return JsonNode.Parse(File.ReadAllText(state))!["diagnostics"]!.AsArray().Where(d => d!["body"]!["kind"]!.ToString() == "crash")!; }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException) { return []; }
    }

    /// <summary>Runs the body with the program's shared client on a stand-in of its own, started with these options.</summary>
    internal static async Task WithStubAsync(string[] options, Func<int, Task> body)
    {
        var field = typeof(NetSessions).GetField("_shared", BindingFlags.NonPublic | BindingFlags.Static)!;
        var before = field.GetValue(null);
        var (stub, port) = ServiceFixture.Start(options);
        try
        {
            field.SetValue(null, ServiceFixture.Sessions(port));
            await body(port);
        }
        finally
        {
            field.SetValue(null, before);
            ServiceFixture.Stop(stub);
        }
    }
}

/// <summary>
/// With parallelization off, this collection runs with no other test running alongside it.
/// </summary>
[CollectionDefinition("reset", DisableParallelization = true)]
public sealed class ResetCollection;

/// <summary>App reset clears every preference, so it runs with no other test alongside.</summary>
[Collection("reset")]
public class AppResetTests
{
    [Fact]
    public async Task AppResetSignsOutAndForgetsEveryPreference()
    {
        await AccountJobsTests.WithStubAsync([], async _ =>
        {
            await ServiceFixture.SignedInAsync();
            Defaults.Standard.Set("test.kept", true);
            AppReset.Perform(); // the relaunch cannot start here (no cmd.exe) and is only logged
            Assert.False(SessionStore.Shared.State.IsSignedIn);
            // The sign-out also leaves the store knowing that no token is kept.
            Assert.True(SessionStore.Shared.TokenKnownAbsent);
            Assert.False(Defaults.Standard.Has("test.kept"));
            Assert.False(AppReset.TakeShowWindowAfterRelaunch()); // a reset starts as though never run
        });
    }
}
