/*
 * Maps CEFR band codes A1 to C2 to keyed display text for each band's name, summary and goal. It
 * also returns a fixed English example sentence and an IELTS score range for each band.
 */
namespace NorneVik.Ui;

public static class LevelCopy
{
    /// <summary>
    /// Any value other than A1 through C1 falls through to the C2 text, so an unrecognised band
    /// reads as C2.
    /// </summary>
    public static string Name(string band) => band switch
    {
        "A1" => L.T("level.name.A1"),
        "A2" => L.T("level.name.A2"),
        "B1" => L.T("level.name.B1"),
        "B2" => L.T("level.name.B2"),
        "C1" => L.T("level.name.C1"),
        _ => L.T("level.name.C2"),
    };
    public static string Summary(string band) => band switch
    {
        "A1" => L.T("level.summary.A1"),
        "A2" => L.T("level.summary.A2"),
        "B1" => L.T("level.summary.B1"),
        "B2" => L.T("level.summary.B2"),
        "C1" => L.T("level.summary.C1"),
        _ => L.T("level.summary.C2"),
    };

    /// <summary>
    /// Only A2 through C1 have their own arms; every other value, A1 included, gets the C2 goal.
    /// </summary>
    public static string Goal(string band) => band switch
    {
        "A2" => L.T("level.goal.A2"),
        "B1" => L.T("level.goal.B1"),
        "B2" => L.T("level.goal.B2"),
        "C1" => L.T("level.goal.C1"),
        _ => L.T("level.goal.C2"),
    };

    /// <summary>An example sentence for each rung — not a quotation, but the kind of thing someone produces at the rung they've reached.</summary>
    public static string Example(string band) => band switch
    {
        "A1" => "Data first, please.",
        "A2" => "Wait for data. Then decide.",
        "B1" => "We wait for the data, and after we decide.",
        "B2" => "I think we should wait for the data, because if not we will be guessing.",
        "C1" => "Let’s hold the launch until the data’s in; otherwise we’re guessing.",
        _ => "It’s less a delay than a deliberate pause; shipping now would cost us more than it saves.",
    };
    /// <summary>
    /// Returns literal range strings with en dashes for display, not numbers; A1 is the open-ended
    /// "&lt; 3".
    /// </summary>
    public static string Ielts(string band) => band switch
    {
        "A1" => "< 3",
        "A2" => "3–3.5",
        "B1" => "4–5",
        "B2" => "5.5–6.5",
        "C1" => "7–8",
        _ => "8.5–9",
    };
}
