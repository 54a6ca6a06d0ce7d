using System.Collections.Generic;

namespace NorneVik.Core;

/// <summary>A moment the user did something that feeds their learning arc.</summary>
/// <remarks>
/// <para>The learning arc distils to four things a user does:
/// listen to a translation, switch translation mode, paste a translation, and use
/// transformation. This is the event the app raises when one of those four happens, so
/// the engine can record how far the user has come with each of them.</para>
/// <para>Raised where the action already lands — the bar reports its own actions through
/// a callback it is handed, so the running bar needs no reference to the lifecycle
/// engine, and the action bar reports its own. Events carry what happened, not what it
/// means; deciding an event shows someone something is the engine's business, not the
/// raising side's.</para>
/// <para>The predicates over events live here and not in the engine, because the engine
/// is a singleton carrying pacing state, and a predicate over an event is not pacing at
/// all — it is a question about what this event says and means. The engine and its
/// tests ask the event through these.</para>
/// </remarks>
public abstract record TipEvent
{
    /// <summary>
    /// The private constructor closes the hierarchy: only the nested records can derive, so the
    /// switch in Kinds can cover every case.
    /// </summary>
    private TipEvent() { }

    /// <summary>Hands-free capture toggled — from the Key setting.</summary>
    public sealed record KeyHeld : TipEvent;

    /// <summary>A capture began; <paramref name="FromBar"/> says whether it began from the running bar.</summary>
    /// <remarks>
    /// Distinct from <see cref="KeyHeld"/>, which is the *setting change* — turning
    /// hands-free capture on happens once, a take starts many times, and the faint bar
    /// title uses the one where the other would be a lie.
    /// </remarks>
    public sealed record TakeStarted(bool FromBar) : TipEvent;

    /// <summary>A capture ended with evidence for a turn to judge.</summary>
    public sealed record TakeFinished(TakeEvidence Evidence) : TipEvent;

    /// <summary>The pointer rested on the running bar's line long enough to read it.</summary>
    /// <remarks>
    /// Raised by the running bar, not the engine, because the bar is where its own hover
    /// timing lives.
    /// </remarks>
    public sealed record PointerRestedOnCoachLine() : TipEvent;

    /// <summary>The running bar opened.</summary>
    public sealed record BarOpened : TipEvent;

    /// <summary>An evaluation ran and found nothing likely for this turn.</summary>
    /// <remarks>
    /// A quiet tick is not a refusal — see <see cref="TipOpportunity.Idle"/>.
    /// </remarks>
    public sealed record Idle() : TipEvent;

    /// <summary>Translate mode toggled — <paramref name="On"/> is the state it switched to, and <paramref name="FromBar"/> says whether it was switched from the running bar.</summary>
    public sealed record TranslateSwitched(bool On, bool FromBar) : TipEvent;

    /// <summary>The listener enabled or disabled capture — hands-free while it was disabled, push-to-talk while it was enabled; <paramref name="ByKey"/> says whether it was switched by the key or activation hold.</summary>
    public sealed record HandsFreeUsed(bool ByKey) : TipEvent;

    /// <summary>A transformation was chosen.</summary>
    public sealed record TransformUsed(TipTransform Transform) : TipEvent;

    /// <summary>A translation was brought off the running bar in its pasteable form — the explicit copy, or the Take-to-word-processor hold.</summary>
    public sealed record PasteUsed() : TipEvent;

    /// <summary>The kinds of event this is — the one distinction the engine's pacing rule reads.</summary>
    public IReadOnlySet<TipEventKind> Kinds
    {
        get
        {
            // A fresh set is built on every read, so callers may hold or compare the result
            // without seeing later changes, and a set keeps a kind from counting twice.
            var kinds = new HashSet<TipEventKind>();

            switch (this)
            {
                case KeyHeld:
                    kinds.Add(TipEventKind.KeyHeld);
                    break;
                // A take started anywhere but the running bar matches no case and yields an empty
                // set, so the engine sees no kind for it.
                case TakeStarted { FromBar: true }:
                    kinds.Add(TipEventKind.TakeStartedFromBar);
                    break;
                case TakeFinished:
                    kinds.Add(TipEventKind.TakeFinished);
                    break;
                case PointerRestedOnCoachLine:
                    kinds.Add(TipEventKind.PointerRestedOnCoachLine);
                    break;
                case BarOpened:
                    kinds.Add(TipEventKind.BarOpened);
                    break;
                case Idle:
                    kinds.Add(TipEventKind.Idle);
                    break;
                // One event can carry two kinds: switched on from the bar gives both
                // TranslateTurnedOn and TranslateSwitchedOnBar; switched off elsewhere gives none.
                case TranslateSwitched ts:
                    // Switching off teaches nothing — the user is going to their own
                    // language, which is fluency, not search.
                    if (ts.On) kinds.Add(TipEventKind.TranslateTurnedOn);
                    // The bar kind is added whatever the direction, so turning translate off from
                    // the bar still counts.
                    if (ts.FromBar) kinds.Add(TipEventKind.TranslateSwitchedOnBar);
                    break;
                case HandsFreeUsed hu:
                    // Only a switch by the key or activation hold counts; otherwise the set stays
                    // empty.
                    if (hu.ByKey) kinds.Add(TipEventKind.HandsFreeByKey);
                    break;
                case TransformUsed tt:
                    kinds.Add(TipEventKind.TransformUsed);
                    // A transformation reports the general kind plus one for the specific
                    // transform, so pacing can read either the broad use or the exact one.
                    kinds.Add(TipTransforms.UsedKind(tt.Transform));
                    break;
                case PasteUsed:
                    kinds.Add(TipEventKind.PasteUsed);
                    break;
            }

            // An event matching no case returns an empty set rather than null.
            return kinds;
        }
    }
}
