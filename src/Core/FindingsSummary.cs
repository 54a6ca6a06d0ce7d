using System.Text.Json.Serialization;

namespace NorneVik.Core;

/// <summary>
/// The client mirror of the sync server's coaching findings: one account's
/// own mistake patterns over a recent window, grouped by dimension and
/// category.
/// </summary>
public sealed record FindingsSummary(
    [property: JsonPropertyName("windowDays")] int WindowDays,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("dictationsCoached")] int DictationsCoached,
    [property: JsonPropertyName("dimensions")] IReadOnlyList<DimensionFindings> Dimensions);

/// <summary>
/// One dimension of account findings with its count, the previous
/// window's count and its categories.
/// </summary>
public sealed record DimensionFindings(
    [property: JsonPropertyName("dimension")] string Dimension,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("previousCount")] int PreviousCount,
    [property: JsonPropertyName("categories")] IReadOnlyList<FindingCategory> Categories);

/// <summary>
/// One recurring mistake category with its label, description, count,
/// the previous window's count and worked examples.
/// </summary>
public sealed record FindingCategory(
    [property: JsonPropertyName("slug")] string Slug,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("previousCount")] int PreviousCount,
    [property: JsonPropertyName("examples")] IReadOnlyList<FindingExample> Examples);

/// <summary>
/// One worked example of a mistake: the text before and after, with an
/// optional headline, explanation and day.
/// </summary>
public sealed record FindingExample(
    [property: JsonPropertyName("before")] string Before,
    [property: JsonPropertyName("after")] string After,
    [property: JsonPropertyName("headline")] string? Headline,
    [property: JsonPropertyName("explanation")] string? Explanation,
    [property: JsonPropertyName("day")] string? Day);
