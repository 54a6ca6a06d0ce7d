using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace NorneVik.Core;

/// <summary>
/// The account's settings for transport: a partial snapshot — a projection of <see cref="Settings"/> that
/// carries only what the user has decided. Each field is independently absent or present: absent means "this
/// device keeps what it has", present is "apply this".
///
/// <para>Adoption is this type's <see cref="Apply"/> — a union, so a device only ever gains the decisions a
/// snapshot holds.</para>
/// </summary>
[JsonConverter(typeof(AccountSettingsSnapshotConverter))]
public sealed class AccountSettingsSnapshot
{
    /// <summary>
    /// A fresh snapshot of the present decisions — the push side.
    /// </summary>
    public AccountSettingsSnapshot(Settings settings)
    {
        PreferredLanguages = settings.PreferredLanguages;
        Coaching = settings.Coaching;
        Formatting = settings.Formatting;
        ProgressScores = settings.ProgressScores;
        KeepAudio = settings.KeepAudio;
        ContextAccuracy = settings.ContextAccuracy;
    }

    /// <summary>An empty snapshot — the floor a decoded snapshot starts from.</summary>
    public AccountSettingsSnapshot()
    {
    }

    /// <summary>
    /// The union on the pull side: this snapshot's <i>present</i> decisions become the local machine's,
    /// overwriting the key each one names and touching no key it does not. A value that already matches is not
    /// set again, so a pull that finds nothing new writes nothing.
    /// </summary>
    public void Apply(Settings settings)
    {
        // Lists are compared by content, since the incoming array is never the same instance as
        // the stored one.
        if (PreferredLanguages is { } languages &&
            !settings.PreferredLanguages.SequenceEqual(languages))
            settings.PreferredLanguages = languages;
        if (Coaching is { } coaching && settings.Coaching != coaching) settings.Coaching = coaching;
        if (Formatting is { } formatting && settings.Formatting != formatting) settings.Formatting = formatting;
        if (ProgressScores is { } scores && settings.ProgressScores != scores) settings.ProgressScores = scores;
        if (KeepAudio is { } keep && settings.KeepAudio != keep) settings.KeepAudio = keep;
        if (ContextAccuracy is { } context && settings.ContextAccuracy != context) settings.ContextAccuracy = context;
    }

    /// <summary>The preferred language tags, or <c>null</c> when absent.</summary>
    public IReadOnlyList<string>? PreferredLanguages { get; set; }

    public bool? Coaching { get; set; }
    public FormattingLevel? Formatting { get; set; }
    public bool? ProgressScores { get; set; }
    public bool? KeepAudio { get; set; }
    public bool? ContextAccuracy { get; set; }
}

/// <summary>
/// Reads each field leniently and omits what it cannot place: what this build cannot interpret is <i>absent</i>
/// in the snapshot rather than wrong — so the <see cref="AccountSettingsSnapshot.Apply"/> side desires nothing
/// for a key that came apart in transit.
/// </summary>
public sealed class AccountSettingsSnapshotConverter : JsonConverter<AccountSettingsSnapshot>
{
    public override AccountSettingsSnapshot Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        // The whole value is read as a node first, so a malformed field can be dropped on its own
        // without leaving the reader in the middle of a token.
        var node = JsonNode.Parse(ref reader);
        var snapshot = new AccountSettingsSnapshot();
        // A non-object value, JSON null included, decodes to an empty snapshot that changes
        // nothing when applied.
        if (node is not JsonObject obj) return snapshot;

        snapshot.PreferredLanguages = Lenient<string[]>(obj, "preferredLanguages");
        snapshot.Coaching = Lenient<bool?>(obj, "coaching");
        snapshot.Formatting = LenientFormatting(obj);
        snapshot.ProgressScores = Lenient<bool?>(obj, "progressScores");
        snapshot.KeepAudio = Lenient<bool?>(obj, "keepAudio");
        snapshot.ContextAccuracy = Lenient<bool?>(obj, "contextAccuracy");
        return snapshot;
    }

    /// <summary>A key that decodes cleanly, or counts as absent.</summary>
    private static T? Lenient<T>(JsonObject obj, string key)
    {
        try
        {
            // An explicit JSON null is treated the same as a missing key, so neither can clear a
            // setting.
            return obj.TryGetPropertyValue(key, out var node) && node is not null
                ? node.Deserialize<T>(Json.Options)
                : default;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return default;
        }
    }

    /// <summary>A formatting level this build cannot read counts as absent.</summary>
    private static FormattingLevel? LenientFormatting(JsonObject obj)
    {
        if (!obj.TryGetPropertyValue("formatting", out var node) || node is null) return null;
        // Any failure here counts as absent: a non-string node, or a level this build does not
        // know.
        try { return FormattingLevelInfo.Parse(node.GetValue<string>()); }
        catch (Exception) { return null; }
    }

    public override void Write(Utf8JsonWriter writer, AccountSettingsSnapshot value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Null fields are not written at all, so every absent field survives a round trip as
        // absent rather than as an explicit null.
        if (value.PreferredLanguages is { } languages)
        {
            writer.WritePropertyName("preferredLanguages");
            JsonSerializer.Serialize(writer, languages, options);
        }
        if (value.Coaching is { } coaching) writer.WriteBoolean("coaching", coaching);
        if (value.Formatting is { } formatting) writer.WriteString("formatting", FormattingLevelInfo.WireValue(formatting));
        if (value.ProgressScores is { } scores) writer.WriteBoolean("progressScores", scores);
        if (value.KeepAudio is { } keep) writer.WriteBoolean("keepAudio", keep);
        if (value.ContextAccuracy is { } context) writer.WriteBoolean("contextAccuracy", context);
        writer.WriteEndObject();
    }
}
