namespace NorneVik.Core;

/// <summary>The Avalonia-free state mirror of <see cref="BarModel"/>.
/// `Label` is non-null only when the label would actually paint that button's word
/// (BarModel.Label: flash > hover ≥0.2s > steady hold), and never while a sheet is open.</summary>
public readonly record struct BarSnapshot(BarStage Stage, ButtonId? Swollen, ButtonId? Label, BarFlash? Flash, BarSheet? Sheet, BarStatus? Status = null)
{
    public static readonly BarSnapshot Initial = new(BarStage.Rest, null, null, null, null, null);

    /// <summary>Takes the model's state at <paramref name="now"/>: <c>Swollen</c> is the warm hover target,
    /// <c>Label</c> follows <see cref="BarModel.Label"/> unless a sheet is open, and <c>Flash</c> is set only while it runs.</summary>
    public static BarSnapshot Of(BarModel model, double now)
    {
        BarStage stage = model.Stage;
        ButtonId? swollen = model.Hovering is { } h && model.IsSwollen(h.Id, now) ? h.Id : null;
        // An open sheet hides the label even while a flash or hover would otherwise produce one.
        ButtonId? label = model.Sheet is { } ? null : model.Label(now);
        // A stale Flash left between ticks is not exposed once FlashUntil has passed.
        BarFlash? flash = model.Flashing(now) ? model.Flash : null;
        return new BarSnapshot(stage, swollen, label, flash, model.Sheet, model.Status);
    }
}
