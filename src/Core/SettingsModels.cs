using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
namespace NorneVik.Core;

/// <summary>
/// This machine's synced build settings, as sent to and read from the
/// server. A null property is absent from the payload and leaves the local
/// value untouched on <see cref="Apply"/>. Serialized through
/// <see cref="SettingsSnapshotConverter"/>.
/// </summary>
[JsonConverter(typeof(SettingsSnapshotConverter))]
public sealed class SettingsSnapshot
{
    public IReadOnlyList<Shortcut>? Dictation { get; set; }
    public IReadOnlyList<Shortcut>? PasteAgain { get; set; }
    public IReadOnlyList<Shortcut>? HandsFree { get; set; }
    public IReadOnlyList<Shortcut>? Polish { get; set; }
    public IReadOnlyList<Shortcut>? PromptTransform { get; set; }
    public IReadOnlyList<Shortcut>? Nativize { get; set; }
    public IReadOnlyList<Shortcut>? ToggleTranslate { get; set; }
    public bool? TranslateEnabled { get; set; }
    public WritingStyles? Styles { get; set; }

    /// <summary>Per-app writing overlays (stable wire value → category). Null =
    /// this account does not carry the key.</summary>
    public IReadOnlyDictionary<string, StyleCategory>? StyleApps { get; set; }

    public OnboardingProfile? OnboardingProfile { get; set; }
    public CoachDisplay? CoachDisplay { get; set; }
    public CoachDwell? CoachDwell { get; set; }
    public bool? DuckOtherAudio { get; set; }

    public bool? ShowDockIcon { get; set; }
    public BarAnchor? BarAnchor { get; set; }
    public bool? LearnFromFixes { get; set; }
    public bool? ShowTips { get; set; }
    public TipLedger? TipLedger { get; set; }
    public bool? PointerMic { get; set; }

    public SettingsSnapshot()
    {
    }

    public SettingsSnapshot(Settings settings)
    {
        Dictation = settings.Dictation;
        PasteAgain = settings.PasteAgain;
        HandsFree = settings.HandsFree;
        Polish = settings.Polish;
        PromptTransform = settings.PromptTransform;
        Nativize = settings.Nativize;
        ToggleTranslate = settings.ToggleTranslate;
        TranslateEnabled = settings.TranslateEnabled;
        Styles = settings.Styles;
        StyleApps = settings.StyleApps;
        OnboardingProfile = settings.OnboardingProfile;
        CoachDisplay = settings.CoachDisplay;
        CoachDwell = settings.CoachDwell;
        // The snapshot and wire names differ from the Settings names here and for the taskbar
        // icon; the mapping must match in Apply.
        DuckOtherAudio = settings.QuietOtherAudio;
        ShowDockIcon = settings.ShowTaskbarIcon;
        BarAnchor = settings.BarAnchor;
        LearnFromFixes = settings.LearnFromFixes;
        ShowTips = settings.ShowTips;
        TipLedger = settings.TipLedger;
        PointerMic = settings.PointerMic;
    }

    /// <summary>
    /// Merges this snapshot into <paramref name="settings"/> — every key
    /// present here overrides the local value when it differs; absent keys
    /// leave the local settings untouched.
    /// </summary>
    public void Apply(Settings settings)
    {
        // Lists: a present list overrides only when its content actually
        // differs (<see cref="Shortcut"/> equality), so an unchanged list
        // raises no change. An explicit empty list syncs too, except for
        // dictation, which is only adopted when it holds a shortcut.
        if (Dictation is { Count: > 0 } dictation
            && !settings.Dictation.SequenceEqual(dictation))
            settings.Dictation = dictation;
        // An empty list passes this check and clears the local shortcuts; only dictation needs at
        // least one entry.
        if (PasteAgain is { } again && !settings.PasteAgain.SequenceEqual(again))
            settings.PasteAgain = again;
        if (HandsFree is { } handsFree && !settings.HandsFree.SequenceEqual(handsFree))
            settings.HandsFree = handsFree;
        if (Polish is { } polish && !settings.Polish.SequenceEqual(polish))
            settings.Polish = polish;
        if (PromptTransform is { } prompt && !settings.PromptTransform.SequenceEqual(prompt))
            settings.PromptTransform = prompt;
        if (Nativize is { } nativize && !settings.Nativize.SequenceEqual(nativize))
            settings.Nativize = nativize;
        if (ToggleTranslate is { } toggle && !settings.ToggleTranslate.SequenceEqual(toggle))
            settings.ToggleTranslate = toggle;
        if (TranslateEnabled is { } xlate && settings.TranslateEnabled != xlate)
            settings.TranslateEnabled = xlate;
        // Styles: the WHOLE SUB-DOCUMENT under its own key — replaces locals.
        // A present but undecodable sub-document reads as absent (the lenient
        // reader's contract), so this branch never installs null.
        if (Styles is { } styles && settings.Styles != styles)
            settings.Styles = styles;
        // Compared with Settings.SameStyleApps rather than reference equality, so an equal map
        // read back from JSON raises no change.
        if (StyleApps is { } styleApps && !Settings.SameStyleApps(settings.StyleApps, styleApps))
            settings.StyleApps = styleApps;
        if (OnboardingProfile is { } profile && !settings.OnboardingProfile.Equals(profile))
            settings.OnboardingProfile = profile;
        if (CoachDisplay is { } display && settings.CoachDisplay != display)
            settings.CoachDisplay = display;
        if (CoachDwell is { } dwell && settings.CoachDwell != dwell)
            settings.CoachDwell = dwell;
        if (DuckOtherAudio is { } duck && settings.QuietOtherAudio != duck)
            settings.QuietOtherAudio = duck;
        if (ShowDockIcon is { } dockIcon && settings.ShowTaskbarIcon != dockIcon)
            settings.ShowTaskbarIcon = dockIcon;
        if (BarAnchor is { } anchor && settings.BarAnchor != anchor)
            settings.BarAnchor = anchor;
        if (LearnFromFixes is { } learn && settings.LearnFromFixes != learn)
            settings.LearnFromFixes = learn;
        if (ShowTips is { } showTips && settings.ShowTips != showTips)
            settings.ShowTips = showTips;
        if (TipLedger is { } ledger && !settings.TipLedger.Equals(ledger))
            settings.TipLedger = ledger;
        if (PointerMic is { } pointerMic && settings.PointerMic != pointerMic)
            settings.PointerMic = pointerMic;
    }
}

/// <summary>
/// Per-value-leniency serialization for <see cref="SettingsSnapshot"/>.
/// Deserializes the whole snapshot object, but a CORRUPT VALUE under a known
/// property reads back as ABSENT rather than failing the whole read — a
/// hand-edited scope value under one corrupt field falls back to defaults
/// for that ONE field. Unknown enum raw values (of <see cref="BarAnchor"/>,
/// <see cref="CoachDisplay"/>, or <see cref="CoachDwell"/>) and unknown
/// <c>styleApps</c> category ids are dropped likewise. Malformed JSON throws;
/// a non-object root reads as an empty snapshot. Serialization writes only
/// the present properties, camelCase, with <c>styleApps</c> keys in ordinal
/// order.
/// </summary>
public sealed class SettingsSnapshotConverter : JsonConverter<SettingsSnapshot>
{
    public override SettingsSnapshot Read(
        ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        // Malformed JSON throws out of the whole Read; a non-object root
        // yields an empty snapshot.
        var parsed = JsonNode.Parse(ref reader);
        // Every property starts null (absent), so any key the reader skips leaves the local value
        // alone on Apply.
        var snapshot = new SettingsSnapshot();
        if (parsed is not JsonObject obj)
        {
            return snapshot;
        }

        // Read as arrays, which satisfy the IReadOnlyList properties; a corrupt list becomes
        // absent, not empty, so it never clears local shortcuts.
        snapshot.Dictation = Lenient<Shortcut[]>(obj, "dictation");
        snapshot.PasteAgain = Lenient<Shortcut[]>(obj, "pasteAgain");
        snapshot.HandsFree = Lenient<Shortcut[]>(obj, "handsFree");
        snapshot.Polish = Lenient<Shortcut[]>(obj, "polish");
        snapshot.PromptTransform = Lenient<Shortcut[]>(obj, "promptTransform");
        snapshot.Nativize = Lenient<Shortcut[]>(obj, "nativize");
        snapshot.ToggleTranslate = Lenient<Shortcut[]>(obj, "toggleTranslate");
        snapshot.TranslateEnabled = Lenient<bool?>(obj, "translateEnabled");
        snapshot.Styles = Lenient<WritingStyles?>(obj, "styles");
        snapshot.StyleApps = LenientStyleApps(obj);
        snapshot.OnboardingProfile = Lenient<OnboardingProfile?>(obj, "onboardingProfile");
        snapshot.CoachDisplay = LenientEnum(obj, "coachDisplay", CoachDisplayInfo.Parse);
        snapshot.CoachDwell = LenientEnum(obj, "coachDwell", CoachDwellInfo.Parse);
        snapshot.DuckOtherAudio = Lenient<bool?>(obj, "duckOtherAudio");
        snapshot.ShowDockIcon = Lenient<bool?>(obj, "showDockIcon");
        // TryParse also accepts numeric strings such as "7", so IsDefined is needed to reject
        // numbers that name no member; a missing or non-string value falls through to null.
        snapshot.BarAnchor = Enum.TryParse<BarAnchor>(
            Lenient<string?>(obj, "barAnchor"),
            ignoreCase: true,
            out var anchor)
            && Enum.IsDefined(anchor)
                ? anchor
                : null;
        snapshot.LearnFromFixes = Lenient<bool?>(obj, "learnFromFixes");
        snapshot.ShowTips = Lenient<bool?>(obj, "showTips");
        snapshot.PointerMic = Lenient<bool?>(obj, "pointerMic");
        snapshot.TipLedger = Lenient<TipLedger?>(obj, "tipLedger");
        return snapshot;
    }

    /// <summary>Per-VALUE leniency for the overlay map: a category value as
    /// a raw id; an unknown category id is dropped (the overlay keys on
    /// stable wire values). An absent <c>styleApps</c> key reads back as
    /// ABSENT (null).</summary>
    private static IReadOnlyDictionary<string, StyleCategory>? LenientStyleApps(JsonObject obj)
    {
        // A styleApps value that is not an object is read the same as an absent key.
        if (!obj.TryGetPropertyValue("styleApps", out var node) || node is not JsonObject apps)
        {
            return null;
        }

        // The map is returned even if every entry was dropped; an empty but present map still
        // replaces the local overlays on Apply.
        var map = new Dictionary<string, StyleCategory>();
        foreach (var (exe, v) in apps)
        {
            try
            {
                // GetValue throws for a number or an object; that entry alone is skipped and the
                // rest of the map survives.
                if (StyleInfo.ParseCategory(v?.GetValue<string?>()) is { } category)
                {
                    map[exe] = category;
                }
            }
            catch (Exception) // a non-string category value — dropped
            {
            }
        }

        return map;
    }

    /// <summary>Per-VALUE decode — a corrupt value reads back as absent rather
    /// than throwing. Covers the nested sub-documents (`styles` /
    /// `onboardingProfile` / `tipLedger`) as well as plain values, so the
    /// read never dies on a malformed nested value.</summary>
    ///
    /// <remarks>
    /// <see cref="JsonException"/> for a malformed typed value;
    /// <see cref="InvalidOperationException"/> for an unreadable raw payload.
    /// Anything else propagates.
    /// </remarks>
    private static T? Lenient<T>(JsonObject obj, string key)
    {
        try
        {
            // An explicit JSON null is treated like a missing key and gives default.
            return obj.TryGetPropertyValue(key, out var node) && node is not null
                ? JsonSerializer.Deserialize<T?>(node, Json.Options)
                : default;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return default;
        }
    }

    /// <summary>Enum reader: a missing, non-string or undecodable value reads
    /// back as absent rather than throwing.</summary>
    private static T? LenientEnum<T>(JsonObject obj, string key, Func<string, T?> parse)
        where T : struct =>
        obj.TryGetPropertyValue(key, out var node) && node is not null
            ? TryParse(() => parse(node.GetValue<string>()))
            : null;

    /// <summary>Runs a parse so that any failure reads back as nil, not a
    /// thrown read.</summary>
    private static T? TryParse<T>(Func<T?> parse)
        where T : struct
    {
        try
        {
            return parse();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public override void Write(
        Utf8JsonWriter writer, SettingsSnapshot v, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        WriteIf(writer, "dictation", v.Dictation, options);
        WriteIf(writer, "pasteAgain", v.PasteAgain, options);
        WriteIf(writer, "handsFree", v.HandsFree, options);
        WriteIf(writer, "polish", v.Polish, options);
        WriteIf(writer, "promptTransform", v.PromptTransform, options);
        WriteIf(writer, "nativize", v.Nativize, options);
        WriteIf(writer, "toggleTranslate", v.ToggleTranslate, options);
        if (v.TranslateEnabled is { } xlate)
        {
            writer.WriteBoolean("translateEnabled", xlate);
        }

        if (v.Styles is { } styles)
        {
            writer.WritePropertyName("styles");
            JsonSerializer.Serialize(writer, styles, options);
        }

        if (v.StyleApps is { } styleApps)
        {
            writer.WritePropertyName("styleApps");
            writer.WriteStartObject();
            // Ordinal order makes the output the same regardless of dictionary order, so the JSON
            // comparison done during the account retry does not report a change when nothing
            // changed.
            foreach (var (exe, category) in styleApps.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                writer.WriteString(exe, StyleInfo.WireValue(category));
            }

            writer.WriteEndObject();
        }

        if (v.OnboardingProfile is { } profile)
        {
            writer.WritePropertyName("onboardingProfile");
            JsonSerializer.Serialize(writer, profile, options);
        }

        if (v.CoachDisplay is { } display)
        {
            writer.WriteString("coachDisplay", CoachDisplayInfo.WireValue(display));
        }

        if (v.CoachDwell is { } dwell)
        {
            writer.WriteString("coachDwell", CoachDwellInfo.WireValue(dwell));
        }

        if (v.DuckOtherAudio is { } duck)
        {
            writer.WriteBoolean("duckOtherAudio", duck);
        }

        if (v.ShowDockIcon is { } dockIcon)
        {
            writer.WriteBoolean("showDockIcon", dockIcon);
        }

        if (v.BarAnchor is { } anchor)
        {
            // Written lower-case; Read parses with ignoreCase, so the round trip still matches.
            writer.WriteString("barAnchor", anchor.ToString().ToLowerInvariant());
        }

        if (v.LearnFromFixes is { } learn)
        {
            writer.WriteBoolean("learnFromFixes", learn);
        }

        if (v.ShowTips is { } showTips)
        {
            writer.WriteBoolean("showTips", showTips);
        }

        if (v.PointerMic is { } pointerMic)
        {
            writer.WriteBoolean("pointerMic", pointerMic);
        }

        if (v.TipLedger is { } ledger)
        {
            writer.WritePropertyName("tipLedger");
            JsonSerializer.Serialize(writer, ledger, options);
        }

        writer.WriteEndObject();
    }

    private static void WriteIf<T>(
        Utf8JsonWriter writer, string name, IReadOnlyList<T>? value, JsonSerializerOptions options)
    {
        // A null list is left out of the payload, while an empty list is written as [], which
        // other devices apply.
        if (value is null)
        {
            return;
        }

        writer.WritePropertyName(name);
        JsonSerializer.Serialize(writer, value, options);
    }
}
