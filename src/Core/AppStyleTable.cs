using System.Collections.Generic;
using System.Linq;

namespace NorneVik.Core;

/// <summary>
/// The named-app table behind the category tint: which apps this build knows, what kind of
/// surface each one is, and its brand color. Exe matching goes through the app's normalizer;
/// these entries are lowercase with the .exe suffix part of the name.
/// </summary>
public static class AppStyleTable
{
    /// <summary>
    /// Order matters: a browser title match returns the first entry whose TitleMatch it contains.
    /// Each exe may appear under only one app, or building ByExe throws when the type first loads.
    /// </summary>
    public static readonly IReadOnlyList<KnownApp> Apps = new KnownApp[]
    {
        // Personal
        new("WhatsApp", ["whatsapp.exe", "whatsapp.root.exe"],
            StyleCategory.Personal, Color: 0x25D366, Featured: true, TitleMatch: "WhatsApp"),
        new("Telegram", ["telegram.exe"],
            StyleCategory.Personal, Color: 0x2AA3E0, Featured: true),
        new("Phone Link", ["phoneexperiencehost.exe"],
            StyleCategory.Personal, Color: 0x0078D4, Featured: true),
        new("WeChat", ["wechat.exe", "weixin.exe"],
            StyleCategory.Personal, Color: 0x07C160, Featured: true),
        new("Signal", ["signal.exe"],
            StyleCategory.Personal, Color: 0x3A76F0),
        new("Messenger", ["messenger.exe"],
            StyleCategory.Personal, Color: 0x0084FF),
        new("LINE", ["line.exe"],
            StyleCategory.Personal, Color: 0x06C755),
        new("KakaoTalk", ["kakaotalk.exe"],
            StyleCategory.Personal, Color: 0xFAE100),
        new("QQ", ["qq.exe"],
            StyleCategory.Personal, Color: 0x12B7F5),
        
        // Work
        new("Slack", ["slack.exe"],             StyleCategory.Work, Color: 0x4A154B, Featured: true),
        new("Teams", ["ms-teams.exe", "teams.exe"],
            StyleCategory.Work, Color: 0x5B5FC7, Featured: true),
        new("Linear", ["linear.exe"],
            StyleCategory.Work, Color: 0x5E6AD2, Featured: true),
        new("Notion", ["notion.exe"],
            StyleCategory.Work, Color: 0x1F2F24, Featured: true),
        new("Discord", ["discord.exe"],
            StyleCategory.Work, Color: 0x5865F2),
        new("Lark", ["lark.exe", "feishu.exe"],
            StyleCategory.Work, Color: 0x3370FF),
        new("Zoom", ["zoom.exe"],
            StyleCategory.Work, Color: 0x0B5CFF),
        new("Webex", ["webex.exe", "ciscocollabhost.exe"],
            StyleCategory.Work, Color: 0x07C160),

        // Email
        new("Outlook", ["olk.exe", "outlook.exe"],
            StyleCategory.Email, Color: 0x0F6CBD, Featured: true, TitleMatch: "Outlook"),
        new("Gmail", [],
            StyleCategory.Email, Color: 0xEA4335, Featured: true, TitleMatch: "Gmail"), // Browser only
        new("Mail", ["hxoutlook.exe"],
            StyleCategory.Email, Color: 0x1F7AFF, Featured: true),
        new("Thunderbird", ["thunderbird.exe"],
            StyleCategory.Email, Color: 0x0A84FF),
        new("Spark", ["spark.exe"],
            StyleCategory.Email, Color: 0x2E6FF2),
        new("Superhuman", ["superhuman.exe"],
            StyleCategory.Email, Color: 0x1F1F1F),
        new("eM Client", ["mailclient.exe"],
            StyleCategory.Email, Color: 0x2D9CDB),

        // Other
        new("Notepad", ["notepad.exe"],
            StyleCategory.Other, Color: 0xE0B43A, Featured: true),
        new("ChatGPT", ["chatgpt.exe"],
            StyleCategory.Other, Color: 0x10A37F, Featured: true),
        new("Claude", ["claude.exe"],
            StyleCategory.Other, Color: 0xD97757, Featured: true),
    };

    /// <summary>
    /// Browser executables: their windows are categorized by matching the window title against
    /// each app's <see cref="KnownApp.TitleMatch"/>.
    /// </summary>
    public static readonly IReadOnlySet<string> Browsers = new HashSet<string>
    {
        "chrome.exe", "msedge.exe", "firefox.exe", "brave.exe", "vivaldi.exe", "opera.exe", "arc.exe",
    };

    // Exe to category, built from Apps.
    private static readonly Dictionary<string, StyleCategory> ByExe = Apps
        .SelectMany(a => a.Exes, (a, e) => (e, a.Category))
        .ToDictionary(p => p.e, p => p.Category);

    /// <summary>
    /// Whether windows of <paramref name="exe"/> should be matched by title: a browser with no
    /// override on it, neither by exe nor by app id.
    /// </summary>
    public static bool WantsTitle(string exe, IReadOnlyDictionary<string, StyleCategory> overrides)
    {
        string? key = AppIds.NormalizeExe(exe);
        // This mirrors Category: an override on the browser's exe or id is checked before titles,
        // so the title would never be used.
        return key != null
               && Browsers.Contains(key)
               && !overrides.ContainsKey(key)
               && (AppIds.ForExe(key) is not { } id || !overrides.ContainsKey(id));
    }
    
    /// <summary>
    /// A window's category: override by app id, then override by exe, then the shipped table,
    /// then title match for browsers.
    /// </summary>
    public static StyleCategory Category(string? exe, string? windowTitle,
        IReadOnlyDictionary<string, StyleCategory> overrides)
    {
        // A null key means no usable exe name, so the window falls to Other.
        string? key = AppIds.NormalizeExe(exe);
        if (key is null)
            return StyleCategory.Other;

        // The app-id override is checked before the exe override, so it wins when both are set.
        string? id = AppIds.ForExe(key);
        if (id is not null && overrides.TryGetValue(id, out var idCategory))
            return idCategory;

        if (overrides.TryGetValue(key, out var c))
            return c;

        // ByExe holds the lowercase ".exe" names from Apps, so this hit depends on the normalizer
        // producing that same form.
        if (ByExe.TryGetValue(key, out c))
            return c;

        // Browser exes are not in Apps, so this is reached only for them when no override applies.
        // The match is case-insensitive and substring-based, so a title containing "Gmail" counts.
        if (Browsers.Contains(key) && !string.IsNullOrEmpty(windowTitle))
            foreach (var app in Apps)
                if (app.TitleMatch is { } needle
                    && windowTitle.Contains(needle, System.StringComparison.OrdinalIgnoreCase))
                    return app.Category;

        return StyleCategory.Other;
    }
    
    /// <summary>
    /// The category for a stored app id: override first, then the shipped table by exe, then
    /// any app whose exes map to <paramref name="appId"/>.
    /// </summary>
    public static StyleCategory CategoryForId(string? appId,
        IReadOnlyDictionary<string, StyleCategory> overrides)
    {
        if (string.IsNullOrEmpty(appId))
            return StyleCategory.Other;
        if (overrides.TryGetValue(appId, out var c))
            return c;
        // A stored id that is itself an exe name, such as "slack.exe", resolves here.
        if (ByExe.TryGetValue(appId, out c))
            return c;
        // Apps with no exes never match this scan.
        foreach (var app in Apps)
            if (app.Exes.Any(e => AppIds.ForExe(e) == appId))
                return app.Category;
        return StyleCategory.Other;
    }
}
