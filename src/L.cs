using System.Globalization;
using NorneVik.Core;
using NorneVik.Localization;

namespace NorneVik;

/// <summary>The bundled string tables, resolved in the app's current language
/// (<see cref="Language"/>), falling back to each entry's source language.</summary>
public static class L
{
    private static readonly object Gate = new();
    private static StringCatalog? _mac, _windows;

    /// <summary>
    /// Both catalogs load together on first access; neither is null once Load returns.
    /// </summary>
    public static StringCatalog MacCatalog { get { Load(); return _mac!; } }
    public static StringCatalog WindowsCatalog { get { Load(); return _windows!; } }

    /// <summary>The app's current language, re-read on every lookup.</summary>
    public static string Language => AppLanguage.Active;

    public static CultureInfo Culture => AppLanguage.Culture;

    public static string T(string key) => Resolve(key, Language, Array.Empty<object?>());
    public static string T(string key, params object?[] args) => Resolve(key, Language, args);

    /// <summary>Resolves in an explicit language rather than the current one.</summary>
    public static string In(string language, string key, params object?[] args) =>
        Resolve(key, language, args);

    /// <summary>Whether either catalog carries an entry under the given key.</summary>
    public static bool Exists(string key) => MacCatalog.Contains(key) || WindowsCatalog.Contains(key);

    private static string Resolve(string key, string language, object?[] args)
    {
        // The Mac catalog wins when both hold a key.
        var owner = MacCatalog.Contains(key) ? MacCatalog
                  : WindowsCatalog.Contains(key) ? WindowsCatalog
                  : null;
        if (owner == null)
        {
            Log.Error("L10n", $"Missing string key: {key}");
            return key;
        }
        // An entry missing in the requested language falls back to the catalog's source language.
        string lang = owner.EntryFor(key, language) == null ? owner.SourceLanguage : language;
        var entry = owner.EntryFor(key, lang);
        if (entry == null) return key;
        // Entries have either a single form or plural forms; without a single form, plural forms
        // are assumed present.
        string format = entry.Single ?? PluralForm(entry.Plural!, lang, args);
        return SafeFormat(format, args, key);
    }

    /// <summary>Picks the plural form the target language's rule selects for the first
    /// numeric argument; non-numeric arguments are only substituted.</summary>
    private static string PluralForm(
        IReadOnlyDictionary<string, string> forms, string language, object?[] args)
    {
        string category = "other";
        foreach (var a in args)
        {
            // Only the first numeric argument decides the plural category; later numbers do not.
            if (a is int or long or short or byte or uint or ulong)
            {
                category = PluralRules.Category(language, Convert.ToInt64(a, CultureInfo.InvariantCulture));
                break;
            }
            if (a is double or float or decimal)
            {
                category = PluralRules.Category(language, Convert.ToDouble(a, CultureInfo.InvariantCulture));
                break;
            }
        }
        return forms.TryGetValue(category, out var form) ? form
             : forms.TryGetValue("other", out var other) ? other
             : forms.Values.First();
    }

    /// <summary>Formats with the invariant culture; a format mismatch is logged and the
    /// unformatted text returned.</summary>
    private static string SafeFormat(string format, object?[] args, string key)
    {
        // The invariant culture keeps numbers formatted the same whatever the UI language is.
        try { return string.Format(CultureInfo.InvariantCulture, format, args); }
        catch (FormatException) { Log.Error("L10n", $"Bad arguments for {key}: {args.Length} given"); return format; }
    }

    private static void Load()
    {
        // Double-checked so that later lookups skip the lock once both catalogs are set.
        if (_mac != null && _windows != null) return;
        lock (Gate)
        {
            if (_mac != null && _windows != null) return;
            _mac = LoadResource("Localizable.xcstrings");
            _windows = LoadResource("Windows.xcstrings");
        }
    }

    private static StringCatalog LoadResource(string name)
    {
        using var stream = typeof(L).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Embedded string catalog {name} is missing — see NorneVik.csproj.");
        return StringCatalog.Parse(stream);
    }
}
