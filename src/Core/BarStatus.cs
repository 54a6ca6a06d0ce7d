namespace NorneVik.Core;

/// What the scene needs from the panel beyond its lifecycle: the measured width of the words and whether the panel
/// may close.
public readonly record struct BarStatus(double WordWidth, bool Closable);
