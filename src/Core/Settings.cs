/*
 * Maps an entitlement gap to its localized status text, pill message and action text, and keeps
 * the app's user preferences in the single Settings instance. The Settings constructor loads every
 * value once from the Defaults store, falls back to built-in values for anything missing or
 * unparseable, and turns off a stored translate flag when the preferred languages cannot support
 * it. Each property setter updates its field, persists under a fixed key and raises a change
 * notification only when SetProperty returns true. A few setters also act elsewhere: they turn
 * translate off, discard saved audio, or apply taskbar and login-launch settings on the platform.
 * ResetSyncedToDefaults runs inside SettingsSync's ForgetAccount callback and routes each reset
 * through the normal setters.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NorneVik.Platform;

namespace NorneVik.Core
{
    /// <summary>
    /// Only WordsUsedUp and Subscribe are matched explicitly in the switches. Every other gap
    /// value, InviteCode included, takes the invite-code branch in Status and PillMessage.
    /// </summary>
    public static class EntitlementGapCopy
    {
        public static string Status(this SessionStore.EntitlementGap gap) => gap switch
        {
            SessionStore.EntitlementGap.WordsUsedUp  => L.T("dictation.gap.status.wordsUsedUp"),
            SessionStore.EntitlementGap.Subscribe    => L.T("dictation.gap.status.subscribe"),
            _                                        => L.T("dictation.gap.status.inviteCode"),
        };

        /// <summary>
        /// The enum is written as Core.PillMessage because, inside this class, the bare name
        /// PillMessage would resolve to this extension method rather than the type.
        /// </summary>
        public static PillMessage PillMessage(this SessionStore.EntitlementGap gap) => gap switch
        {
            SessionStore.EntitlementGap.WordsUsedUp  => Core.PillMessage.FreeWordsUsedUp,
            SessionStore.EntitlementGap.Subscribe    => Core.PillMessage.ChoosePlanToStart,
            _                                        => Core.PillMessage.EnterInviteCode,
        };

        /// <summary>
        /// The test here runs the other way from the switches above: only InviteCode gets the
        /// invite-code action, and every other gap, including WordsUsedUp, gets the choose-plan
        /// text.
        /// </summary>
        public static string Action(this SessionStore.EntitlementGap gap) =>
            gap == SessionStore.EntitlementGap.InviteCode
                ? L.T("dictation.gap.action.inviteCode")
                : L.T("dictation.gap.action.choosePlan");
    }

    public sealed class Settings : Observable
    {
        /// <summary>
        /// Created on first use of the type, so the constructor's reads from the store happen once
        /// per process. The private constructor means no other instance can exist.
        /// </summary>
        public static readonly Settings Shared = new();

        /// <summary>
        /// The store that every read in the constructor and every write in a setter goes through.
        /// </summary>
        readonly Defaults _defaults = Defaults.Standard;

        bool _showTips;
        TipLedger _tipLedger;

        IReadOnlyList<Shortcut> _polish;
        IReadOnlyList<Shortcut> _promptTransform;
        IReadOnlyList<Shortcut> _nativize;
        IReadOnlyList<Shortcut> _toggleTranslate;
        bool _translateEnabled;

        /// <summary>
        /// Field order matters here: _preferredLanguages must be loaded before the translate check
        /// below, which depends on it.
        /// </summary>
        Settings()
        {
            var dictation = Read(Keys.Dictation);
            // An empty stored dictation list becomes the single default trigger in memory only.
            // Nothing is written back, so the store still holds the empty list until Dictation is
            // set.
            _dictation = dictation.Count != 0 ? dictation : [Shortcut.DefaultDictation];
            _pasteAgain = Read(Keys.PasteAgain);
            _handsFree = Read(Keys.HandsFree);
            _preferredLanguages = _defaults.GetStringArray(Keys.PreferredLanguages) ?? [];
            _keepAudio = _defaults.GetBool(Keys.KeepAudio) ?? true;
            _coaching = _defaults.GetBool(Keys.Coaching) ?? true;
            _progressScores = _defaults.GetBool(Keys.ProgressScores) ?? true;
            _contextAccuracy = _defaults.GetBool(Keys.ContextAccuracy) ?? true;
            _learnFromFixes = _defaults.GetBool(Keys.LearnFromFixes) ?? true;
            _pointerMic = _defaults.GetBool(Keys.PointerMic) ?? true;
            // Each Parse returns null for a missing or unknown string, and the ?? supplies the
            // default. A stored value from an unrecognized level therefore reads as Starter,
            // Standard or Light.
            _coachDisplay = CoachDisplayInfo.Parse(_defaults.GetString(Keys.CoachDisplay)) ?? CoachDisplay.Starter;
            _coachDwell = CoachDwellInfo.Parse(_defaults.GetString(Keys.CoachDwell)) ?? CoachDwell.Standard;
            _formatting = FormattingLevelInfo.Parse(_defaults.GetString(Keys.Formatting)) ?? FormattingLevel.Light;
            _favouriteMicrophones = _defaults.Get<AudioDevice[]>(Keys.FavouriteMicrophones) ?? [];
            _showTaskbarIcon = _defaults.GetBool(Keys.ShowTaskbarIcon) ?? false;
            // Enum.TryParse also accepts numeric strings that name no member, so IsDefined is
            // needed to reject them. The ignore-case flag matches the lowercase name that the
            // BarAnchor setter writes.
            _barAnchor = System.Enum.TryParse<BarAnchor>(_defaults.GetString(Keys.BarAnchor), true, out var anchor) && System.Enum.IsDefined(anchor)
                ? anchor
                : BarAnchor.Center;
            // The stored time and the current time both go to BarPresence.Restore, and its result
            // becomes the starting value of _barHiddenUntil.
            _barHiddenUntil = BarPresence.Restore(_defaults.Get<System.DateTimeOffset?>(Keys.BarHiddenUntil), System.DateTimeOffset.Now);
            _trayHintShown = _defaults.GetBool(Keys.TrayHintShown) ?? false;
            _launchAtLogin = _defaults.GetBool(Keys.LaunchAtLogin) ?? false;
            _quietOtherAudio = _defaults.GetBool(Keys.QuietOtherAudio) ?? true;
            _polish = Read(Keys.Polish);
            _promptTransform = Read(Keys.PromptTransform);
            _nativize = Read(Keys.Nativize);
            _toggleTranslate = Read(Keys.ToggleTranslate);
            _translateEnabled = _defaults.GetBool(Keys.TranslateEnabled) ?? false;
            // If translate was stored as on but the preferred languages cannot translate,
            // TranslateOnAtLaunch returns false, which differs from true, so the flag is cleared
            // and false is persisted. If it was stored as off, the function returns false, the
            // values match, and nothing is written.
            if (_translateEnabled != TranslateOnAtLaunch(_translateEnabled, _preferredLanguages))
            {
                _translateEnabled = false;
                _defaults.Set(Keys.TranslateEnabled, false);
            }
            _styles = _defaults.Get<WritingStyles>(Keys.Styles) ?? WritingStyles.Standard;
            _styleApps = ReadStyleApps();
            _onboardingProfile = _defaults.Get<OnboardingProfile>(Keys.OnboardingProfile) ?? OnboardingProfile.Empty;
            _showTips = _defaults.GetBool(Keys.ShowTips) ?? true;
            _tipLedger = _defaults.Get<TipLedger>(Keys.TipLedger) ?? TipLedger.Empty;
        }

        public bool ShowTips
        {
            get => _showTips;
            set
            {
                // This setter writes a literal key that must stay identical to Keys.ShowTips,
                // because the constructor reads through Keys. The same rule applies to every
                // setter below that writes a string literal instead of a Keys constant.
                if (SetProperty(ref _showTips, value, nameof(ShowTips)))
                    _defaults.Set("tips.enabled", value);
            }
        }

        public TipLedger TipLedger
        {
            get => _tipLedger;
            set
            {
                if (SetProperty(ref _tipLedger, value, nameof(TipLedger)))
                    _defaults.Set("tips.ledger", value);
            }
        }

        /// <summary>Transform the ledger (read-modify-write against the current value),
        /// only persisting/firing if <paramref name="change"/> actually produced something different.</summary>
        public void UpdateTipLedger(System.Func<TipLedger, TipLedger> change)
        {
            var updated = change(_tipLedger);
            // The check relies on TipLedger's Equals. When the change returns an equal ledger,
            // nothing is persisted and no notification fires. Otherwise the assignment goes
            // through the property, which persists the ledger and raises the notification.
            if (!updated.Equals(_tipLedger)) TipLedger = updated;
        }

        public IReadOnlyList<Shortcut> Polish
        {
            get => _polish;
            // Shortcut lists are stored through Write, which saves an array copy rather than the
            // caller's list object.
            set { if (SetProperty(ref _polish, value, nameof(Polish))) Write(value, Keys.Polish); }
        }

        public IReadOnlyList<Shortcut> PromptTransform
        {
            get => _promptTransform;
            set { if (SetProperty(ref _promptTransform, value, nameof(PromptTransform))) Write(value, Keys.PromptTransform); }
        }

        public IReadOnlyList<Shortcut> Nativize
        {
            get => _nativize;
            set { if (SetProperty(ref _nativize, value, nameof(Nativize))) Write(value, Keys.Nativize); }
        }

        public IReadOnlyList<Shortcut> ToggleTranslate
        {
            get => _toggleTranslate;
            set { if (SetProperty(ref _toggleTranslate, value, nameof(ToggleTranslate))) Write(value, Keys.ToggleTranslate); }
        }

        public bool TranslateEnabled
        {
            get => _translateEnabled;
            set { if (SetProperty(ref _translateEnabled, value, nameof(TranslateEnabled))) _defaults.Set("translate.enabled", value); }
        }

        /// <summary>
        /// Any kind other than Polish or Prompt returns the Nativize shortcuts.
        /// </summary>
        public IReadOnlyList<Shortcut> TransformKeys(TransformKind kind) => kind switch
        {
            TransformKind.Polish => Polish,
            TransformKind.Prompt => PromptTransform,
            _ => Nativize,
        };

        WritingStyles _styles;
        IReadOnlyDictionary<string, StyleCategory> _styleApps;

        public WritingStyles Styles
        {
            get => _styles;
            set { if (SetProperty(ref _styles, value, nameof(Styles))) _defaults.Set("style.picks", value); }
        }

        /// <summary>
        /// This setter bypasses SetProperty and compares contents with SameStyleApps, so assigning
        /// a new map with the same entries does nothing. A real change persists a plain Dictionary
        /// copy and then raises the notification.
        /// </summary>
        public IReadOnlyDictionary<string, StyleCategory> StyleApps
        {
            get => _styleApps;
            set
            {
                if (SameStyleApps(_styleApps, value)) return;
                _styleApps = value;
                _defaults.Set("style.apps", value.ToDictionary(p => p.Key, p => p.Value));
                Raise(nameof(StyleApps));
            }
        }

        /// <summary>Content equality between two StyleApps maps.</summary>
        internal static bool SameStyleApps(
            IReadOnlyDictionary<string, StyleCategory> a, IReadOnlyDictionary<string, StyleCategory> b) =>
            a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var other) && other == p.Value);

        /// <summary>
        /// A missing key gives an empty map. Entries whose stored string fails
        /// StyleInfo.ParseCategory are dropped, so one bad entry does not discard the others.
        /// </summary>
        IReadOnlyDictionary<string, StyleCategory> ReadStyleApps()
        {
            var dict = _defaults.Get<Dictionary<string, string>>(Keys.StyleApps);
            if (dict is null) return new Dictionary<string, StyleCategory>();
            return dict
                .Where(p => StyleInfo.ParseCategory(p.Value) is not null)
                .ToDictionary(p => p.Key, p => StyleInfo.ParseCategory(p.Value).Value);
        }

        OnboardingProfile _onboardingProfile;
        public OnboardingProfile OnboardingProfile
        {
            get => _onboardingProfile;
            set { if (SetProperty(ref _onboardingProfile, value, nameof(OnboardingProfile))) _defaults.Set("onboarding.profile", value); }
        }

        IReadOnlyList<Shortcut> _dictation;

        /// <summary>The trigger(s) that start/stop dictation. Never empty: an empty stored list is
        /// read back as the single standard trigger (<see cref="Shortcut.DefaultDictation"/>).</summary>
        public IReadOnlyList<Shortcut> Dictation
        {
            get => _dictation;
            set { if (SetProperty(ref _dictation, value, nameof(Dictation))) Write(value, Keys.Dictation); }
        }

        /// <summary>The first dictation trigger.</summary>
        public Shortcut PrimaryDictation => Dictation.FirstOrDefault() ?? Shortcut.DefaultDictation;

        IReadOnlyList<Shortcut> _pasteAgain;
        IReadOnlyList<Shortcut> _handsFree;

        /// <summary>The shortcuts that paste the last dictation again and start/stop hands-free.
        /// Empty by default.</summary>
        public IReadOnlyList<Shortcut> PasteAgain
        {
            get => _pasteAgain;
            set { if (SetProperty(ref _pasteAgain, value, nameof(PasteAgain))) Write(value, Keys.PasteAgain); }
        }

        public IReadOnlyList<Shortcut> HandsFree
        {
            get => _handsFree;
            set { if (SetProperty(ref _handsFree, value, nameof(HandsFree))) Write(value, Keys.HandsFree); }
        }

        IReadOnlyList<string> _preferredLanguages;
        FormattingLevel _formatting;
        bool _contextAccuracy;
        bool _learnFromFixes;
        bool _pointerMic;
        IReadOnlyList<AudioDevice> _favouriteMicrophones;
        bool _quietOtherAudio;
        bool _keepAudio;
        bool _coaching;
        CoachDisplay _coachDisplay;
        CoachDwell _coachDwell;
        bool _progressScores;
        /// <summary>
        /// The constructor always overwrites this initializer, so Center matters only until
        /// construction finishes.
        /// </summary>
        BarAnchor _barAnchor = BarAnchor.Center;

        bool _showTaskbarIcon;
        System.DateTimeOffset? _barHiddenUntil;
        bool _trayHintShown;
        bool _launchAtLogin;

        public IReadOnlyList<string> PreferredLanguages
        {
            get => _preferredLanguages;
            set
            {
                // After the languages are persisted, TranslateAvailable is raised because it is
                // derived from them. If translate is on and the new languages cannot support it,
                // translate is switched off through its setter, which persists false and raises
                // its own notification.
                if (!SetProperty(ref _preferredLanguages, value, nameof(PreferredLanguages))) return;
                _defaults.Set(Keys.PreferredLanguages, value.ToArray());
                Raise(nameof(TranslateAvailable));
                if (_translateEnabled && !TranslateAvailable) TranslateEnabled = false;
            }
        }

        /// <summary>
        /// Derived on each read from the current preferred languages; there is no field behind it.
        /// </summary>
        public bool TranslateAvailable => SpokenLanguages.CanTranslate(_preferredLanguages);

        /// <summary>
        /// A pure function so the constructor can use it before any instance state other than the
        /// languages is relied on.
        /// </summary>
        internal static bool TranslateOnAtLaunch(bool stored, IReadOnlyList<string> languages) =>
            stored && SpokenLanguages.CanTranslate(languages);

        public FormattingLevel Formatting
        {
            get => _formatting;
            // Stored as FormattingLevelInfo's wire string, which the constructor reads back with
            // FormattingLevelInfo.Parse.
            set { if (SetProperty(ref _formatting, value, nameof(Formatting))) _defaults.Set(Keys.Formatting, FormattingLevelInfo.WireValue(value)); }
        }

        public bool ContextAccuracy
        {
            get => _contextAccuracy;
            set { if (SetProperty(ref _contextAccuracy, value, nameof(ContextAccuracy))) _defaults.Set("dictation.contextAccuracy", value); }
        }

        public bool LearnFromFixes
        {
            get => _learnFromFixes;
            set { if (SetProperty(ref _learnFromFixes, value, nameof(LearnFromFixes))) _defaults.Set("dictionary.learnFromFixes", value); }
        }

        public bool PointerMic
        {
            get => _pointerMic;
            set { if (SetProperty(ref _pointerMic, value, nameof(PointerMic))) _defaults.Set("app.pointerMic", value); }
        }

        public IReadOnlyList<AudioDevice> FavouriteMicrophones
        {
            get => _favouriteMicrophones;
            set
            {
                // Compares element by element, so a different list with the same devices in the
                // same order is a no-op. The value is copied with ToArray, so later changes to the
                // caller's list do not reach the stored value. Unlike most setters, this one
                // raises the notification before persisting.
                if (_favouriteMicrophones.SequenceEqual(value)) return;
                _favouriteMicrophones = value.ToArray();
                Raise(nameof(FavouriteMicrophones));
                _defaults.Set(Keys.FavouriteMicrophones, _favouriteMicrophones);
            }
        }

        public bool QuietOtherAudio
        {
            get => _quietOtherAudio;
            set { if (SetProperty(ref _quietOtherAudio, value, nameof(QuietOtherAudio))) _defaults.Set(Keys.QuietOtherAudio, value); }
        }

        public bool KeepAudio
        {
            get => _keepAudio;
            set
            {
                if (!SetProperty(ref _keepAudio, value, nameof(KeepAudio))) return;
                _defaults.Set(Keys.KeepAudio, value);
                // Turning audio keeping off immediately discards all saved audio in HistoryStore.
                // Turning it back on does not restore anything.
                if (!value) HistoryStore.Shared.DiscardAllAudio();
            }
        }

        public bool Coaching
        {
            get => _coaching;
            set { if (SetProperty(ref _coaching, value, nameof(Coaching))) _defaults.Set(Keys.Coaching, value); }
        }

        public CoachDisplay CoachDisplay
        {
            get => _coachDisplay;
            set { if (SetProperty(ref _coachDisplay, value, nameof(CoachDisplay))) _defaults.Set(Keys.CoachDisplay, CoachDisplayInfo.WireValue(value)); }
        }

        public CoachDwell CoachDwell
        {
            get => _coachDwell;
            set { if (SetProperty(ref _coachDwell, value, nameof(CoachDwell))) _defaults.Set(Keys.CoachDwell, CoachDwellInfo.WireValue(value)); }
        }

        public bool ProgressScores
        {
            get => _progressScores;
            set { if (SetProperty(ref _progressScores, value, nameof(ProgressScores))) _defaults.Set(Keys.ProgressScores, value); }
        }

        public bool ShowTaskbarIcon
        {
            get => _showTaskbarIcon;
            set
            {
                if (!SetProperty(ref _showTaskbarIcon, value, nameof(ShowTaskbarIcon))) return;
                _defaults.Set(Keys.ShowTaskbarIcon, value);
                // Runs only after the new value is both in the field and persisted.
                NorneVik.Platform.TaskbarPresence.Apply();
            }
        }

        public BarAnchor BarAnchor
        {
            get => _barAnchor;
            // The anchor is persisted as its lowercase member name, which the constructor's
            // ignore-case parse reads back.
            set { if (SetProperty(ref _barAnchor, value, nameof(BarAnchor))) _defaults.Set(Keys.BarAnchor, value.ToString().ToLowerInvariant()); }
        }

        public System.DateTimeOffset? BarHiddenUntil
        {
            get => _barHiddenUntil;
            // Null clears the hide time, and a null value is also persisted.
            set { if (SetProperty(ref _barHiddenUntil, value, nameof(BarHiddenUntil))) _defaults.Set(Keys.BarHiddenUntil, value); }
        }

        public bool TrayHintShown
        {
            get => _trayHintShown;
            set { if (SetProperty(ref _trayHintShown, value, nameof(TrayHintShown))) _defaults.Set(Keys.TrayHintShown, value); }
        }

        /// <summary>
        /// This property has no cached field. Each read fetches the store and deserializes,
        /// returning null for a missing, empty or malformed value. Each write persists and raises
        /// the notification even when the shortcut is unchanged.
        /// </summary>
        public Shortcut CollisionNoticeDismissed
        {
            get
            {
                var raw = _defaults.GetString(Keys.CollisionNoticeDismissed);
                if (string.IsNullOrEmpty(raw)) return null;
                try { return JsonSerializer.Deserialize<Shortcut>(raw); } catch (JsonException) { return null; }
            }
            set
            {
                _defaults.Set(Keys.CollisionNoticeDismissed, value is null ? null : JsonSerializer.Serialize(value));
                Raise(nameof(CollisionNoticeDismissed));
            }
        }

        public bool LaunchAtLogin
        {
            get => _launchAtLogin;
            set
            {
                if (!SetProperty(ref _launchAtLogin, value, nameof(LaunchAtLogin))) return;
                _defaults.Set(Keys.LaunchAtLogin, value);
                // The platform setting is applied after the value is persisted, and only when it
                // actually changed.
                NorneVik.Platform.LaunchAtLogin.SetEnabled(value);
            }
        }

        /// <summary>Reset every synced setting (<see cref="SettingsSync"/>) to its shipped default.</summary>
        public void ResetSyncedToDefaults() => SettingsSync.Shared.ForgetAccount(() =>
        {
            // Each reset goes through the public setter only when the current value differs, so
            // unchanged settings neither write nor notify. Dictation is reset unless it already
            // holds exactly one trigger equal to the default. TrayHintShown, LaunchAtLogin,
            // FavouriteMicrophones and CollisionNoticeDismissed are not touched here.
            if (_dictation.Count != 1 || !_dictation[0].Equals(Shortcut.DefaultDictation)) Dictation = [Shortcut.DefaultDictation];
            if (_pasteAgain.Count > 0) PasteAgain = [];
            if (_handsFree.Count > 0) HandsFree = [];
            if (_polish.Count > 0) Polish = [];
            if (_promptTransform.Count > 0) PromptTransform = [];
            if (_nativize.Count > 0) Nativize = [];
            if (_toggleTranslate.Count > 0) ToggleTranslate = [];
            // Translate is cleared before PreferredLanguages is emptied below, so the languages
            // setter finds translate already off and does not switch it again.
            if (_translateEnabled) TranslateEnabled = false;
            if (_styles != WritingStyles.Standard) Styles = WritingStyles.Standard;
            if (_styleApps.Count > 0) StyleApps = new Dictionary<string, StyleCategory>();
            if (!_onboardingProfile.Equals(OnboardingProfile.Empty)) OnboardingProfile = OnboardingProfile.Empty;
            if (_preferredLanguages.Count > 0) PreferredLanguages = [];
            // KeepAudio is only ever set to true here, so a reset never triggers the audio discard
            // in that setter.
            if (!_keepAudio) KeepAudio = true;
            if (!_coaching) Coaching = true;
            if (_coachDisplay != CoachDisplay.Starter) CoachDisplay = CoachDisplay.Starter;
            if (!_progressScores) ProgressScores = true;
            if (_coachDwell != CoachDwell.Standard) CoachDwell = CoachDwell.Standard;
            if (!_contextAccuracy) ContextAccuracy = true;
            if (!_learnFromFixes) LearnFromFixes = true;
            if (_formatting != FormattingLevel.Light) Formatting = FormattingLevel.Light;
            if (_showTaskbarIcon) ShowTaskbarIcon = false;
            if (_barAnchor != BarAnchor.Center) BarAnchor = BarAnchor.Center;
            // Assigned without a check, but SetProperty still skips the write when the value is
            // already null.
            BarHiddenUntil = null;
            if (!_quietOtherAudio) QuietOtherAudio = true;
            if (!_showTips) ShowTips = true;
            if (!_pointerMic) PointerMic = true;
            if (!_tipLedger.Equals(TipLedger.Empty)) TipLedger = TipLedger.Empty;
        });

        /// <summary>Read a synced shortcut array from the sync store: absent → empty; null entries
        /// are dropped.</summary>
        IReadOnlyList<Shortcut> Read(string key) =>
            _defaults.Get<Shortcut[]>(key)?.Where(s => s is not null).Select(s => s).ToArray() ?? [];

        /// <summary>
        /// Persists an array copy of the list under the given key.
        /// </summary>
        void Write(IReadOnlyList<Shortcut> shortcuts, string key) => _defaults.Set(key, shortcuts.ToArray());

        /// <summary>
        /// These strings are the identifiers that persisted values live under. Changing one leaves
        /// values saved under the old name unread, and each constructor read falls back to its
        /// default.
        /// </summary>
        static class Keys
        {
            public const string Dictation = "shortcuts.dictation";
            public const string PasteAgain = "shortcuts.pasteAgain";
            public const string HandsFree = "shortcuts.handsFree";
            public const string KeepAudio = "history.keepAudio";
            public const string Coaching = "coaching.enabled";
            public const string CoachDisplay = "coaching.display";
            public const string ProgressScores = "progress.enabled";
            public const string CoachDwell = "coaching.dwell";
            public const string ContextAccuracy = "dictation.contextAccuracy";
            public const string LearnFromFixes = "dictionary.learnFromFixes";
            public const string PointerMic = "app.pointerMic";
            public const string Formatting = "formatting.enabled";
            public const string PreferredLanguages = "dictation.preferredLanguages";
            public const string ShowTaskbarIcon = "app.showDockIcon";
            public const string BarAnchor = "app.barAnchor";
            public const string BarHiddenUntil = "app.barHiddenUntil";
            public const string TrayHintShown = "app.menuBarHintShown";
            public const string CollisionNoticeDismissed = "shortcuts.collisionNoticeDismissed";
            public const string FavouriteMicrophones = "audio.favouriteMicrophones";
            public const string LaunchAtLogin = "app.launchAtLogin";
            public const string QuietOtherAudio = "audio.duckOtherAudio";
            public const string Polish = "shortcuts.polish";
            public const string PromptTransform = "shortcuts.prompt";
            public const string Nativize = "shortcuts.nativize";
            public const string ToggleTranslate = "shortcuts.toggleTranslate";
            public const string TranslateEnabled = "translate.enabled";
            public const string Styles = "style.picks";
            public const string StyleApps = "style.apps";
            public const string OnboardingProfile = "onboarding.profile";
            public const string ShowTips = "tips.enabled";
            public const string TipLedger = "tips.ledger";
        }
    }

}
