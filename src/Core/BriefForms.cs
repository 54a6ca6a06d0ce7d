/*
 * Maps BriefForm values to and from their lowercase JSON strings, with WireValue writing them and
 * Parse reading a "form" property.
 */
namespace NorneVik.Core;

using System;
using System.Text.Json;

public static class BriefForms
{
    /// <summary>
    /// Any value other than Inline or Say writes as "swap".
    /// </summary>
    public static string WireValue(this BriefForm form) => form switch
    {
        BriefForm.Inline => "inline",
        BriefForm.Say => "say",
        _ => "swap",
    };

    /// <summary>
    /// A missing, non-string or unrecognised "form" yields null rather than a default form.
    /// </summary>
    public static BriefForm? Parse(JsonElement e)
        => e.TryGetProperty("form",out var f) && f.ValueKind == JsonValueKind.String
            ? f.GetString() switch
            {
                "inline" => BriefForm.Inline,
                "say" => BriefForm.Say,
                "swap" => BriefForm.Swap,
                _ => null,
            }
            : null;
}
