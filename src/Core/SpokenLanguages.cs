using System;
using System.Collections.Generic;
using System.Linq;

namespace NorneVik.Core;

/// <summary>
/// Which languages a take can be about, as language codes or BCP 47 tags.
/// </summary>
public static class SpokenLanguages
{
    /// <summary>The first language of the take that is not English, or none.</summary>
    public static string? Other(IEnumerable<string> codes) =>
        codes.FirstOrDefault(c => !IsEnglish(c));

    /// <summary>
    /// Whether anything here could be translated at all: any language that is not English,
    /// whatever its region.
    /// </summary>
    public static bool CanTranslate(IEnumerable<string> codes) => Other(codes) is not null;

    /// <summary>True for every tag of English, regions included.</summary>
    public static bool IsEnglish(string code)
    {
        // Invariant lowercasing, so "EN-gb" matches regardless of the machine's culture.
        var c = code.ToLowerInvariant();
        // Matches "en" or an "en-" prefix only, so a code like "eng" is not English.
        return c == "en" || c.StartsWith("en-", StringComparison.Ordinal);
    }

    /// <summary>
    /// What a tag is written as for a person: the bare part, capitalized. "en-US" reads as what
    /// it is, "EN".
    /// </summary>
    public static string ShortCode(string code) => code.Split('-')[0].ToUpperInvariant();
}
