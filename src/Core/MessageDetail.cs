namespace NorneVik.Core;

/// <summary>A fixed vocabulary for message detail actions: what the action does and where it leads.</summary>
public readonly record struct DetailAction(DetailActionKind Kind, DetailPlace Place = DetailPlace.SpokenLanguages)
{
    /// <summary>
    /// Shorthand for the common case of an action that just opens a place; SignIn and ChoosePlan
    /// buttons build DetailAction directly with their own kind.
    /// </summary>
    public static DetailAction Open(DetailPlace place) => new(DetailActionKind.Open, place);
}
/// <summary>A labelled verb in a detail bubble.</summary>
public sealed record DetailButton(string TitleKey, DetailAction Action);
