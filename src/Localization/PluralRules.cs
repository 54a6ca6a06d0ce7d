namespace NorneVik.Localization;

/// <summary>
/// CLDR plural category selection (<c>one</c> or <c>other</c>) by the language's base subtag.
/// </summary>
public static class PluralRules
{
    /// <summary>The plural category of an integral count; languages without a rule always read <c>other</c>.</summary>
    public static string Category(string language, long n) => Base(language) switch
    {
        "en" or "es" or "de" or "it" or "nl" or "sv" => n == 1 ? "one" : "other",
        "fr" or "pt" => n is 0 or 1 ? "one" : "other",
        _ => "other",
    };

    /// <summary>The plural category of a count; fractional, non-finite or out-of-range counts read <c>other</c>.</summary>
    public static string Category(string language, double n)
    {
        // The negated less-than also sends NaN to "other", and it keeps the long cast in range:
        // about ±9.22e18 is the edge of Int64.
        if (n != Math.Floor(n) || !(Math.Abs(n) < 9.223372036854776E18))
            return "other";
        return Category(language, (long)n);
    }

    private static string Base(string language)
    {
        int dash = language.IndexOf('-');
        return dash >= 0 ? language[..dash] : language;
    }
}
