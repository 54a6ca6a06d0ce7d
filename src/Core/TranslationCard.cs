namespace NorneVik.Core;

/// <summary>
/// Transport-agnostic reading of a history entry that is a translation:
/// Said is what was said, Typed is the typed equivalent.
/// </summary>
public sealed record TranslationCard(
    string Said,
    string Typed,
    TryNext TryNext,
    Guid EntryId)
{
    /// <summary>
    /// The English read of Said. Empty when the entry carries none.
    /// </summary>
    public IReadOnlyList<string> SaidInEnglish { get; init; } = [];

    /// <summary>
    /// The stored form, or null when there is no translation on the record.
    /// </summary>
    public static TranslationCard? For(HistoryStore.Entry entry)
    {
        // Entries that are not translations, or that carry a tip, give no card even when raw text
        // is present.
        if (!entry.IsTranslated || entry.Tip != null)
        {
            return null;
        }
        // A translated entry without raw text has nothing to show as Said, so it also gives no
        // card.
        if (entry.RawText is not { } said)
        {
            return null;
        }
        return new TranslationCard(said, entry.Text, entry.TryNext, entry.Id)
        {
            SaidInEnglish = entry.SaidInEnglish ?? [],
        };
    }
}
