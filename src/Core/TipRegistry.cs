/*
 * Builds one ordered list of tip rows when the class is first used. The hand-written rows come
 * first, followed by one generated row per transform kind, and lookups by id scan this list. Each
 * row's builder pattern-matches the event, reads the context, and returns null when the tip does
 * not apply. The position of a row in the list is what Index reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorneVik.Core;

/// <summary>
/// Every tip the app has, and the rules it is recommended by. A row per tip, at a glance,
/// so the corpus reads as a whole instead of being scattered across the app.
/// </summary>
public static class TipRegistry
{
    /// <summary>
    /// The params array is copied into a set, so Set() with no arguments gives an empty set and
    /// ClickToOpen retires on no event.
    /// </summary>
    private static HashSet<TipEventKind> Set(params TipEventKind[] kinds) => new(kinds);

    private static IReadOnlyList<TipDef> Build()
    {
        var all = new List<TipDef>
        {
            // ─── In the capsule, from what the take just did ──────────────────────

            new(
                ProTipId.MixedLanguage,
                ProTipAnchor.PillTranslateButton,
                TipSurface.AfterTake,
                90,
                TipTrigger.On(TipEventKind.TakeFinished),
                Set(TipEventKind.TranslateTurnedOn),
                (e, _) =>
                {
                    // The tip applies only to a TakeFinished event whose evidence has translation
                    // off, a non-null other language (bound as language) and at least one gap. Any
                    // other event or evidence yields null.
                    if (e is not TipEvent.TakeFinished { Evidence: { TranslateOn: false, OtherLanguage: { } language, Gaps.Count: > 0 } evidence }) return null;
                    // Several solid tokens of one word should read as one entry, not three.
                    var seen = new HashSet<string>();
                    // seen.Add returns false for a Said value already met, so only the first
                    // occurrence of each word is kept, and then at most three words survive. For
                    // example, Said values a, a, b, c, d give a, b, c.
                    var gaps = evidence.Gaps.Where(g => seen.Add(g.Said)).Take(3).ToArray();
                    return new ProTip.MixedLanguage(language, gaps);
                })
            { OutranksCoach = true },

            new(
                ProTipId.TransformsAfterSelection,
                ProTipAnchor.PillCapsule,
                TipSurface.AfterTake,
                85,
                TipTrigger.On(TipEventKind.TakeFinished),
                Set(TipEventKind.TransformUsed),
                (e, _) =>
                    e is TipEvent.TakeFinished { Evidence: { AtCursor: true, SelectedWords: >= TipPolicy.SelectionWords } }
                        ? new ProTip.TransformsAfterSelection()
                        : null)
            { OutranksCoach = true },

            new(
                ProTipId.LongHold,
                ProTipAnchor.PillCapsule,
                TipSurface.DuringTake,
                80,
                TipTrigger.On(TipEventKind.KeyHeld),
                Set(TipEventKind.HandsFreeByKey),
                (_, c) => c.AtCursor && c.HeldKey is { } key ? new ProTip.LongHold(c.HandsFreePress, key) : null),

            new(
                ProTipId.BarHandsFree,
                ProTipAnchor.PillCapsule,
                TipSurface.DuringTake,
                75,
                TipTrigger.On(TipEventKind.TakeStartedFromBar),
                Set(TipEventKind.HandsFreeByKey),
                (_, c) => c.AtCursor ? new ProTip.BarHandsFree(c.HandsFreeBinding) : null),

            new(
                ProTipId.PasteFromBar,
                ProTipAnchor.BarPaste,
                TipSurface.AfterTake,
                70,
                TipTrigger.On(TipEventKind.TakeFinished),
                Set(TipEventKind.PasteUsed),
                (e, c) => e is TipEvent.TakeFinished { Evidence: { AtCursor: true, CopiedNoTarget: true } } && c.BarResident
                    ? new ProTip.PasteFromBar()
                    : null),

            new(
                ProTipId.ClickToOpen,
                ProTipAnchor.PillCapsule,
                TipSurface.AfterTake,
                0,
                TipTrigger.On(TipEventKind.PointerRestedOnCoachLine),
                Set(),
                (_, _) => new ProTip.ClickToOpen())
            { BudgetExempt = true },

            // ─── On open, when the bar has nothing of its own to show ─────────────

            new(
                ProTipId.TranslateOnBar,
                ProTipAnchor.BarTranslate,
                TipSurface.BarOpen,
                50,
                TipTrigger.On(TipEventKind.BarOpened),
                Set(TipEventKind.TranslateSwitchedOnBar),
                (_, c) => c.TranslateAvailable && !c.TranslateOn ? new ProTip.TranslateOnBar() : null),

            // ─── At rest, factual, only if the user has never opened the bar ──────

            new(
                ProTipId.BarItself,
                ProTipAnchor.BarResting,
                TipSurface.Idle,
                30,
                TipTrigger.Ambient,
                Set(TipEventKind.BarOpened),
                (_, c) => c.BarResident ? new ProTip.BarItself(c.TranslateAvailable) : null),
        };

        foreach (var kind in TipTransforms.All)
        {
            // The builder lambda captures kind1, so each generated row builds the tip for its own
            // transform kind.
            var kind1 = kind;
            // Each transform gets a row that is ambient on BarOpen at priority 20 and is retired
            // by that transform's own used event. These rows are appended after the fixed ones, so
            // they sit last in All.
            all.Add(new TipDef(
                TipTransforms.TipId(kind),
                ProTipAnchor.BarTransforms,
                TipSurface.BarOpen,
                20,
                TipTrigger.Ambient,
                Set(TipTransforms.UsedKind(kind)),
                (_, _) => new ProTip.TransformOnBar(kind1)));
        }

        return all;
    }

    /// <summary>
    /// Built once by the static initializer, so Build must not read All itself.
    /// </summary>
    public static readonly IReadOnlyList<TipDef> All = Build();

    /// <summary>
    /// First throws when no row has the id. If ids repeated, the earliest row in list order would
    /// be returned.
    /// </summary>
    public static TipDef Def(ProTipId id) => All.First(d => d.Id == id);

    public static int Index(ProTipId id)
    {
        // Gives the row's position in All. A missing id yields All.Count, which is one past the
        // last real index and so never collides with an existing row.
        for (var i = 0; i < All.Count; i++) if (All[i].Id == id) return i;
        return All.Count;
    }
}
