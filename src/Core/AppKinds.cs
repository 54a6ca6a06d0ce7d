namespace NorneVik.Core;

/// <summary>
/// The type of app NorneVik is running under, reduced to the small set the
/// dictation file cares about.
///
/// Deliberately a function of the process name and nothing else: no window title, no
/// URL, no accessibility read of the focused field, so recording a kind cannot
/// capture what the person typed.
///
/// Anything not listed is <c>other</c>, and widening the table later is free.
/// </summary>
public static class AppKinds
{
    // Checked in order; the first kind whose names contain the process name wins.
    static readonly (string Kind, string[] Names)[] Table =
    [
        ("chat", ["slack", "ms-teams", "teams", "discord", "whatsapp", "whatsapp.root", "telegram", "signal", "wechat", "weixin", "line", "kakaotalk", "qq", "lark", "feishu", "zoom", "messenger"]),
        ("mail", ["outlook", "olk", "hxoutlook", "thunderbird", "mailspring", "spark", "mailclient"]),
        ("code", ["code", "cursor", "devenv", "zed", "sublime_text", "notepad++", "windowsterminal", "openconsole", "cmd", "powershell", "pwsh",
                  "githubdesktop", "rider64", "idea64", "pycharm64", "webstorm64", "goland64", "clion64", "rustrover64", "android studio", "studio64"]),
        ("notes", ["notepad", "obsidian", "notion", "onenote", "winword", "wordpad", "evernote", "logseq"]),
        ("browser", ["chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "arc", "iexplore"]),
    ];

    /// <summary>
    /// One of <c>chat</c>, <c>mail</c>, <c>notes</c>, <c>code</c>, <c>browser</c>,
    /// <c>other</c>. <c>other</c> covers both an unrecognised app and an unknown one.
    /// </summary>
    /// <param name="processName">The focused process's executable name, or <c>null</c>.</param>
    public static string KindOf(string? processName)
    {
        // Null, empty or whitespace-only names are reported as other.
        if (string.IsNullOrWhiteSpace(processName)) return "other";
        // Lower-casing makes "Slack.EXE" and "slack.exe" match the same entry.
        var name = processName!.Trim().ToLowerInvariant();
        // A single trailing ".exe" is removed because the table holds bare names. For example,
        // "code.exe" is looked up as "code".
        if (name.EndsWith(".exe", StringComparison.Ordinal)) name = name[..^4];
        // This is a whole-name match, not a substring match, so "notepad++" is code while
        // "notepad" is notes. Order only decides the result if a name is listed under two kinds.
        foreach (var (kind, names) in Table)
            if (names.Contains(name)) return kind;
        return "other";
    }
}
