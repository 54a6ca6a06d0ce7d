using System.Text.Json;

namespace NorneVik.Core;

/// <summary>
/// Json with iOS's wire shapes: camelCase names, matching on both cases, omitted-if-nil. The one set of serializer option shapes every caller shares.
/// </summary>
public static class Json
{
    /// <summary>
    /// Shared by every caller; changing a setting here changes both the wire format and the keys
    /// read back from defaults.json.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Copies Options, so both sets always share naming and null handling.
    /// </summary>
    public static readonly JsonSerializerOptions PrettyOptions = new(Options) { WriteIndented = true };
}
