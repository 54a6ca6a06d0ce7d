using System.Collections.Generic;

namespace NorneVik.Core;

/// <summary>
/// One named application in the shipped style table.
/// </summary>
/// <remarks>
/// <see cref="Exes"/> names every executable the app is known under, and <see cref="Id"/> is
/// that list's first element run through <see cref="AppIds.ForExe"/>.
/// </remarks>
public sealed record KnownApp(
    string Name,
    IReadOnlyList<string> Exes,
    StyleCategory Category,
    uint Color,
    bool Featured = false,
    string? TitleMatch = null)
{
    /// <summary>
    /// The app's id: its primary exe mapped through <see cref="AppIds"/>, falling back to
    /// <see cref="Name"/>.
    /// </summary>
    public string Id => Exes.Count is > 0 ? AppIds.ForExe(Exes[0]) ?? Name : Name;
}
