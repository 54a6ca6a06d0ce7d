using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorneVik.Core;

// The preference enums' own literals and localized words, with the two "the default" extensions.

/// <summary>The display's literal: the shared preference contract's own values.</summary>
public static class CoachDisplayInfo
{
    /// <summary>
    /// The standard both this list and the stage's own reduce read (`Coach/swift-reference/Capabilities+Product.swift`
    /// <c>standardDisplay</c>), one named home so the two cannot drift.
    /// </summary>
    public const CoachDisplay Standard = CoachDisplay.Starter;

    /// <summary>Every display, in picker order.</summary>
    public static readonly CoachDisplay[] All = { CoachDisplay.Starter, CoachDisplay.Full };

    /// <summary>The display's cross-device preference-contract literal.</summary>
    public static string WireValue(this CoachDisplay d) =>
        d == CoachDisplay.Full ? "full" : "starter";

    /// <summary>The literal back to the display, or null for anything unrecognized.</summary>
    public static CoachDisplay? Parse(string? raw) => raw switch
    {
        "starter" => CoachDisplay.Starter,
        "full" => CoachDisplay.Full,
        _ => null,
    };

    /// <summary>The display's settings label.</summary>
    public static string Title(this CoachDisplay d) =>
        d == CoachDisplay.Full ? L.T("coach.display.full") : L.T("coach.display.starter");

    /// <summary>Which reader each display is: the subtitle under the display picker.</summary>
    public static string Blurb(this CoachDisplay d) =>
        d == CoachDisplay.Full ? L.T("coach.display.full.blurb") : L.T("coach.display.starter.blurb");
}

/// <summary>The dwell's literal, localized word, and the seconds it resolves to.</summary>
public static class CoachDwellInfo
{
    /// <summary>What a fresh install inherits while no dwell field has ever been written.</summary>
    public const CoachDwell StandardDefault = CoachDwell.Standard;

    /// <summary>Every dwell, briefest first.</summary>
    public static readonly CoachDwell[] All = { CoachDwell.Brief, CoachDwell.Standard, CoachDwell.Long };

    /// <summary>The dwell's cross-device preference-contract literal.</summary>
    public static string WireValue(this CoachDwell d) => d switch
    {
        CoachDwell.Brief => "brief",
        CoachDwell.Long => "long",
        _ => "standard",
    };

    /// <summary>The literal back to the dwell, or null for anything unrecognized.</summary>
    public static CoachDwell? Parse(string? raw) => raw switch
    {
        "brief" => CoachDwell.Brief,
        "standard" => CoachDwell.Standard,
        "long" => CoachDwell.Long,
        _ => null,
    };

    /// <summary>How long each beat holds on screen, the full-display standard 20 s.</summary>
    public static double Seconds(this CoachDwell dwell, CoachDisplay display) => dwell switch
    {
        CoachDwell.Brief => display == CoachDisplay.Starter ? 5 : 10,
        CoachDwell.Standard => display == CoachDisplay.Starter ? 10 : 20,
        CoachDwell.Long => display == CoachDisplay.Starter ? 20 : 40,
        _ => 40,
    };

    /// <summary>The preference's settings label.</summary>
    public static string Title(this CoachDwell d) => d switch
    {
        CoachDwell.Brief => L.T("coach.dwell.brief"),
        CoachDwell.Long => L.T("coach.dwell.long"),
        _ => L.T("coach.dwell.standard"),
    };

    /// <summary>What each setting means against THIS display's readings, the beat seconds written directly.</summary>
    public static string Blurb(this CoachDwell d, CoachDisplay display)
    {
        // Truncated to whole seconds for the blurb; every value Seconds yields is already whole.
        var s = (int)d.Seconds(display);
        return d switch
        {
            CoachDwell.Brief => L.T("coach.dwell.brief.blurb %lld", s),
            CoachDwell.Long => L.T("coach.dwell.long.blurb %lld", s),
            _ => L.T("coach.dwell.standard.blurb %lld", s),
        };
    }
}

/// <summary>The display preference serialized as its string (the same shape as every other enum field).</summary>
public sealed class CoachDisplayConverter : JsonConverter<CoachDisplay>
{
    /// <summary>
    /// A non-string token or an unknown literal reads as Starter, rather than failing the whole
    /// document.
    /// </summary>
    public override CoachDisplay Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
        CoachDisplayInfo.Parse(r.TokenType == JsonTokenType.String ? r.GetString() : null) ?? CoachDisplay.Starter;

    public override void Write(Utf8JsonWriter w, CoachDisplay v, JsonSerializerOptions o) =>
        w.WriteStringValue(v.WireValue());
}

/// <summary>The dwell preference serialized as its string, an unknown one reading as standard.</summary>
public sealed class CoachDwellConverter : JsonConverter<CoachDwell>
{
    /// <summary>
    /// An unknown or non-string dwell reads as Standard, matching the fresh-install default.
    /// </summary>
    public override CoachDwell Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
        CoachDwellInfo.Parse(r.TokenType == JsonTokenType.String ? r.GetString() : null) ?? CoachDwell.Standard;

    public override void Write(Utf8JsonWriter w, CoachDwell v, JsonSerializerOptions o) =>
        w.WriteStringValue(v.WireValue());
}
