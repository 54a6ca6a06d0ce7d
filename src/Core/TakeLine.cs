/*
 * Defines a closed set of record cases, some carrying a count, text or language.
 */
namespace NorneVik.Core;

public abstract record TakeLine
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so matching code handles just
    /// these eleven cases.
    /// </summary>
    private TakeLine()
    {
    }

    public sealed record TypedAsSaid : TakeLine;
    /// <summary>
    /// Records compare by value, so two Fillers with equal Count are equal.
    /// </summary>
    public sealed record Fillers(int Count) : TakeLine;
    public sealed record Punctuation : TakeLine;
    public sealed record AllWordsKept : TakeLine;
    public sealed record Tidied : TakeLine;
    public sealed record Gap(string Said, string English) : TakeLine;
    public sealed record EnglishKept : TakeLine;
    public sealed record SaidInOther(string Language) : TakeLine;
    public sealed record OtherWordsInEnglish(string Language) : TakeLine;
    public sealed record KeptSecond(string Answer) : TakeLine;
    public sealed record TookOut(string Cue) : TakeLine;
}
