/*
 * Checks the Core rules on fixed inputs: the printf-to-composite compiler and plural choice, name
 * redaction, the hold key's release-grace states, the chord gate, shortcut JSON, paste routing and
 * server error classification. Most checks call static helpers directly. The HoldKey and ChordGate
 * tests feed one instance a timed series of events, so each step depends on the state the steps
 * before it left behind.
 */
using System.Text;
using System.Text.Json;
using NorneVik.Core;
using NorneVik.Localization;
using NorneVik.Platform;
using Xunit;

namespace NorneVik.Tests;

/// <summary>The Core rules the jobs rest on.</summary>
public class CoreTests
{
    [Fact]
    public void CatalogCompilesPrintfAndPicksTheLanguagesPluralForm()
    {
        // Positional specifiers are renumbered from one-based to zero-based (%2$@ becomes {1}),
        // the length modifier in %1$lld is dropped, literal braces are doubled so string.Format
        // keeps them, and %% becomes a single percent sign.
        Assert.Equal("{1} of {0} words, {{kept}} 100%", StringCatalog.ToComposite("%2$@ of %1$lld words, {kept} 100%%"));
        // Unnumbered specifiers take indices in order of appearance, and a %.2f precision becomes
        // the F2 format string.
        Assert.Equal("{0:F2} s, {1}", StringCatalog.ToComposite("%.2f s, %d"));
        // The escaped %% is not counted, so two specifiers give 2.
        Assert.Equal(2, StringCatalog.ArgumentCount("%2$@ %1$@ %%"));
        // A single key whose English localization has only plural variations ("one" and "other"),
        // so the entry comes back with Plural set and no single form.
        var catalog = StringCatalog.Parse("""
            {"sourceLanguage":"en","strings":{"n %lld":{"localizations":{"en":{"variations":{"plural":{
              "one":{"stringUnit":{"value":"%lld take"}},"other":{"stringUnit":{"value":"%lld takes"}}}}}}}}}
            """);
        // Plural maps a category name to its compiled composite format.
        var forms = catalog.EntryFor("n %lld", "en")!.Plural!;
        // English gives "one" for 1 and "other" for 0, so the two lines pick different forms.
        Assert.Equal("{0} take", forms[PluralRules.Category("en", 1L)]);
        Assert.Equal("{0} takes", forms[PluralRules.Category("en", 0L)]);
        // The regional tag fr-CA still gets the French rule, under which 0 is "one".
        Assert.Equal("one", PluralRules.Category("fr-CA", 0L));
        // A fractional count is "other" in English even though its whole part is 1.
        Assert.Equal("other", PluralRules.Category("en", 1.5));
    }

    [Fact]
    public void TextSentForScoringHidesANameAfterATitleButNotASentencesFirstWord()
    {
        // "Smith" follows the title "Dr." and is replaced; "Lunch" follows a sentence-ending
        // period and is kept, so a capital after a full stop alone does not mark a name.
        Assert.Equal("Dr. [name] called. Lunch was late.", Redactor.Redact("Dr. Smith called. Lunch was late."));
    }

    [Fact]
    public void ReleaseGraceIsEarnedByACutAndHoldsTheNextRelease()
    {
        // A chord of the left Win and left Alt keys; its GraceKey is the key under which grace is
        // expected back at the end.
        var key = new Shortcut.ModifierChord([ModifierKey.LeftWin, ModifierKey.LeftAlt]);
        var hold = new HoldKey(new ReleaseGrace(new ReleaseGrace.MemoryStore(), () => null));
        // Every later timestamp is an offset from this one, so the gaps between presses and
        // releases are exact.
        var t = DateTimeOffset.UtcNow;
        Assert.Equal(HoldKey.Action.StartHold, hold.OnDictate(HotkeyEvent.DictateDown, HoldKey.Phase.Idle, t, key));
        hold.BeginTake(true);
        // No grace yet: the release ends the take at once.
        Assert.Equal(HoldKey.Action.FinishNow, hold.OnDictate(HotkeyEvent.DictateUp, HoldKey.Phase.RecordingHold, t.AddSeconds(2), key));
        // Pressed again 200 ms after that release: the sentence was cut, and the key earns grace.
        Assert.Equal(HoldKey.Action.StartHold, hold.OnDictate(HotkeyEvent.DictateDown, HoldKey.Phase.Transcribing, t.AddMilliseconds(2200), key));
        // The previous release came at 2000 ms and this press at 2200 ms, so the gap recorded with
        // the Cut kind is 2200 − 2000 = 200.
        Assert.Equal(new ReleaseGrace.Press(ReleaseGrace.PressKind.Cut, 200), hold.LastPress);
        hold.BeginTake(true);
        // With grace earned, the same release at 4 s no longer finishes at once but starts a wait
        // of WindowMs.
        Assert.Equal(HoldKey.Action.BeginGrace, hold.OnDictate(HotkeyEvent.DictateUp, HoldKey.Phase.RecordingHold, t.AddSeconds(4), key));
        Assert.Equal(ReleaseGrace.WindowMs, hold.GraceWaitMs);
        // The generation is captured before the next press so it can later be checked as stale.
        var phantom = hold.GraceGeneration;
        // A press inside the wait catches the phantom release; the wait's own task then does nothing.
        Assert.Equal(HoldKey.Action.PhantomRelease, hold.OnDictate(HotkeyEvent.DictateDown, HoldKey.Phase.RecordingHold, t.AddMilliseconds(4100), key));
        // The press inside the wait moved the generation on, so the first wait's task finds its
        // generation outdated and does nothing.
        Assert.False(hold.GraceExpired(phantom));
        Assert.Equal(HoldKey.Action.BeginGrace, hold.OnDictate(HotkeyEvent.DictateUp, HoldKey.Phase.RecordingHold, t.AddSeconds(6), key));
        // A release at 6 s starts a new wait, and only the current generation reports expiry.
        Assert.True(hold.GraceExpired(hold.GraceGeneration));
        // Finishing reports the chord's grace key together with the window that was used.
        Assert.Equal((key.GraceKey, ReleaseGrace.WindowMs), hold.FinishingTake(true));
    }

    [Fact]
    public void ChordGateFiresOncePerFullReleaseAndBouncesAQuickRelink()
    {
        var gate = new ChordGate();
        // Observe takes the keys down, the chord's mask and a millisecond clock; both bits down at
        // 1000 fires.
        Assert.Equal(ChordGate.Kind.Fire, gate.Observe(0b11, 0b11, 1000).Kind);
        // Lifting one key is not a full release, so nothing happens.
        Assert.Equal(ChordGate.Kind.None, gate.Observe(0b01, 0b11, 1020).Kind);
        // Pressing the whole chord again without a full release is bounced; no gap is measured, so
        // the value is null.
        Assert.Equal(ChordGate.Decision.Bounce(null), gate.Observe(0b11, 0b11, 1030));
        // All keys up at 1040 rearms the gate.
        Assert.Equal(ChordGate.Kind.Rearmed, gate.Observe(0, 0b11, 1040).Kind);
        // The chord returns 60 ms after the rearm (1100 − 1040) and is bounced as a quick relink,
        // carrying that gap.
        Assert.Equal(ChordGate.Decision.Bounce(60), gate.Observe(0b11, 0b11, 1100));
        Assert.Equal(ChordGate.Kind.Rearmed, gate.Observe(0, 0b11, 1110).Kind);
        // At 1300, 190 ms after the rearm at 1110, the chord fires again.
        Assert.Equal(ChordGate.Kind.Fire, gate.Observe(0b11, 0b11, 1300).Kind);
    }

    [Fact]
    public void ShortcutJsonRoundTripsEachCaseAndReadsAnUnknownKindAsNothing()
    {
        // One value of each shortcut case: the default modifier chord, a key with Win, a mouse
        // button and a mouse chord with Control.
        Shortcut[] all = [Shortcut.ReleaseDefault, new Shortcut.Key(0x48, ModifierMask.Win),
            new Shortcut.MouseButton(3), new Shortcut.MouseChord(4, null, ModifierMask.Control)];
        // Each value must come back equal after serializing and deserializing with
        // System.Text.Json.
        foreach (var s in all)
            Assert.Equal(s, JsonSerializer.Deserialize<Shortcut>(JsonSerializer.Serialize(s)));
        // Chords compare as sets, and a chord stored without its key code reads as none.
        Assert.Equal(Shortcut.ReleaseDefault, JsonSerializer.Deserialize<Shortcut>("""{"kind":"modifiers","codes":[164,91]}"""));
        // The stored modifiers value 2 reads as Alt, and the absent key field reads as null.
        Assert.Equal(new Shortcut.MouseChord(3, null, ModifierMask.Alt),
            JsonSerializer.Deserialize<Shortcut>("""{"kind":"mouseChord","button":3,"modifiers":2}"""));
        // An unknown kind string deserializes to null instead of throwing.
        Assert.Null(JsonSerializer.Deserialize<Shortcut>("""{"kind":"pedal"}"""));
    }

    [Fact]
    public void PasteRouteGoesToTheKeyDownAppAndOnlyCopiesWhenItCannot()
    {
        // The process id of this program, passed in so it can be recognised among apps.
        const uint own = 7;
        var editor = new PasteRoute.App(40, "notepad.exe");
        var us = new PasteRoute.App(own, "nornevik.exe");
        // With no earlier target, the app that held the key-down is chosen unless it is this
        // program.
        Assert.Equal(editor, PasteRoute.Target(null, editor, own));
        Assert.Null(PasteRoute.Target(null, us, own));
        // Without a target, the words are only copied, and the reason says why.
        Assert.Equal(PasteRoute.Step.CopyOnly(PasteRoute.Reason.NoTarget), PasteRoute.Plan(null, true, us, own, false));
        Assert.Equal(PasteRoute.Step.CopyOnly(PasteRoute.Reason.TargetGone), PasteRoute.Plan(editor, false, editor, own, false));
        // A live target that is already in front gets the paste posted directly; setting the last
        // flag asks for it to be activated first.
        Assert.Equal(PasteRoute.Step.Post, PasteRoute.Plan(editor, true, editor, own, false));
        Assert.Equal(PasteRoute.Step.ActivateFirst, PasteRoute.Plan(editor, true, editor, own, true));
        // If this program is still in front after activation, the paste falls back to copying.
        Assert.Equal(PasteRoute.Step.CopyOnly(PasteRoute.Reason.DidNotComeForward), PasteRoute.AfterActivation(editor, us));
        // A field that already held the words confirms only on a new copy; unchanged at the deadline is a miss.
        var before = new PasteRoute.FieldProbe("e1", "say it again");
        // The field already held the words, so only a value with a second copy of them counts as
        // confirmed.
        Assert.Equal(PasteRoute.Landing.Confirmed, PasteRoute.Classify(before, before with { Value = "say it again say it again" }, "say it again", false));
        // An unchanged field before the deadline is still Unknown, not a miss.
        Assert.Equal(PasteRoute.Landing.Unknown, PasteRoute.Classify(before, before, "say it again", false));
        // With the deadline flag set, the unchanged field classifies as a miss; Settle turns it
        // into a result that needs a notice and returns nothing to keep.
        var (missed, keep) = PasteRoute.Settle(PasteRoute.Classify(before, before, "say it again", true), false);
        Assert.True(missed.NeedsNotice);
        Assert.Null(keep);
    }

    [Fact]
    public void ServerErrorsAreClassifiedByStatusAndCode()
    {
        static byte[] Body(string json) => Encoding.UTF8.GetBytes(json);
        // A 429 whose code is daily_limit_user becomes DailyLimit and keeps the code and the
        // retry-after passed in.
        var daily = ServerClient.Classify(429, Body("""{"code":"daily_limit_user","error":"Daily limit"}"""), TimeSpan.FromSeconds(30));
        Assert.Equal((ServerErrorKind.DailyLimit, "daily_limit_user", TimeSpan.FromSeconds(30)), (daily.Kind, daily.Code, daily.RetryAfter));
        // A 429 with the free_tier_words code is a refusal that carries the server's error text as
        // its message.
        var refused = ServerClient.Classify(429, Body("""{"code":"free_tier_words","error":"Your free words are used up."}"""));
        Assert.Equal((ServerErrorKind.Refused, "Your free words are used up."), (refused.Kind, refused.Message));
        // A 429 with no code falls through to an outage whose reason records the status.
        Assert.Equal(UnavailableReason.Http429, ServerClient.Classify(429, Body("""{"error":"slow down"}""")).Reason);
        // A 503 is also an outage, with the Http5xx reason, the body's message and the
        // retry-after.
        var busy = ServerClient.Classify(503, Body("""{"error":"busy"}"""), TimeSpan.FromSeconds(5));
        Assert.Equal((ServerErrorKind.Unavailable, UnavailableReason.Http5xx, "busy", TimeSpan.FromSeconds(5)),
            (busy.Kind, busy.Reason, busy.Message, busy.RetryAfter));
        // A 409 is an expired upload even with an empty body.
        Assert.Equal(ServerErrorKind.UploadExpired, ServerClient.Classify(409, Body("")).Kind);
        // A 422 with unsupported_character keeps both the code and the character it names.
        var character = ServerClient.Classify(422, Body("""{"code":"unsupported_character","character":"ß","error":"No ß"}"""));
        Assert.Equal((ServerErrorKind.Refused, "unsupported_character", "ß"), (character.Kind, character.Code, character.Character));
        // An unrecognised status with no code is a generic server error.
        Assert.Equal(ServerErrorKind.Server, ServerClient.Classify(404, Body("""{"error":"nope"}""")).Kind);
    }
}
