namespace NorneVik.Core;

/// <summary>The label of a style chip: the category's title, if it has one, and the chosen style.</summary>
public sealed record StyleTag(string Text, StyleCategory Category)
{
    public static StyleTag For(StyleCategory category, StyleChoice choice) =>
        new(StyleInfo.TagTitle(category) is { } prefix ? $"{prefix} · {StyleInfo.TagTitle(choice)}" : StyleInfo.TagTitle(choice), category);
}
