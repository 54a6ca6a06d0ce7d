namespace NorneVik.Core;

/// <summary>
/// The share of spoken English a user's own takes show being kept — one number for one
/// window of time.
/// </summary>
/// <remarks>
/// Translated takes are counted word for word against their raw captures
/// (<see cref="WordCount.EnglishWordsKept"/>), capped at the take's own word count.  Takes that
/// were not translated count whole.
/// </remarks>
public static class EnglishShare
{
    public readonly record struct Take(string Text, string RawText, bool Translated, DateTimeOffset CreatedAt)
    {
        public string Text { get; init; } = Text;
        public string RawText { get; init; } = RawText;
        public bool Translated { get; init; } = Translated;
        public DateTimeOffset CreatedAt { get; init; } = CreatedAt;
    }

    public static double? Share(IEnumerable<Take> takes, DateTimeOffset since)
    {
        var total = 0;
        var kept = 0;

        foreach (var take in takes)
        {
            // Takes older than the window are skipped. A take exactly at since is included.
            if (take.CreatedAt < since) continue;

            var words = WordCount.Words(take.Text);
            // A take with no words adds nothing to either side of the ratio.
            if (words <= 0) continue;

            total += words;
            // Kept words are capped at the take's word count, so one take cannot raise the share
            // above 1. If RawText is null, a translated take keeps nothing.
            kept += take.Translated
                ? Math.Min(words, WordCount.EnglishWordsKept(take.RawText ?? "", take.Text))
                : words;
        }

        // Null means there is nothing to measure, either because no takes fall in the window or
        // because all of them were empty. This is distinct from a measured 0.
        return total <= 0 ? null : (double)kept / total;
    }

    /// <summary>
    /// The week the indicator averages over.
    /// </summary>
    public static DateTimeOffset WindowStart(DateTimeOffset now) => now.AddDays(-7);
}
