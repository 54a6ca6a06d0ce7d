using System.Text.RegularExpressions;

namespace NorneVik.Core;

/// <summary>
/// The one definition of an app id and a display name, for every NorneVik app.
///
/// macOS names an app by its bundle identifier - <c>com.google.Chrome</c>,
/// <c>com.microsoft.Outlook</c>. Windows names an app by its executable. Those two
/// namings are made to meet here and nowhere else:
///
/// - an app from <see cref="MacIdByExe"/> gets the id it has on macOS, so something
///   registered under <c>com.google.Chrome</c> also applies on a Windows machine
///   that has Chrome;
/// - anything else gets an executable id such as <c>notepad.exe</c>, which is already
///   unique and already matchable; and
/// - <see cref="DisplayName"/> reads either form.
/// </summary>
public static class AppIds
{
    /// <summary>
    /// Valid ids have at least two dot-separated segments and at most MaxLength characters, so a
    /// bare "notepad" is rejected and "notepad.exe" passes. Empty segments also fail, as in "a..b".
    /// </summary>
    public static bool IsValid(string id) => id is not null && id.Length is > 0 and <= MaxLength && Shape.IsMatch(id);

    /// <summary>The lower-cased file name, with anything other than a-z, 0-9, _, - and . replaced by a dash.</summary>
    /// <param name="fileName">The file name.</param>
    /// <returns><c>null</c> when nothing is left.</returns>
    public static string? NormalizeExe(string? fileName)
    {
        // Null or blank input returns before Path.GetFileName is reached.
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        // The input is trimmed, reduced to its file name and lower-cased, and every other
        // character becomes a dash. Only dots are trimmed from the ends, not dashes. For example,
        // " Notepad++.EXE" becomes "notepad--.exe", and a non-ASCII letter becomes "-".
        var exe = new string(Path.GetFileName(fileName.Trim()).ToLowerInvariant()
            .Select(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-' or '.' ? c : '-').ToArray()).Trim('.');
        // Input made only of dots, such as "...", trims to nothing.
        return exe.Length == 0 ? null : exe;
    }

    /// <summary>The app id for an executable: its macOS bundle id when known, otherwise its normalized name.</summary>
    /// <param name="exe">The executable.</param>
    /// <returns><c>null</c> when the result is not a valid id.</returns>
    public static string? ForExe(string? exe)
    {
        // The lookup key must be the normalized, lower-case form, because MacIdByExe uses the
        // default case-sensitive comparer.
        var normalized = NormalizeExe(exe);
        if (normalized is null) return null;
        // Mapped names take their macOS id, and several executables can share one. For example,
        // "olk.exe" and "outlook.exe" both give "com.microsoft.Outlook".
        var id = MacIdByExe.TryGetValue(normalized, out var mac) ? mac : normalized;
        // An unmapped name without a dot fails here, so "notepad" returns null while "notepad.exe"
        // stays "notepad.exe".
        return IsValid(id) ? id : null;
    }

    /// <summary>The name shown for an app id.</summary>
    /// <param name="id">The id.</param>
    public static string DisplayName(string id)
    {
        // Names ignores case, so "NOTEPAD.EXE" still finds "Notepad".
        if (Names.TryGetValue(id, out var known)) return known;
        if (id.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            // Dropping the last four characters removes ".exe". For example, "foo-bar.exe" becomes
            // "Foo-bar".
            return Capitalise(id[..^4]);
        }
        // A reverse-DNS id shows its last non-empty segment, so "com.example.widget" becomes
        // "Widget". If no segment has text, the whole id is used.
        return Capitalise(id.Split('.').LastOrDefault(s => s.Length > 0) ?? id);
    }

    /// <summary>
    /// Only the first character is upper-cased and the rest is kept as is. An empty word comes back
    /// empty.
    /// </summary>
    static string Capitalise(string word) => word.Length == 0 ? word : char.ToUpperInvariant(word[0]) + word[1..];

    /// <summary>The macOS bundle id the same application uses, by normalized executable name.</summary>
    public static readonly IReadOnlyDictionary<string, string> MacIdByExe = new Dictionary<string, string>
    {
        ["chrome.exe"] = "com.google.Chrome",
        ["msedge.exe"] = "com.microsoft.edgemac",
        ["firefox.exe"] = "org.mozilla.firefox",
        ["brave.exe"] = "com.brave.Browser",
        ["vivaldi.exe"] = "com.vivaldi.Vivaldi",
        ["opera.exe"] = "com.operasoftware.Opera",
        ["arc.exe"] = "company.thebrowser.Browser",
        ["slack.exe"] = "com.tinyspeck.slackmacgap",
        ["teams.exe"] = "com.microsoft.teams2",
        ["ms-teams.exe"] = "com.microsoft.teams2",
        ["notion.exe"] = "notion.id",
        ["linear.exe"] = "com.linear",
        ["discord.exe"] = "com.hnc.Discord",
        ["lark.exe"] = "com.bytedance.lark",
        ["feishu.exe"] = "com.bytedance.lark",
        ["zoom.exe"] = "us.zoom.xos",
        ["webex.exe"] = "Cisco-Systems.Spark",
        ["ciscocollabhost.exe"] = "Cisco-Systems.Spark",
        ["outlook.exe"] = "com.microsoft.Outlook",
        ["olk.exe"] = "com.microsoft.Outlook",
        ["winword.exe"] = "com.microsoft.Word",
        ["excel.exe"] = "com.microsoft.Excel",
        ["powerpnt.exe"] = "com.microsoft.Powerpoint",
        ["onenote.exe"] = "com.microsoft.onenote.mac",
        ["thunderbird.exe"] = "org.mozilla.thunderbird",
        ["superhuman.exe"] = "com.superhuman.electron",
        ["spark.exe"] = "com.readdle.SparkDesktop",
        ["whatsapp.exe"] = "net.whatsapp.WhatsApp",
        ["whatsapp.root.exe"] = "net.whatsapp.WhatsApp",
        ["telegram.exe"] = "ru.keepcoder.Telegram",
        ["signal.exe"] = "org.whispersystems.signal-desktop",
        ["wechat.exe"] = "com.tencent.xinWeChat",
        ["weixin.exe"] = "com.tencent.xinWeChat",
        ["qq.exe"] = "com.tencent.qq",
        ["line.exe"] = "jp.naver.line.mac",
        ["kakaotalk.exe"] = "com.kakao.KakaoTalkMac",
        ["messenger.exe"] = "com.facebook.archon",
        ["chatgpt.exe"] = "com.openai.chat",
        ["claude.exe"] = "com.anthropic.claudefordesktop",
        ["code.exe"] = "com.microsoft.VSCode",
        ["cursor.exe"] = "com.todesktop.230313mzl4w4u92",
        ["obsidian.exe"] = "md.obsidian",
        ["figma.exe"] = "com.figma.Desktop",
    };

    /// <summary>Display names for known ids.</summary>
    /// <remarks>Not every app on this machine - only the names NorneVik would otherwise print raw.</remarks>
    static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["com.google.Chrome"] = "Chrome",
        ["com.microsoft.edgemac"] = "Edge",
        ["org.mozilla.firefox"] = "Firefox",
        ["com.brave.Browser"] = "Brave",
        ["com.vivaldi.Vivaldi"] = "Vivaldi",
        ["com.operasoftware.Opera"] = "Opera",
        ["company.thebrowser.Browser"] = "Arc",
        ["company.thebrowser.dia"] = "Dia",
        ["com.apple.Safari"] = "Safari",

        ["com.tinyspeck.slackmacgap"] = "Slack",
        ["com.microsoft.teams2"] = "Teams",
        ["com.microsoft.teams"] = "Teams",
        ["notion.id"] = "Notion",
        ["com.linear"] = "Linear",
        ["com.hnc.Discord"] = "Discord",
        ["com.bytedance.lark"] = "Lark",
        ["com.electron.lark"] = "Lark",
        ["us.zoom.xos"] = "Zoom",
        ["Cisco-Systems.Spark"] = "Webex",

        ["com.microsoft.Outlook"] = "Outlook",
        ["com.microsoft.Word"] = "Word",
        ["com.microsoft.Excel"] = "Excel",
        ["com.microsoft.Powerpoint"] = "PowerPoint",
        ["com.microsoft.onenote.mac"] = "OneNote",
        ["org.mozilla.thunderbird"] = "Thunderbird",
        ["com.superhuman.electron"] = "Superhuman",
        ["com.readdle.SparkDesktop"] = "Spark",
        ["com.readdle.smartemail-Mac"] = "Spark",
        ["com.mimestream.Mimestream"] = "Mimestream",
        ["it.bloop.airmail2"] = "Airmail",
        ["com.apple.mail"] = "Mail",

        ["net.whatsapp.WhatsApp"] = "WhatsApp",
        ["desktop.WhatsApp"] = "WhatsApp",
        ["ru.keepcoder.Telegram"] = "Telegram",
        ["org.telegram.desktop"] = "Telegram",
        ["org.whispersystems.signal-desktop"] = "Signal",
        ["com.tencent.xinWeChat"] = "WeChat",
        ["com.tencent.qq"] = "QQ",
        ["jp.naver.line.mac"] = "LINE",
        ["com.kakao.KakaoTalkMac"] = "KakaoTalk",
        ["com.facebook.archon"] = "Messenger",
        ["com.facebook.archon.developerID"] = "Messenger",
        ["com.apple.MobileSMS"] = "Messages",

        ["com.apple.Notes"] = "Notes",
        ["com.apple.TextEdit"] = "TextEdit",
        ["com.apple.Terminal"] = "Terminal",
        ["com.openai.chat"] = "ChatGPT",
        ["com.anthropic.claudefordesktop"] = "Claude",
        ["com.microsoft.VSCode"] = "VS Code",
        ["com.todesktop.230313mzl4w4u92"] = "Cursor",
        ["md.obsidian"] = "Obsidian",
        ["com.figma.Desktop"] = "Figma",

        ["notepad.exe"] = "Notepad",
        ["wordpad.exe"] = "WordPad",
        ["hxoutlook.exe"] = "Mail",
        ["windowsterminal.exe"] = "Terminal",
        ["phoneexperiencehost.exe"] = "Phone Link",
        ["mailclient.exe"] = "eM Client",
        ["explorer.exe"] = "File Explorer",
    };

    /// <summary>The longest id accepted.</summary>
    public const int MaxLength = 200;

    /// <summary>Reverse DNS.</summary>
    /// <remarks>Two or more dot-separated segments of `A-Za-z0-9`, `_` and `-`.</remarks>
    static readonly Regex Shape = new("^[A-Za-z0-9_-]+(\\.[A-Za-z0-9_-]+)+$", RegexOptions.Compiled);
}
