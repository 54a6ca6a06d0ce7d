using System.Text.Json.Serialization;

namespace NorneVik.Core;

/// <summary>
/// The skill corpus roll-up: its window, its carving dimensions and its category, item and
/// one-off counts.
/// </summary>
public sealed record SkillsList(
    [property: JsonPropertyName("windowDays")] int WindowDays,
    [property: JsonPropertyName("dimensions")] IReadOnlyList<SkillDimension> Dimensions,
    [property: JsonPropertyName("categoryCount")] int CategoryCount,
    [property: JsonPropertyName("itemCount")] int ItemCount,
    [property: JsonPropertyName("oneOffCount")] int OneOffCount)
{
    /// <summary>Every skill at every rollup depth -- category, item and one-off -- in corpus order.</summary>
    [JsonIgnore]
    public IEnumerable<SkillSummary> AllSkills =>
        Dimensions.SelectMany(d => d.Categories)
            .SelectMany(c => new[] { c.Skill }.Concat(c.Items).Concat(c.OneOffs));

    /// <summary>The corpus category/habit layer, every active category across the notebook in order.</summary>
    [JsonIgnore]
    public IReadOnlyList<SkillCategory> Habits =>
        Dimensions.SelectMany(d => d.Categories).ToArray();

    /// <summary>The items and one-offs of every category, in corpus order.</summary>
    [JsonIgnore]
    public IReadOnlyList<SkillSummary> Words =>
        Dimensions.SelectMany(d => d.Categories)
            .SelectMany(c => c.Items.Concat(c.OneOffs))
            .ToArray();

    /// <summary>Look up one category by the key of its head skill.</summary>
    public SkillCategory? Category(string key) =>
        Dimensions.SelectMany(d => d.Categories).FirstOrDefault(c => c.Skill.Key == key);
}

/// <summary>One carving axis: its corpus key, its short label, and its active categories.</summary>
public sealed record SkillDimension(
    [property: JsonPropertyName("dimension")] string Dimension,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("categories")] IReadOnlyList<SkillCategory> Categories);

/// <summary>One bucket on an axis: its head node, what it collects, its share, and its members.</summary>
public sealed record SkillCategory(
    [property: JsonPropertyName("skill")] SkillSummary Skill,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("weight")] double Weight,
    [property: JsonPropertyName("items")] IReadOnlyList<SkillSummary> Items,
    [property: JsonPropertyName("oneOffs")] IReadOnlyList<SkillSummary> OneOffs);
