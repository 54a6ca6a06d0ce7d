/*
 * Holds the bar's stage as a level (0 rest, 1 wake, 2 open) and a progress value, built only
 * through Rest, Open and Wake.
 */
namespace NorneVik.Core;

/// The bar's lifecycle: rest, wake (with its progress) or open.
public readonly record struct BarStage
{
    public int Level { get; }
    public double T { get; }

    BarStage(int level, double t)
    {
        Level = level;
        T = t;
    }

    public static readonly BarStage Rest = new(0, 0);
    public static readonly BarStage Open = new(2, 1);
    public static BarStage Wake(double t) => new(1, t);

    public bool IsOpen => Level == 2;

    /// <summary>
    /// Level 1 prints as wake with its progress rounded to at most three decimals.
    /// </summary>
    public override string ToString() => Level switch
    {
        0 => "rest",
        2 => "open",
        _ => $"wake({T:0.###})",
    };
}
