namespace NorneVik.Core;

/// <summary>
/// What the pill says for each message, and whether a text fits on one line of it.
/// A text that does not fit falls back to a message of our own.
/// </summary>
public static class PillMessages
{
    /// <summary>
    /// The size of the pill's main line; Width measures at Medium weight from this size up and at
    /// Normal below it.
    /// </summary>
    public const double FontSize = 13;

    // The font size of the pill's small detail line.
    public const double DetailFontSize = 12;

    /// <summary>
    /// A text whose measured width, rounded up, exceeds this many units does not fit; Fits compares
    /// with less-or-equal, so exactly 300 fits.
    /// </summary>
    public const double MaxTextWidth = 300;

    /// <summary>
    /// The locale key. Keys that take an argument carry the "%@" placeholder.
    /// </summary>
    public static string Key(this PillMessage m) => m switch
    {
        PillMessage.Outage => "pill.msg.outage",
        PillMessage.Updating => "pill.msg.updating",
        PillMessage.UpdatePaused => "win.pill.msg.updatePaused",
        PillMessage.NothingDictatedYet => "pill.msg.nothingDictatedYet",
        PillMessage.NoSpeech => "pill.msg.noSpeech",
        PillMessage.SavedToHistory => "pill.msg.savedToHistory",
        PillMessage.PasteCopied => "win.pill.msg.pasteCopied",
        PillMessage.TranslateUnavailable => "pill.msg.translateUnavailable",
        PillMessage.DailyLimit => "win.dailyLimit.title",
        PillMessage.DailyLimitEveryone => "win.dailyLimit.everyone",
        PillMessage.MicDenied => "win.pill.msg.micDenied",
        PillMessage.MicTooQuiet => "pill.msg.micTooQuiet",
        PillMessage.MicNoSound => "pill.msg.micNoSound",
        PillMessage.MicDead => "pill.msg.micDead",
        PillMessage.MicNotFound => "pill.msg.micNotFound",
        PillMessage.MicNotResponding => "pill.msg.micNotResponding",
        PillMessage.MicWontStart => "pill.msg.micWontStart",
        PillMessage.MicBackOn => "pill.msg.micBackOn %@",
        PillMessage.MicUsing => "pill.msg.micUsing %@",
        PillMessage.MicNoneConnected => "pill.msg.micNoneConnected",
        PillMessage.MicSwitched => "pill.msg.micSwitched",
        PillMessage.AirPodsTip => "win.pill.msg.airPodsTip",
        PillMessage.SignInToDictate => "pill.msg.signInToDictate",
        PillMessage.SessionExpired => "pill.msg.sessionExpired",
        PillMessage.ChoosePlanToKeepDictating => "pill.msg.choosePlanToKeepDictating",
        PillMessage.FreeWordsUsedUp => "pill.msg.freeWordsUsedUp",
        PillMessage.ChoosePlanToStart => "pill.msg.choosePlanToStart",
        PillMessage.EnterInviteCode => "pill.msg.enterInviteCode",
        PillMessage.ProofreadTooLong => "pill.msg.proofreadTooLong",
        PillMessage.ProofreadFailed => "pill.msg.proofreadFailed",
        PillMessage.CopiedInstead => "pill.msg.copiedInstead",
        _ => "pill.msg.transformSelectText",
    };

    /// <summary>
    /// The message's name, taken from the last part of its locale key,
    /// without any placeholder.
    /// </summary>
    public static string Name(this PillMessage m)
    {
        // Keys that take an argument carry " %@" after a space, so the part before the first space
        // is the key proper: "pill.msg.micUsing %@" gives "micUsing".
        var k = m.Key().Split(' ')[0];
        // With no dot, LastIndexOf returns -1 and the whole key is returned.
        return k[(k.LastIndexOf('.') + 1)..];
    }

    /// <summary>
    /// Ordinal, so the culture cannot change whether the placeholder is found.
    /// </summary>
    public static bool TakesArgument(this PillMessage m) => m.Key().Contains("%@", StringComparison.Ordinal);

    /// <summary>
    /// The locale's text.
    /// </summary>
    public static string Text(this PillMessage m) => L.T(m.Key());

    /// <summary>
    /// The fallback replaces the whole text when the filled-in text is too wide or spans lines, for
    /// example a long device name; the fallback itself is not measured.
    /// </summary>
    public static string Text(this PillMessage m, string argument, PillMessage fallback = PillMessage.MicSwitched)
    {
        // The argument is passed through unchanged; any length check happens only on the result.
        var text = L.T(m.Key(), argument);
        // The fallback takes no argument, so it should be a message whose key has no placeholder.
        return Fits(text) ? text : fallback.Text();
    }

    /// <summary>What the backend said, when it sent us a sentence to use.</summary>
    public static string External(string? detail, PillMessage fallback)
    {
        // Null, empty and whitespace-only details all become empty and fall back.
        var d = detail?.Trim() ?? "";
        // Trimming first keeps padding from the backend out of both the measurement and the shown
        // text.
        return d.Length > 0 && Fits(d) ? d : fallback.Text();
    }

    /// <summary>
    /// One line no wider than the pill.
    /// </summary>
    public static bool Fits(string text, double size = FontSize) =>
        !text.Contains('\n') && !text.Contains('\r') && Width(text, size) <= MaxTextWidth;

    /// <summary>
    /// Returns 0 when measuring throws, so a failed measurement always counts as fitting.
    /// </summary>
    public static double Width(string text, double size = FontSize)
    {
        try
        {
            // Sizes below FontSize, such as DetailFontSize, are measured at Normal weight,
            // matching the lighter detail line.
            var weight = size >= FontSize
                ? Avalonia.Media.FontWeight.Medium
                : Avalonia.Media.FontWeight.Normal;
            var formatted = new Avalonia.Media.FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                Avalonia.Media.FlowDirection.LeftToRight,
                new Avalonia.Media.Typeface(
                    Avalonia.Media.FontFamily.Default,
                    Avalonia.Media.FontStyle.Normal,
                    weight,
                    Avalonia.Media.FontStretch.Normal),
                size,
                Avalonia.Media.Brushes.Black) { };
            // Trailing spaces are counted, and the result is rounded up so a fractional width of
            // 300.2 does not pass as 300.
            return Math.Ceiling(formatted.WidthIncludingTrailingWhitespace);
        }
        catch (Exception)
        {
            // Measuring cannot be allowed to take the pill down.
            return 0;
        }
    }

    /// <summary>
    /// Follows the declaration order of the enum.
    /// </summary>
    public static readonly PillMessage[] All = Enum.GetValues<PillMessage>();
}
