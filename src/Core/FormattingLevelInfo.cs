using System.Collections.Generic;

namespace NorneVik.Core;

// The one place that maps a formatting level's enum case to its wire string and its user-facing copy, so
// the settings page and the Style onboarding scene read the same descriptions off the same cases, and new
// UI code can never re-spell them.
/// <summary>
/// Brand voice for a formatting level — the single source of truth for its wire string, its display
/// copy, and its concrete instruction to the model.
/// </summary>
public static class FormattingLevelInfo
{
    /// <summary>The default formatting level for callers that don't persist their own choice.</summary>
    public const FormattingLevel Standard = FormattingLevel.Light;

    /// <summary>The wire string the backend expects for a builtin level.</summary>
    public static string WireValue(this FormattingLevel level)
    {
        switch (level)
        {
            case FormattingLevel.Off: return "off";
            case FormattingLevel.Light: return "light";
            case FormattingLevel.Medium: return "medium";
            case FormattingLevel.High: return "high";
            // Any value outside the four builtins is sent as "off".
            default: return "off";
        }
    }

    /// <summary>Parses a wire string back to a level — null for custom ids and anything unrecognized.</summary>
    public static FormattingLevel? Parse(string? raw)
    {
        switch (raw)
        {
            // Parse matches exactly and is case-sensitive; it reverses WireValue for the four
            // builtins.
            case "off": return FormattingLevel.Off;
            case "light": return FormattingLevel.Light;
            case "medium": return FormattingLevel.Medium;
            case "high": return FormattingLevel.High;
            default: return null;
        }
    }

    /// <summary>The level's display name.</summary>
    public static string Title(this FormattingLevel level)
        => level switch
        {
            FormattingLevel.Off => L.T("formatting.off"),
            FormattingLevel.Light => L.T("formatting.light"),
            FormattingLevel.Medium => L.T("formatting.medium"),
            _ => L.T("formatting.high"),
        };

    /// <summary>The level's one-line description.</summary>
    public static string Blurb(this FormattingLevel level)
        => level switch
        {
            FormattingLevel.Off => L.T("formatting.off.blurb"),
            FormattingLevel.Light => L.T("formatting.light.blurb"),
            FormattingLevel.Medium => L.T("formatting.medium.blurb"),
            _ => L.T("formatting.high.blurb"),
        };

    /// <summary>The level's example line — what this level makes the text feel like.</summary>
    public static string Example(this FormattingLevel level)
        => level switch
        {
            FormattingLevel.Off => L.T("formatting.off.example"),
            FormattingLevel.Light => L.T("formatting.light.example"),
            FormattingLevel.Medium => L.T("formatting.medium.example"),
            _ => L.T("formatting.high.example"),
        };

    /// <summary>
    /// What this level concretely does. Each bullet is a SCOPE, not an example: applying it anywhere in
    /// the text is expected. The language guarantee is listed at every level because it's a real
    /// ceiling, not a Light-only nicety.
    /// </summary>
    public static IReadOnlyList<string> Does(this FormattingLevel level)
    {
        // Shared bullets are fetched once so every level shows the same wording for the same
        // scope.
        var fillers = L.T("style.cleanup.does.fillers");
        var changeMind = L.T("style.cleanup.does.changeMind");
        var punctuation = L.T("style.cleanup.does.punctuation");
        var lists = L.T("style.cleanup.does.lists");
        var language = L.T("style.cleanup.does.noTranslate");
        // Any level other than Off, Light or Medium gets High's list, matching the fallback in
        // Title, Blurb and Example.
        return level switch
        {
            FormattingLevel.Off => new[] { L.T("style.cleanup.does.verbatim"), L.T("style.cleanup.does.keepsStarts"), language },
            FormattingLevel.Light => new[] { fillers, changeMind, punctuation, lists, language },
            FormattingLevel.Medium => new[] { fillers, changeMind, L.T("style.cleanup.does.phrasing"), punctuation, lists, language },
            _ => new[] { fillers, changeMind, L.T("style.cleanup.does.shortest"), punctuation, lists, language },
        };
    }

    /// <summary>Screen-reader label for a tone option: "Level. Subtitle. Example."</summary>
    public static string AccessibilityLabel(this FormattingLevel level)
        => L.T("win.formatting.accessibility %@ %@ %@", Title(level), Blurb(level), Example(level));

    /// <summary>Levels ordered by strength, lightest to strongest — the order the settings page lists them in.</summary>
    public static readonly FormattingLevel[] All = { FormattingLevel.Off, FormattingLevel.Light, FormattingLevel.Medium, FormattingLevel.High };

}
