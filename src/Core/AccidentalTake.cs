namespace NorneVik.Core;

/// <summary>
/// An accidental tap over an already-healthy capture is not a take: it has no words and,
/// acted on, would silently discard an anchor with text already in it. A take counts as
/// accidental when it lasted under half a second and its peak stayed below the quiet level,
/// too quiet for anyone to have been talking.
/// </summary>
public static class AccidentalTake
{
    public const double MaxSeconds = 0.5;

    /// <summary>
    /// Both limits are strict: a take of exactly 0.5 s, or with a peak equal to quietRms, counts as
    /// real.
    /// </summary>
    public static bool IsAccidental(double seconds, float peak, float quietRms)
        => seconds < MaxSeconds && peak < quietRms;
}
