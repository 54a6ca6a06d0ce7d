/*
 * Builds the language rows offered by a speech-language picker from the runtime's neutral
 * cultures. ItemFor turns a code into a display name and autonym, mapping regional codes through
 * CultureNames and treating unknown cultures as absent. All caches the sorted list for the current
 * L.Culture, Search filters it, and Rows merges picked, suggested and all codes without repeats.
 */
using System.Globalization;

namespace NorneVik.Core;

/// <summary>
/// What the speech-language editor offers, derived from the neutral cultures the runtime
/// knows rather than maintained by hand. Chinese and Portuguese are split into regional
/// codes; the table maps those codes to culture names.
/// </summary>
public static class SpokenLanguageList
{
    public sealed record Item(string Code, string Name, string Autonym)
    {
        /// <summary>
        /// Uses only the part before the hyphen, so "pt-br" shows the native name of "pt"; if that
        /// culture is unknown, Autonym is used.
        /// </summary>
        public string ShortAutonym => Capitalized(Culture(Code.Split('-')[0])?.NativeName ?? Autonym);
    }

    static readonly Dictionary<string, string> CultureNames = new()
    {
        ["zh-cn"] = "zh-Hans", ["zh-tw"] = "zh-Hant",
        ["pt-br"] = "pt-BR", ["pt"] = "pt-PT",
    };

    static CultureInfo? Culture(string id)
    {
        try
        {
            var culture = CultureInfo.GetCultureInfo(id);
            // A thrown lookup and a culture whose English name starts with "Unknown" are both
            // treated as missing.
            return culture.EnglishName.StartsWith("Unknown", StringComparison.Ordinal) ? null : culture;
        }
        catch (CultureNotFoundException) { return null; }
    }

    static string Capitalized(string text) =>
        text.Length == 0 ? text : char.ToUpper(text[0], L.Culture) + text[1..];

    public static Item ItemFor(string code)
    {
        var culture = Culture(CultureNames.GetValueOrDefault(code, code));
        var name = culture?.DisplayName ?? code;
        // With no culture, both name and autonym become the code itself, which All relies on to
        // drop such entries.
        return new(code, Capitalized(name), Capitalized(culture?.NativeName ?? name));
    }

    static IReadOnlyList<Item>? _all;
    static CultureInfo? _allFor;

    public static IReadOnlyList<Item> All
    {
        get
        {
            // Names and sort order depend on L.Culture, so the list is rebuilt whenever that
            // culture changes.
            if (_all != null && Equals(_allFor, L.Culture)) return _all;
            var codes = CultureInfo.GetCultures(CultureTypes.NeutralCultures).Select(c => c.Name)
                .Where(n => n.Length > 0 && !n.Contains('-'))
                .Select(n => n.ToLowerInvariant())
                .ToHashSet();
            // Chinese and Portuguese are replaced by regional codes; "pt" is kept as the code that
            // CultureNames maps to pt-PT.
            codes.Remove("zh"); codes.Remove("pt");
            codes.UnionWith(new[] { "zh-cn", "zh-tw", "pt-br", "pt" });
            _all = codes.Select(ItemFor).Where(i => !string.Equals(i.Name, i.Code, StringComparison.OrdinalIgnoreCase))
                .OrderBy(i => i.Name, StringComparer.Create(L.Culture, true)).ToArray();
            _allFor = L.Culture;
            return _all;
        }
    }

    public static IReadOnlyList<string> Suggested(string systemCulture) =>
        new[] { OnboardingFlow.DictationCode(systemCulture), "en" }
        .Concat(TranslateSample.SuggestedCodes).ToArray();

    public static IReadOnlyList<Item> Search(string text)
    {
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        // Matches a substring of the name, autonym or code, ignoring case and accents; an empty
        // text matches every item.
        return All.Where(i => compare.IndexOf(i.Name, text, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0 ||
            compare.IndexOf(i.Autonym, text, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0 ||
            compare.IndexOf(i.Code, text, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0).ToArray();
    }

    public static IReadOnlyList<Item> Rows(IReadOnlyList<string> picked, string query, string systemCulture)
    {
        if (query.Trim().Length > 0) return Search(query.Trim());
        var seen = new HashSet<string>();
        var rows = new List<Item>();
        // Picked codes come first, then suggested ones, then the rest; the first occurrence wins
        // and empty codes are skipped.
        foreach (var code in picked.Concat(Suggested(systemCulture)).Concat(All.Select(i => i.Code)))
            if (code.Length > 0 && seen.Add(code)) rows.Add(ItemFor(code));
        return rows;
    }
}
