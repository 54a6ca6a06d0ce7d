using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorneVik.Localization;

/// <summary>
/// The runtime's reader for an Xcode string catalog (the <c>.xcstrings</c> JSON file): the app's whole,
/// enumerable set of visible strings and their translations, keyed exactly as they appear in the source.
///
/// <para>Resource, not actor: there is nothing to coordinate. Loaded once (<see cref="Parse(Stream)"/> or
/// <see cref="Parse(string)"/>), read concurrently thereafter — every method only reads, and the dictionaries
/// are built before the instance escapes the constructing thread, so no synchronization is needed.</para>
///
/// <para>What it exposes: lookup (<see cref="Contains"/>, <see cref="LanguagesOf"/>, <see cref="EntryFor"/>),
/// the key enumeration (<see cref="Keys"/>), and the transform <see cref="Parse(Stream)"/> applies at load:
/// printf → number-indexed composite format, with literal braces escaped. Nothing here localizes, falls back,
/// or knows a view exists.</para>
/// </summary>
public sealed class StringCatalog
{
    /// <summary>
    /// One key × language's stored localization. Exactly one of the two shapes holds.
    /// </summary>
    /// <param name="Single">The key's single composite format (already in {N} form), or <c>null</c> when the key is plural-varied.</param>
    /// <param name="Plural">CLDR category → composite format, or <c>null</c> when the key is not plural-varied.</param>
    public sealed record Entry(string? Single, IReadOnlyDictionary<string, string>? Plural)
    {
        public bool IsPlural => Plural != null;
    }

    private readonly Dictionary<string, Dictionary<string, Entry>> _strings;

    /// <summary>The file's source language (<c>en</c> when the file names none).</summary>
    public string SourceLanguage { get; }

    private StringCatalog(string sourceLanguage, Dictionary<string, Dictionary<string, Entry>> strings)
    {
        SourceLanguage = sourceLanguage;
        _strings = strings;
    }

    /// <summary>Every key in the catalog, exactly as written in the file.</summary>
    public IEnumerable<string> Keys => _strings.Keys;

    /// <summary>Whether the key is in the catalog, localized or not.</summary>
    public bool Contains(string key) => _strings.ContainsKey(key);

    /// <summary>The languages this key is localized into, in file order. Empty when the key is absent.</summary>
    public IReadOnlyCollection<string> LanguagesOf(string key) =>
        _strings.TryGetValue(key, out var locs) ? locs.Keys : [];

    /// <summary>
    /// One key × language translation record, or <c>null</c> when the key is absent or has no cell for that
    /// language.
    /// </summary>
    public Entry? EntryFor(string key, string language)
    {
        return _strings.TryGetValue(key, out var locs) && locs.TryGetValue(language, out var entry) ? entry : null;
    }

    /// <summary>
    /// Reads a catalog from JSON, compiling each value's printf specifiers to .NET numbered placeholders
    /// (<see cref="ToComposite"/>) at load. <c>comment</c> and <c>shouldTranslate</c> are authored metadata the
    /// runtime ignores. Trailing commas are tolerated.
    /// </summary>
    public static StringCatalog Parse(Stream json)
    {
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true });
        return Parse(doc.RootElement);
    }

    /// <inheritdoc cref="Parse(Stream)"/>
    public static StringCatalog Parse(string json)
    {
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true });
        return Parse(doc.RootElement);
    }

    private static StringCatalog Parse(JsonElement root)
    {
        // A sourceLanguage property that is present but holds JSON null falls back to "en" as
        // well.
        var source = root.TryGetProperty("sourceLanguage", out var sl) ? sl.GetString() ?? "en" : "en";
        var strings = new Dictionary<string, Dictionary<string, Entry>>(StringComparer.Ordinal);
        if (!root.TryGetProperty("strings", out var srcStrings))
            return new StringCatalog(source, strings);

        foreach (var srcKey in srcStrings.EnumerateObject())
        {
            // A key with no localizations, or with none that could be read, is still stored with
            // an empty map, so Contains reports it while EntryFor returns null.
            var locs = new Dictionary<string, Entry>(StringComparer.Ordinal);
            if (srcKey.Value.TryGetProperty("localizations", out var srcLocs))
                foreach (var srcLoc in srcLocs.EnumerateObject())
                    if (ReadEntry(srcLoc.Value) is { } entry)
                        locs[srcLoc.Name] = entry;
            // Assignment rather than Add, so a repeated key does not throw; the later occurrence
            // replaces the earlier one.
            strings[srcKey.Name] = locs;
        }
        return new StringCatalog(source, strings);
    }

    private static Entry? ReadEntry(JsonElement loc)
    {
        // Single-string value (Xcode's stringUnit).
        if (loc.TryGetProperty("stringUnit", out var unit) && UnitValue(unit) is { } single)
            return new Entry(ToComposite(single), null);

        // Plural-varied (CLDR categories → stringUnits). Every category carrying a stringUnit is read; nested
        // variation objects inside a category are not.
        if (loc.TryGetProperty("variations", out var variations) &&
            variations.TryGetProperty("plural", out var cats))
        {
            var plural = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var cat in cats.EnumerateObject())
                if (cat.Value.TryGetProperty("stringUnit", out var catUnit) && UnitValue(catUnit) is { } catValue)
                    plural[cat.Name] = ToComposite(catValue);
            // A plural block in which no category holds a value yields no entry at all rather than
            // an empty plural map.
            if (plural.Count > 0)
                return new Entry(null, plural);
        }
        return null;
    }

    private static string? UnitValue(JsonElement unit) =>
        unit.TryGetProperty("value", out var value) ? value.GetString() : null;

    /// <summary>
    /// Compiles a printf-style source/value string into .NET composite format:
    /// <c>%@</c>/<c>%d</c>/<c>%s</c> with optional precision and length modifiers (<c>%lld</c>) →
    /// <c>{N}</c>, sequentially numbered; <c>%.2f</c> → <c>{N:F2}</c>; <c>%x</c>/<c>%X</c> → <c>{N:x}</c>/<c>{N:X}</c>;
    /// <c>%1$@</c>/<c>%2$d</c> → <c>{0}</c>/<c>{1}</c> as given; <c>%%</c> → <c>%</c>; literal braces are doubled.
    /// Numbered and sequential placeholders never mix in one string (the conversion contract), so each string's
    /// indexing is internally consistent.
    /// </summary>
    public static string ToComposite(string printf)
    {
        // The extra capacity covers doubled literal braces and the growth of specifiers into
        // placeholders; the builder still grows past it when needed.
        var sb = new StringBuilder(printf.Length + 8);
        var sequential = 0;
        var copyFrom = 0;
        // Matches never overlap, and "%%" is an alternative ahead of the general form, so "%%d"
        // reads as a literal percent followed by a plain "d".
        foreach (Match m in Specifier.Matches(printf))
        {
            // Text between specifiers is copied with its braces doubled so string.Format reads
            // them as literals, not placeholders: "{x} %d" becomes "{{x}} {0}".
            AppendEscaped(sb, printf, copyFrom, m.Index - copyFrom);
            copyFrom = m.Index + m.Length;

            // A doubled percent sign consumes no argument, so it leaves the sequential counter
            // unchanged.
            if (m.Value == "%%") { sb.Append('%'); continue; }

            // Positional numbers are 1-based in printf and 0-based in composite format, so "%2$d"
            // becomes "{1}". Unnumbered specifiers count up from zero in order: "%d of %d" becomes
            // "{0} of {1}".
            var index = m.Groups["pos"].Success
                ? int.Parse(m.Groups["pos"].Value, CultureInfo.InvariantCulture) - 1
                : sequential++;
            var conv = m.Groups["conv"].Value;
            sb.Append('{').Append(index.ToString(CultureInfo.InvariantCulture));
            // Precision is carried only for floating conversions, so "%.2f" becomes "{0:F2}",
            // while "%.2d" keeps only the index and drops the precision.
            if (conv is "f" or "F" && m.Groups["prec"].Success)
                sb.Append(":F").Append(m.Groups["prec"].Value);
            else if (conv == "x") sb.Append(":x");
            else if (conv == "X") sb.Append(":X");
            sb.Append('}');
        }
        // The tail after the last specifier is escaped too; with no specifiers at all this escapes
        // the whole string.
        AppendEscaped(sb, printf, copyFrom, printf.Length - copyFrom);
        return sb.ToString();
    }

    private static void AppendEscaped(StringBuilder sb, string s, int start, int length)
    {
        for (int i = start; i < start + length; i++)
        {
            char c = s[i];
            // A brace is written once here and once more on the next line, doubling it.
            if (c is '{' or '}') sb.Append(c);
            sb.Append(c);
        }
    }

    /// <summary>
    /// How many arguments a printf string consumes: the highest argument number it references, counting
    /// unnumbered specifiers in order, <c>%%</c> excluded. A key's source and every language's value must agree.
    /// </summary>
    public static int ArgumentCount(string keyOrValue)
    {
        // Unlike ToComposite, this counts from 1, so the maximum index is also the number of
        // arguments: "%2$@ %1$@" gives 2, and a string with only "%%" gives 0.
        int sequential = 0;
        int maxIndex = 0;
        foreach (Match m in Specifier.Matches(keyOrValue))
        {
            if (m.Value == "%%") continue;
            int index = m.Groups["pos"].Success
                ? int.Parse(m.Groups["pos"].Value, CultureInfo.InvariantCulture)
                : ++sequential;
            maxIndex = Math.Max(maxIndex, index);
        }
        return maxIndex;
    }

    // printf: '%%' | '%' [num '$'] ['.' prec] [l/h/q modifiers] conv. 'l' is optional too: %d alongside %lld is
    // common authoring.
    private static readonly Regex Specifier = new(
        @"%%|%(?:(?<pos>\d+)\$)?(?:\.(?<prec>\d+))?(?:ll|l|h|q|z|t|j)?(?<conv>[@dDiuUxXfFeEgGsc])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
    );
}
