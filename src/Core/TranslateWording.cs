namespace NorneVik.Core
{
    /// <summary>
    /// The wording every translate surface uses.
    ///
    /// The source language is the OTHER of the two spoken languages preferences, which is the whole
    /// contract of the feature.
    /// </summary>
    public static class TranslateWording
    {
        /// <summary>The language the dictation is assumed to be in.</summary>
        public static string Source => SpokenLanguages.Other(Settings.Shared.PreferredLanguages);

        /// <summary>
        /// Names come from DictationLanguage, so the label shows the same name as the rest of the
        /// dictation settings.
        /// </summary>
        public static string LanguageName(string code) => DictationLanguage.NameFor(code);

        /// "Translate from English". The "English" here is the word to substitute.
        public static string Label(string? source = null) =>
            source is null
                ? L.T("floatbar.app.translate")
                : L.T("floatbar.app.translateFrom %@", new object[] { LanguageName(source) });

        /// <summary>
        /// When translation is unavailable the title ignores source, so a language is never named
        /// for a feature that cannot run.
        /// </summary>
        public static string TooltipTitle(bool available, string? source = null) =>
            available ? Label(source) : L.T("translate.tooltip.unavailable.title");

        /// <summary>
        /// The on flag matters only while translation is available. The unavailable body reads the
        /// same whether the toggle is on or off.
        /// </summary>
        public static string TooltipDetail(bool available, bool on) =>
            available
                ? L.T(on ? "translate.tooltip.on" : "translate.tooltip.off")
                : L.T("translate.tooltip.unavailable.body");

        /// <summary>
        /// This is the link text shown alongside the unavailable body. It takes no arguments, so it
        /// reads the same for every source language.
        /// </summary>
        public static string TooltipLink => L.T("translate.tooltip.unavailable.link");

        /// The title and detail joined into one plain tooltip line.
        public static string TooltipPlain(bool available, bool on, string? source = null)
            => available
                ? TooltipTitle(true, source) + " · " + TooltipDetail(true, on)
                : TooltipTitle(false, source) + " " + TooltipDetail(false, on);

        /// The chip's on or off state.
        public static string ChipState(bool on) => L.T(on ? "translate.chip.on" : "translate.chip.off");

        /// <summary>
        /// The badge uses the short code rather than the full name, unlike Label. This keeps it
        /// compact, for example showing a code instead of "Translate from English". A null source
        /// gives the generic badge.
        /// </summary>
        public static string Badge(string? source = null) =>
            source is null ? L.T("translate.badge") : L.T("translate.badgeFrom %@", new object[] { SpokenLanguages.ShortCode(source) });

        /// <summary>
        /// The card title follows the same rule as Badge: the short code when a source is given,
        /// the generic title when source is null.
        /// </summary>
        public static string CardTitle(string? source = null) =>
            source is null ? L.T("translate.card.title") : L.T("translate.card.titleFrom %@", new object[] { SpokenLanguages.ShortCode(source) });
    }
}
