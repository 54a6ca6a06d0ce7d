using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NorneVik.Core;

/// <summary>
/// A language Whisper can transcribe.
/// </summary>
/// <param name="Code">The code Whisper and the formatter expect (e.g. "zh-cn").</param>
public sealed record DictationLanguage(string Code)
{
    public string Name => NameFor(Code);

    /// <summary>The most preferred languages a user can pick.</summary>
    public const int MaximumPreferred = 3;

    /// <summary>
    /// Rebuilt and re-sorted on each access, so the order follows the current UI culture's
    /// case-insensitive collation.
    /// </summary>
    public static IReadOnlyList<DictationLanguage> All
        => Codes.Select(code => new DictationLanguage(code))
                .OrderBy(l => l.Name, StringComparer.Create(L.Culture, true))
                .ToArray();

    // Whisper's names a few codes the BCP 47 world writes differently.
    private static readonly Dictionary<string, string> CultureNames = new()
    {
        ["zh-cn"] = "zh-Hans",
        ["zh-tw"] = "zh-Hant",
        ["pt-br"] = "pt-BR",
        ["pt"] = "pt-PT"
    };

    private static readonly string[] Codes =
    {
        "ar", "bn", "bg", "ca", "zh-cn", "zh-tw", "hr", "cs", "da", "nl",
        "en", "fi", "fr", "de", "el", "he", "hi", "hu", "id", "it", "ja",
        "ko", "ms", "no", "fa", "pl", "pt-br", "pt", "ro", "ru", "sk",
        "es", "sv", "tl", "ta", "th", "tr", "uk", "ur", "vi"
    };

    /// <summary>The language's name in the UI language.</summary>
    public static string NameFor(string code)
    {
        try
        {
            var culture = CultureInfo.GetCultureInfo(CultureNames.GetValueOrDefault(code, code));
            // A name that resolves but that .NET does not know as a real culture falls back to the
            // raw code.
            if (!culture.EnglishName.StartsWith("Unknown", StringComparison.Ordinal)) return culture.DisplayName;
        }
        catch (CultureNotFoundException)
        {
            // fall through
        }
        // Callers always get a non-empty name: the code itself whenever the culture cannot be
        // named.
        return code;
    }
}
