using System.Net;
using NorneVik.Core;
using NorneVik.Platform;
using Xunit;

namespace NorneVik.Tests;

/// <summary>The Platform rules that run without Windows: the hook's matching through its own per-event path, the
/// menu mask, the transform events, the context terms, the browser sign-in's PKCE and loopback redirect, and the
/// speech gate on its real voice detector.</summary>
public class PlatformTests
{
    private const ushort LWin = ModifierKey.LeftWin, LAlt = ModifierKey.LeftAlt, LCtrl = ModifierKey.LeftControl,
        LShift = ModifierKey.LeftShift, P = 0x50, F8 = 0x77, F9 = 0x78;

    private static HookCore Hook(HotkeyBindings bindings, List<(HotkeyEvent Event, Shortcut? Shortcut)> seen)
    {
        var hook = new HookCore { NowMs = () => 1000 };
        hook.SetBindings(bindings);
        hook.OnShortcutEvent = (e, s) => seen.Add((e, s));
        return hook;
    }

    [Fact]
    public void ModifierChordDictatesWhileHeldAndMasksOnlyTheReleasesItUsed()
    {
        var winAlt = new Shortcut.ModifierChord([LWin, LAlt]);
        var seen = new List<(HotkeyEvent, Shortcut?)>();
        var hook = Hook(new HotkeyBindings { Dictate = [winAlt] }, seen);

        // Modifiers are never swallowed; the chord holds once both are down.
        Assert.Equal((false, false), hook.FeedKeyMasked(LWin, true));
        Assert.Equal((false, false), hook.FeedKeyMasked(LAlt, true));
        Assert.Equal((HotkeyEvent.DictateDown, (Shortcut?)winAlt), Assert.Single(seen));
        // Both releases would otherwise be bare: each is masked, and the first ends the hold.
        Assert.Equal((false, true), hook.FeedKeyMasked(LAlt, false));
        Assert.Equal((HotkeyEvent.DictateUp, (Shortcut?)winAlt), seen[^1]);
        Assert.Equal((false, true), hook.FeedKeyMasked(LWin, false));
        // An Alt pressed for nothing of ours keeps its menu.
        hook.FeedKey(LAlt, true);
        Assert.Equal((false, false), hook.FeedKeyMasked(LAlt, false));
        Assert.Equal(2, seen.Count);
    }

    [Fact]
    public void KeyShortcutNeedsItsExactModifiersAndRaisesItsTransform()
    {
        var polish = new Shortcut.Key(P, ModifierMask.Control | ModifierMask.Shift);
        var seen = new List<(HotkeyEvent Event, Shortcut?)>();
        var hook = Hook(new HotkeyBindings
        {
            Transforms = new Dictionary<TransformKind, IReadOnlyList<Shortcut>> { [TransformKind.Polish] = [polish] },
        }, seen);

        hook.FeedKey(LCtrl, true);
        Assert.False(hook.FeedKey(P, true));     // Ctrl+P is the app's
        Assert.False(hook.FeedKey(P, false));
        hook.FeedKey(LShift, true);
        Assert.True(hook.FeedKey(P, true));      // Ctrl+Shift+P: taken, press and release alike
        Assert.True(hook.FeedKey(P, true));      // auto-repeat while held, fires nothing more
        Assert.True(hook.FeedKey(P, false));
        Assert.Equal(new[] { HotkeyEvent.TransformPolish }, seen.Select(s => s.Event));

        foreach (var kind in TransformInfo.All)
            Assert.Equal(kind, HotkeyEventInfo.Transform(HotkeyEventInfo.EventFor(kind)));
        Assert.Null(HotkeyEventInfo.Transform(HotkeyEvent.PasteAgain));
    }

    [Fact]
    public void SameBindingsKeepTheHoldNewOnesDropItAndEscIsTakenOnlyOnRequest()
    {
        var seen = new List<(HotkeyEvent Event, Shortcut?)>();
        HotkeyBindings Bindings(ushort key) => new() { Dictate = [new Shortcut.Key(key, ModifierMask.None), new Shortcut.MouseButton(3)] };
        var hook = Hook(Bindings(F8), seen);

        Assert.False(hook.FeedMouse(2, true));   // the middle button is not bound
        Assert.True(hook.FeedMouse(3, true));
        hook.SetBindings(Bindings(F8));          // a settings change that leaves the shortcuts alone
        Assert.True(hook.FeedMouse(3, false));
        Assert.Equal(new[] { HotkeyEvent.DictateDown, HotkeyEvent.DictateUp }, seen.Select(s => s.Event));

        Assert.True(hook.FeedKey(F8, true));
        hook.SetBindings(Bindings(F9));          // rebound while held: the old hold is forgotten
        Assert.False(hook.FeedKey(F8, false));
        Assert.Equal(3, seen.Count);

        Assert.False(hook.FeedKey(Shortcut.VirtualKeys.Escape, true));
        hook.SetInterceptEscape(true);
        Assert.True(hook.FeedKey(Shortcut.VirtualKeys.Escape, true));
        Assert.Equal(HotkeyEvent.Cancel, seen[^1].Event);
    }

    [Fact]
    public void ContextTermsAreNamesAndMixedWordsLatestFirst()
    {
        Assert.Equal(new[] { "B2B", "iPhone", "Oslo", "Anna" },
            ContextSnapshot.Terms("We met Anna in Oslo. The iPhone 15 made the B2B deal. I'm glad. Anna said so."));
    }

    [Fact]
    public void AuthorizeUrlCarriesTheS256ChallengeOfTheVerifier()
    {
        // Base64url of SHA-256, unpadded: this one needs the '_' of the url-safe alphabet.
        var challenge = GoogleSignIn.Challenge("dBjftJeZ4CVP-mJ92K27uhbUJU1p1r_wW1gFWFOEjXk");
        Assert.Equal("ngF5GsXcbwljx6u133FFr3Xht9xooA_DuaX_3QwODtc", challenge);
        var url = GoogleSignIn.AuthorizeUrl(new ServerClient.GoogleConfig("client", new Uri("https://accounts.example/o/auth")),
            "http://127.0.0.1:5000", challenge, "st", "no");
        var query = System.Web.HttpUtility.ParseQueryString(url.Query);
        Assert.Equal("https://accounts.example/o/auth", url.GetLeftPart(UriPartial.Path));
        Assert.Equal(("code", challenge, "S256", "st", "no", "http://127.0.0.1:5000"),
            (query["response_type"], query["code_challenge"], query["code_challenge_method"], query["state"], query["nonce"], query["redirect_uri"]));
    }

    [Fact]
    public async Task RedirectHandsOverOnlyItsOwnStateAndAnswersTheWaitingTab()
    {
        var redirect = LoopbackRedirect.Start("s1");
        try
        {
            using var http = new HttpClient();
            var stranger = await http.GetAsync(redirect.RedirectUri + "/?state=other&code=x");
            Assert.Contains(L.T("signIn.browserPage.failed.title"), await stranger.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(redirect.RedirectUri + "/favicon.ico")).StatusCode);

            var tab = http.GetStringAsync(redirect.RedirectUri + "/?state=s1&code=abc");
            Assert.Equal("abc", (await redirect.AwaitCallbackAsync(TimeSpan.FromSeconds(10)))["code"]);
            await redirect.RespondAsync(LoopbackRedirect.Page.SignedIn);
            Assert.Contains(L.T("signIn.browserPage.signedIn.title"), await tab);
        }
        finally { redirect.Stop(); }

        var abandoned = LoopbackRedirect.Start("s2");
        abandoned.Stop();
        var error = await Assert.ThrowsAsync<SignInException>(() => abandoned.AwaitCallbackAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(SignInFailure.Canceled, error.Kind);
    }

    [Fact]
    public void SpeechGateOpensOnSpeechAndSendsNothingOfSteadyNoise()
    {
        // Spoken: espeak-ng's "Please write this down." at 16 kHz mono, behind its 44-byte header.
        var spoken = SpeechGate.Samples(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "spoken.wav"))[44..]);
        using (var detector = new SileroVoiceDetector())
        {
            var gate = new SpeechGate(detector, 0);
            gate.Ingest(spoken, spoken.Length / 16000.0);
            gate.Flush();
            Assert.False(detector.Failed);
            Assert.True(gate.SentSamples > 0);
        }
        // Two seconds of brown noise at the level of the speech.
        var random = new Random(7);
        var noise = new short[32000];
        double level = 0;
        for (var i = 0; i < noise.Length; i++) noise[i] = (short)((level = Math.Clamp(level + random.Next(-400, 401), -6000, 6000)));
        using (var detector = new SileroVoiceDetector())
        {
            var gate = new SpeechGate(detector, 0);
            Assert.Empty(gate.Ingest(noise, 2));
            Assert.Empty(gate.Flush());
            Assert.False(detector.Failed);
        }
    }
}
