namespace NorneVik.Core;

/// <summary>The judged dimensions' readings off a scores window.</summary>
public static class ScoreDimensionValues
{
    /// <summary>The dimensions the scores judge, in display order.</summary>
    public static readonly ScoreDimension[] Judged =
    {
        ScoreDimension.Grammar,
        ScoreDimension.Vocabulary,
        ScoreDimension.Coherence,
        ScoreDimension.Fluency,
    };

    /// <summary>This dimension's reading in the window, or null when it has none.</summary>
    public static int? Value(this ScoreDimension dimension, ServerClient.ScoresWindow window) => dimension switch
    {
        ScoreDimension.Grammar => window.Grammar,
        ScoreDimension.Vocabulary => window.Vocabulary,
        ScoreDimension.Coherence => window.Coherence,
        ScoreDimension.Fluency => window.Fluency,
        _ => null,
    };
}
