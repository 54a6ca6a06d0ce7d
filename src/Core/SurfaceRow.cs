using Avalonia;
using System.Collections.Generic;

namespace NorneVik.Core;

/// <summary>Everything the row placer needs, already laid out, in tile order.</summary>
public sealed record SurfaceRow(
    IReadOnlyList<SurfaceItem> Items,
    SurfaceItem Anchor,
    IReadOnlyDictionary<SurfaceItem, Size> Sizes);
