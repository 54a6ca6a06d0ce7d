using System.Globalization;
using NorneVik.Platform;

namespace NorneVik.Core;

/// <summary>Per-dictation metadata, read once at press-start (or, for a retry,
/// replayed from the original attempt): the app id, the local hour and the style
/// category derived from the foreground window. The app id and the local hour are
/// each sent in their own header on the request. Immutable; nothing outlives the
/// one request.</summary>
public sealed record DictationMeta(string AppId, int LocalHour, StyleCategory StyleCategory)
{
    /// <summary>Fresh metadata from the current foreground window + system hour.
    /// The window title is collected only when needed.</summary>
    public static DictationMeta Now()
    {
        // Settings are read once here so the title check and the category lookup see the same
        // StyleApps map for this dictation.
        var settings = Settings.Shared;
        var fg = ForegroundApp.Current();
        var exe = fg?.Exe;
        // The window title is fetched only when formatting is on, a foreground window exists and
        // the style table asks for it for this exe; otherwise null is passed on.
        var title = settings.Formatting != FormattingLevel.Off
            && fg is not null && AppStyleTable.WantsTitle(exe, settings.StyleApps)
                ? ForegroundApp.Title(fg.Window) : null;
        // The hour is the local clock at press-start, 0 to 23.
        return From(exe, title, settings.StyleApps, DateTime.Now.Hour);
    }

    /// <summary>Pure derivation (testable). The AppId is the settings-file
    /// identity of the exe. LocalHour is the given hour.</summary>
    public static DictationMeta From(string? exe, string? windowTitle, IReadOnlyDictionary<string, StyleCategory> overrides, int localHour)
        => new(AppIds.ForExe(exe), localHour, AppStyleTable.Category(exe, windowTitle, overrides));

    /// <summary>The metadata a retry request carries: the original attempt's app
    /// id when valid (translated to the style category the retry applies), the
    /// hour NOW.</summary>
    public static DictationMeta Retrying(string? appId)
        => new(AppIds.IsValid(appId) ? appId : null, DateTime.Now.Hour, AppStyleTable.CategoryForId(appId, Settings.Shared.StyleApps));

    /// <summary>Applies whichever headers this metadata carries onto the request.</summary>
    public void ApplyTo(HttpRequestMessage request)
    {
        // Existing values are removed first so that applying metadata twice to the same request
        // leaves one value per header, not two.
        request.Headers.Remove("X-App-Id");
        request.Headers.Remove("X-Local-Hour");
        // An invalid or null app id leaves no X-App-Id header at all, while X-Local-Hour is always
        // sent.
        if (AppIds.IsValid(AppId)) request.Headers.TryAddWithoutValidation("X-App-Id", AppId);
        // Invariant culture keeps the hour as plain ASCII digits whatever the user's locale.
        request.Headers.TryAddWithoutValidation("X-Local-Hour", LocalHour.ToString(CultureInfo.InvariantCulture));
    }
}
