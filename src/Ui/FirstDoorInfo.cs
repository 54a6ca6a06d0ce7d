using NorneVik.Core;
using NorneVik.Platform;

namespace NorneVik.Ui;

/// <summary>
/// Display copy for the "first doors" on the welcome screen: each door opens a
/// single app behind it and dictates a sample line into it.
/// </summary>
public static class FirstDoorInfo
{
    /// <summary>Caption under the door.</summary>
    public static string Title(this FirstDoor door) => door switch
    {
        FirstDoor.Message => L.T("onboarding.door.message"),
        FirstDoor.Email => L.T("onboarding.door.email"),
        FirstDoor.Ai => L.T("onboarding.door.ai"),
        FirstDoor.Cursor => L.T("onboarding.door.cursor"),
        FirstDoor.Note => L.T("onboarding.door.note"),
        _ => L.T("onboarding.door.document"),
    };

    /// <summary>Icon-font glyph for the app the door opens.</summary>
    public static string Glyph(this FirstDoor door) => door switch
    {
        FirstDoor.Message => "\uE8BD",
        FirstDoor.Email => "\uE715",
        FirstDoor.Ai => "\uE734",
        FirstDoor.Cursor => "\uE943",
        FirstDoor.Note => "\uE70B",
        _ => "\uE8A5",
    };

    /// <summary>
    /// The sample line a door dictates: who it appears to come from, the spoken phrase
    /// (casual across messages, chat and notes; composed in email), and the line that lands.
    /// </summary>
    public static (string From, string Spoken, string ReplyText) Scene(this FirstDoor door) => door switch
    {
        FirstDoor.Message => ("Sam", "sounds good see you at seven", "Sounds good, see you at 7!"),
        FirstDoor.Email => ("New Message", "hi priya the demo moves to friday ill send the new deck tonight",
            "Hi Priya, the demo moves to Friday. I’ll send the new deck tonight."),
        FirstDoor.Ai => ("New chat", "summarize this thread in three bullets for my manager",
            "Summarize this thread in three bullets for my manager."),
        FirstDoor.Cursor => ("upload.ts", "make the upload handler retry twice before it fails",
            "Make the upload handler retry twice before it fails."),
        FirstDoor.Note => ("Notes", "call the landlord and book the flights", "• Call the landlord\n• Book the flights"),
        _ => ("Launch plan", "the launch moves to friday so the demo can be finished",
            "The launch moves to Friday, so the demo can be finished."),
    };

    /// <summary>
    /// The doors worth offering on this machine, given which door app (if any) is
    /// installed to open each — a door with no app installed is dropped.
    /// </summary>
    public static IReadOnlyList<(FirstDoor Door, DoorApp App)> Doors(Func<FirstDoor, DoorApp?> appFor)
        => Enum.GetValues<FirstDoor>()
            .Select(d => (Door: d, App: appFor(d)))
            .Where(x => x.App is not null)
            .Select(x => (x.Door, x.App!))
            .ToArray();

    /// <summary>
    /// Which door should open and take the sample line. Normally the door the person picked,
    /// but the preferred pick is honoured only while it is among the offered doors; otherwise
    /// the first offered door is used, and no door at all when none is offered.
    /// </summary>
    public static FirstDoor? Opening(FirstDoor preferred, IReadOnlyList<(FirstDoor Door, DoorApp App)> offered)
    {
        // The preferred door wins only when some offered entry carries it, so a pick whose app is
        // not installed falls through instead of opening nothing. Matching is by door alone; the
        // paired app is not compared.
        if (offered.Any(o => o.Door == preferred)) return preferred;
        // Offered doors keep enum declaration order from Doors, so the fallback is the
        // earliest-declared door with an app installed, not an earlier pick or a ranked choice. An
        // empty list yields null rather than throwing, and callers must handle that case because
        // no default door is forced. For example, if the preferred door is Email but only Note and
        // Ai are offered, the result is whichever of those comes first in the list.
        return offered.Count > 0 ? offered[0].Door : null;
    }
}
