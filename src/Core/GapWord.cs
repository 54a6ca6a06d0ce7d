namespace NorneVik.Core;

/// <summary>
/// One word as the model writes it, paired with its plain English gloss.
///
///   <see cref="Said"/>    the word as the model writes it
///   <see cref="English"/> the plain English gloss, for the autocomplete subtext
/// </summary>
public readonly record struct GapWord(string Said, string English);
