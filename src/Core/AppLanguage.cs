using System.Globalization;

namespace NorneVik.Core;

/// <summary>
/// Which language the interface uses.
///
/// The choice lives in <see cref="Defaults"/>, on the device, like every other
/// preference.
///
/// Changing it takes a relaunch: the UI culture is applied once at startup, so a
/// running process would otherwise show some text in one language and some in another.
/// </summary>
public static class AppLanguage
{
    /// <summary>The codes there is a catalogue for, in the menu's order.</summary>
    /// <remarks>English first: it is the fallback.</remarks>
    public static readonly string[] Supported = ["en", "zh-Hans", "zh-Hant", "ja", "ko", "es"];

    const string Key = "ui.language";

    /// <summary>The stored choice.</summary>
    /// <returns>What is stored, if that is something we know how to show; otherwise <c>null</c>.</returns>
    /// <remarks>A code written by a later build, or left on disk by one we no longer ship, follows the system rather than failing with an empty interface.</remarks>
    public static string? Chosen
    {
        get
        {
            // The stored code must equal a Supported entry exactly, including case. Something like
            // "zh-hans" therefore reads as no choice.
            var stored = Defaults.Standard.GetString(Key);
            return stored is not null && Supported.Contains(stored) ? stored : null;
        }
    }

    /// <summary>
    /// The value is cached on first read and Choose never clears it. Active therefore keeps naming
    /// the language this process launched with.
    /// </summary>
    static string? _active;
    /// <summary>The language actually in use, which is what the label in the menu says.</summary>
    /// <remarks>Resolved once and held: <see cref="Choose"/> records a *pending* relaunch, and a label that reflected it immediately would describe a change that has not happened.</remarks>
    public static string Active => _active ??= Resolve(Chosen, SystemCulture);

    /// <summary>
    /// This is derived from Active and cached the same way, so it also stays fixed until relaunch.
    /// </summary>
    static CultureInfo? _culture;
    /// <summary>The culture the interface runs under.</summary>
    public static CultureInfo Culture => _culture ??= CultureFor(Active);

    /// <summary>Apply.</summary>
    /// <remarks>Called once at startup. This sets <c>CurrentUICulture</c>, which is what resource lookup reads.</remarks>
    public static void Apply()
    {
        // SystemCulture is a static field of this type, so it is already captured before the
        // override below replaces CurrentUICulture.
        var culture = Culture;
        // This setting covers threads that have not set a culture of their own. The next line
        // covers the calling thread, which may already have one.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    /// <summary>Whether a relaunch is owed before the change above is complete.</summary>
    public static bool PendingRestart { get; private set; }

    /// <summary>Fired after <see cref="Choose"/> records a new choice.</summary>
    /// <remarks>So the menu item can re-read its own label.</remarks>
    public static event Action? Changed;

    /// <summary>Resolve.</summary>
    /// <param name="chosen">The chosen.</param>
    /// <param name="system">The system culture.</param>
    /// <remarks>
    /// The first of the following that we ship wins: the code the person chose, the
    /// language the system is set to, then English.
    /// </remarks>
    public static string Resolve(string? chosen, CultureInfo system)
    {
        // A shipped choice always wins over the system language.
        if (chosen is not null && Supported.Contains(chosen)) return chosen;
        // The walk runs from specific to parent and stops at the invariant culture, whose name is
        // empty. For example, "es-MX" fails, then its parent "es" matches.
        for (var c = system; !ReferenceEquals(c, CultureInfo.InvariantCulture) && c.Name.Length > 0; c = c.Parent)
        {
            var name = c.Name;
            // Any Chinese culture decides here and the walk ends, so a zh culture never falls
            // through to English.
            if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            {
                if (name.Contains("Hant", StringComparison.OrdinalIgnoreCase)) return "zh-Hant";
                if (name.Contains("Hans", StringComparison.OrdinalIgnoreCase)) return "zh-Hans";
                // TW / HK / MO read Traditional by default - the region is the only signal
                // a bare `zh` culture carries.
                return name.EndsWith("-TW", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith("-HK", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith("-MO", StringComparison.OrdinalIgnoreCase)
                        ? "zh-Hant" : "zh-Hans";
            }
            // Matching is exact apart from case, so "ja-JP" misses and its parent "ja" matches.
            var match = Supported.FirstOrDefault(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
            // At a neutral culture, try its two-letter language code before giving up.
            if (c.Parent.Name.Length == 0)
            {
                // For example, "fr-FR" walks to "fr", finds no catalogue here, and breaks to
                // English.
                match = Supported.FirstOrDefault(s => string.Equals(s, c.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase));
                if (match is not null) return match;
                break;
            }
        }
        // English is used when neither the choice nor any system ancestor is shipped.
        return "en";
    }

    /// <summary>The name for the given code.</summary>
    /// <param name="code">The code.</param>
    /// <remarks>In the language itself rather than translated into the current one - a reader hunting for their language in a list set to another one still needs to find it.</remarks>
    public static string Name(string code)
    {
        try
        {
            var native = CultureInfo.GetCultureInfo(code).NativeName;
            // The first letter is upper-cased by the language's own rules, so "español" becomes
            // "Español". Scripts without case are unchanged.
            return native.Length == 0 ? code : char.ToUpper(native[0], CultureInfo.GetCultureInfo(code)) + native[1..];
        }
        catch (CultureNotFoundException) { return code; }
    }

    /// <summary>Stores a new choice, or clears it with <c>null</c>; <c>false</c> when it was already that.</summary>
    public static bool Choose(string? code)
    {
        // The comparison is with the validated Chosen, not the raw stored string. An unsupported
        // stored code therefore counts as null.
        if (code == Chosen) return false;
        if (code is null) Defaults.Standard.Remove(Key);
        else Defaults.Standard.Set(Key, code);
        // This compares what the next launch would resolve to with the language running now. Going
        // back to the running language clears the flag. For example, en becomes ja, so a restart
        // is pending; then ja becomes en again, so it is not.
        PendingRestart = Resolve(Chosen, SystemCulture) != Active;
        // The event is raised after PendingRestart is updated, so handlers read the new value.
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// The system's UI culture, read once at startup.
    ///
    /// Never <c>CultureInfo.CurrentUICulture</c> after <see cref="Apply"/>: that is the
    /// override, so reading it back would give the chosen language and hide the fact
    /// that the machine disagrees.
    /// </summary>
    static readonly CultureInfo SystemCulture = CultureInfo.CurrentUICulture;

    static CultureInfo CultureFor(string code)
    {
        // An unknown code falls back to the invariant culture instead of throwing at startup.
        try { return CultureInfo.GetCultureInfo(code); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }
}
