using System.Text.Json.Serialization;

namespace NorneVik.Core;

/// <summary>The result of one selection transform.</summary>
public sealed record TransformResult(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("clean")] bool Clean);
