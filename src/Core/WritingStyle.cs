/*
 * Maps style categories and choices to the wire words, localized titles and sample texts the
 * settings use, and stores one choice per category with JSON reading and writing. A stored choice
 * is not trusted on its own: the indexer and With check it against the set a category offers
 * (StyleInfo.Choices) and fall back to that category's default. The object converter reads each
 * category's key separately, so one bad value costs only that category. Categories themselves are
 * written as wire words by their own converter, which refuses unknown words instead of falling
 * back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorneVik.Core;

/// <summary>
/// How a category is written.  Which choices a category offers is
/// <see cref="StyleInfo.Choices"/>.
/// </summary>
public enum StyleChoice
{
    Formal,
    Casual,
    VeryCasual,
    Excited,
    /// <summary>
    /// Only Email offers this choice, and it is the fallback arm in the choice switches below, so a
    /// choice value with no arm of its own would write as "as-spoken" and use the as-spoken texts.
    /// </summary>
    AsSpoken,
}

/// <summary>
/// Stable names, titles and examples for the categories and the choices offered for them.
/// </summary>
public static class StyleInfo
{
    /// <summary>
    /// Lists four categories in this fixed order.
    /// </summary>
    public static readonly StyleCategory[] Categories =
        [StyleCategory.Personal, StyleCategory.Work, StyleCategory.Email, StyleCategory.Other];

    /// <summary>
    /// Any category value without its own arm writes as "other".
    /// </summary>
    public static string WireValue(this StyleCategory category) => category switch
    {
        StyleCategory.Personal => "personal",
        StyleCategory.Work => "work",
        StyleCategory.Email => "email",
        _ => "other",
    };

    /// <summary>
    /// Matching is exact and case-sensitive: "Work", null or an unknown word all give null, so
    /// callers choose the fallback. It reverses WireValue for the four listed categories.
    /// </summary>
    public static StyleCategory? ParseCategory(string? raw) => raw switch
    {
        "personal" => StyleCategory.Personal,
        "work" => StyleCategory.Work,
        "email" => StyleCategory.Email,
        "other" => StyleCategory.Other,
        _ => null,
    };

    /// <summary>The category's own name.</summary>
    public static string Title(this StyleCategory category) => category switch
    {
        StyleCategory.Personal => L.T("style.category.personal"),
        StyleCategory.Work => L.T("style.category.work"),
        StyleCategory.Email => L.T("style.category.email"),
        _ => L.T("style.category.other"),
    };

    /// <summary>
    /// The choices a category offers, in the order the menu lists them.
    /// </summary>
    public static IReadOnlyList<StyleChoice> Choices(this StyleCategory category) => category switch
    {
        StyleCategory.Personal => [StyleChoice.Formal, StyleChoice.Casual, StyleChoice.VeryCasual],
        StyleCategory.Email => [StyleChoice.Formal, StyleChoice.Casual, StyleChoice.AsSpoken],
        _ => [StyleChoice.Formal, StyleChoice.Casual, StyleChoice.Excited],
    };

    /// <summary>Personal starts casual; every other category starts formal.</summary>
    public static StyleChoice DefaultChoice(this StyleCategory category) =>
        category == StyleCategory.Personal ? StyleChoice.Casual : StyleChoice.Formal;

    /// <summary>
    /// Wire words are lower case with hyphens; ParseChoice below must accept the same spellings for
    /// a round trip to hold.
    /// </summary>
    public static string WireValue(this StyleChoice choice) => choice switch
    {
        StyleChoice.Formal => "formal",
        StyleChoice.Casual => "casual",
        StyleChoice.VeryCasual => "very-casual",
        StyleChoice.Excited => "excited",
        _ => "as-spoken",
    };

    /// <summary>
    /// Case-sensitive like ParseCategory; "very_casual" or "Formal" give null.
    /// </summary>
    public static StyleChoice? ParseChoice(string? raw) => raw switch
    {
        "formal" => StyleChoice.Formal,
        "casual" => StyleChoice.Casual,
        "very-casual" => StyleChoice.VeryCasual,
        "excited" => StyleChoice.Excited,
        "as-spoken" => StyleChoice.AsSpoken,
        _ => null,
    };

    /// <summary>
    /// Titles are looked up by key, and the keys use camel case ("veryCasual") where the wire words
    /// use hyphens, so the two sets of strings are kept in step by hand.
    /// </summary>
    public static string Title(this StyleChoice choice) => choice switch
    {
        StyleChoice.Formal => L.T("style.choice.formal"),
        StyleChoice.Casual => L.T("style.choice.casual"),
        StyleChoice.VeryCasual => L.T("style.choice.veryCasual"),
        StyleChoice.Excited => L.T("style.choice.excited"),
        _ => L.T("style.choice.asSpoken"),
    };

    /// <summary>
    /// The short tag shown for a category; none for <see cref="StyleCategory.Other"/>.
    /// </summary>
    public static string? TagTitle(this StyleCategory category) => category switch
    {
        StyleCategory.Personal => L.T("style.tag.personal"),
        StyleCategory.Work => L.T("style.tag.work"),
        StyleCategory.Email => L.T("style.tag.email"),
        _ => null,
    };

    /// <summary>
    /// Unlike the category tag, every choice has a tag, so this never returns null.
    /// </summary>
    public static string TagTitle(this StyleChoice choice) => choice switch
    {
        StyleChoice.Formal => L.T("style.tag.formal"),
        StyleChoice.Casual => L.T("style.tag.casual"),
        StyleChoice.VeryCasual => L.T("style.tag.veryCasual"),
        StyleChoice.Excited => L.T("style.tag.excited"),
        _ => L.T("style.tag.asSpoken"),
    };

    /// <summary>
    /// The one line under a radio item — what the setting changes.  Email has its own wording
    /// for Formal and Casual.
    /// </summary>
    public static string Detail(this StyleChoice choice, StyleCategory category) => (category, choice) switch
    {
        (StyleCategory.Email, StyleChoice.Formal) => L.T("style.choice.formal.email"),
        (StyleCategory.Email, StyleChoice.Casual) => L.T("style.choice.casual.email"),
        (_, StyleChoice.Formal) => L.T("style.choice.formal.detail"),
        (_, StyleChoice.Casual) => L.T("style.choice.casual.detail"),
        (_, StyleChoice.VeryCasual) => L.T("style.choice.veryCasual.detail"),
        (_, StyleChoice.Excited) => L.T("style.choice.excited.detail"),
        _ => L.T("style.choice.asSpoken.detail"),
    };

    /// <summary>
    /// A sample dictation as this setting writes it, with the runs to show in bold.
    /// </summary>
    public static (string Example, IReadOnlyList<string> Bold) Example(
        this StyleChoice choice, StyleCategory category, string signer) =>
        (category, choice) switch
        {
            (StyleCategory.Personal, StyleChoice.Formal) =>
                ("Hey, are you free for lunch tomorrow? Let’s do 12 if that works for you.", Array.Empty<string>()),
            (StyleCategory.Personal, StyleChoice.Casual) =>
                (
                    "Hey are you free for lunch tomorrow? Let’s do 12 if that works for you",
                    new[] { "Hey ", "for you" }
                ),
            (StyleCategory.Personal, _) =>
                (
                    "hey are you free for lunch tomorrow? let’s do 12 if that works for you",
                    new[] { "hey ", "let’s", "for you" }
                ),
            (StyleCategory.Work, StyleChoice.Formal) =>
                ("The importer is done. I need a review on the schema change before noon.", Array.Empty<string>()),
            (StyleCategory.Work, StyleChoice.Casual) =>
                (
                    "Importer is done, need a review on the schema change before noon",
                    new[] { "Importer is done,", "before noon" }
                ),
            (StyleCategory.Work, _) =>
                (
                    "Importer is done! Need a review on the schema change before noon!",
                    new[] { "done!", "noon!" }
                ),
            (StyleCategory.Email, StyleChoice.Formal) =>
                (
                    "Hi Dana,\n\nCould you send the signed copy when you get a chance?\n\nBest,\n" + signer,
                    Array.Empty<string>()
                ),
            (StyleCategory.Email, StyleChoice.Casual) =>
                (
                    "Hi Dana, could you send the signed copy when you get a chance? Thanks!",
                    new[] { "Dana,", "Thanks!" }
                ),
            (StyleCategory.Email, _) =>
                (
                    "could you send the signed copy when you get a chance",
                    new[] { "could", "a chance" }
                ),
            (_, StyleChoice.Formal) =>
                (
                    "So far, I am enjoying the new workout routine. I am excited for tomorrow’s workout, especially after a full night of rest.",
                    Array.Empty<string>()
                ),
            (_, StyleChoice.Casual) =>
                (
                    "So far I am enjoying the new workout routine. I am excited for tomorrow’s workout especially after a full night of rest",
                    new[] { "So far I", "workout especially", "of rest" }
                ),
            _ =>
                (
                    "So far, I am enjoying the new workout routine! I am excited for tomorrow’s workout, especially after a full night of rest!",
                    new[] { "routine!", "rest!" }
                ),
        };
}

/// <summary>
/// The writing style the person chose, one setting per category.
/// </summary>
[JsonConverter(typeof(WritingStylesJsonConverter))]
public sealed record WritingStyles(
    StyleChoice Personal,
    StyleChoice Work,
    StyleChoice Email,
    StyleChoice Other) : IEquatable<WritingStyles>
{
    /// <summary>Every category at its default choice.</summary>
    public static readonly WritingStyles Standard = new(
        StyleInfo.DefaultChoice(StyleCategory.Personal),
        StyleInfo.DefaultChoice(StyleCategory.Work),
        StyleInfo.DefaultChoice(StyleCategory.Email),
        StyleInfo.DefaultChoice(StyleCategory.Other)
    );

    /// <summary>
    /// Gives the effective choice, not the stored one. Example: a record holding Personal = Excited
    /// gives Casual here, because Personal offers only Formal, Casual and VeryCasual, and Casual is
    /// its default.
    /// </summary>
    public StyleChoice this[StyleCategory category]
    {
        get
        {
            var chosen = category switch
            {
                StyleCategory.Personal => Personal,
                StyleCategory.Work => Work,
                StyleCategory.Email => Email,
                _ => Other,
            };

            // The offered set is what to trust, never the stored value.
            return StyleInfo.Choices(category).Contains(chosen) ? chosen : StyleInfo.DefaultChoice(category);
        }
    }

    /// <summary>
    /// Leaves the record unchanged when the choice is not offered: With(Personal, Excited) returns
    /// this same instance, so a stored value that fails the indexer's check can only come from the
    /// constructor or from JSON.
    /// </summary>
    public WritingStyles With(StyleCategory category, StyleChoice choice)
    {
        if (!StyleInfo.Choices(category).Contains(choice)) return this;

        // Each arm copies the record with one field replaced; the original is never changed.
        return category switch
        {
            StyleCategory.Personal => this with { Personal = choice },
            StyleCategory.Work => this with { Work = choice },
            StyleCategory.Email => this with { Email = choice },
            _ => this with { Other = choice },
        };
    }

    /// <summary>
    /// The category and its effective choice as wire words, such as <c>email:formal</c>.
    /// </summary>
    public string WireValue(StyleCategory category) =>
        $"{category.WireValue()}:{this[category].WireValue()}";
}

/// <summary>
/// Reads the settings' JSON object leniently: a missing or unknown value falls back to that
/// category's own default rather than throwing away every choice, and anything that is not an
/// object reads as <see cref="WritingStyles.Standard"/>.
/// </summary>
public sealed class WritingStylesJsonConverter : JsonConverter<WritingStyles>
{
    /// <summary>
    /// Reads the whole value at once, so the other properties and their order do not matter and
    /// unknown keys are ignored.
    /// </summary>
    public override WritingStyles Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        // ParseValue consumes the complete JSON value and leaves the reader after it, as a
        // converter must; the using disposes the document's pooled buffers once Read returns.
        using var doc = JsonDocument.ParseValue(ref reader);

        // Accepts any known choice word even if the category does not offer it, such as
        // "personal": "excited"; the indexer later maps it to the default. A number, null or
        // unknown word falls back at once: {"work": 3} gives Work = Formal.
        StyleChoice Pick(string key, StyleCategory category)
        {
            // The kind check comes first because GetString throws on a token that is not a string
            // or null.
            if (doc.RootElement.TryGetProperty(key, out var el)
                && el.ValueKind == JsonValueKind.String
                && StyleInfo.ParseChoice(el.GetString()) is { } choice)
            {
                return choice;
            }

            return StyleInfo.DefaultChoice(category);
        }

        // This check must run before any call to Pick, since TryGetProperty throws when the root
        // is not an object; an array, string or null therefore reads as Standard.
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return WritingStyles.Standard;

        // A missing key is handled the same as a bad value, so {} reads as Standard too.
        return new WritingStyles(
            Pick("personal", StyleCategory.Personal),
            Pick("work", StyleCategory.Work),
            Pick("email", StyleCategory.Email),
            Pick("other", StyleCategory.Other)
        );
    }

    /// <summary>
    /// Writes the stored fields, not the effective values from the indexer, so a choice the
    /// category does not offer is written as it is and only corrected when read through the
    /// indexer.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, WritingStyles value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // The keys must match the ones Pick looks up in Read, or a saved choice would read back as
        // the default.
        writer.WriteString("personal", value.Personal.WireValue());
        writer.WriteString("work", value.Work.WireValue());
        writer.WriteString("email", value.Email.WireValue());
        writer.WriteString("other", value.Other.WireValue());
        writer.WriteEndObject();
    }
}

/// <summary>
/// Writes a category as its wire word and reads it back; an unknown word is an error.
/// </summary>
public sealed class StyleCategoryJsonConverter : JsonConverter<StyleCategory>
{
    /// <summary>
    /// A JSON null gives a null string, ParseCategory returns null and a JsonException follows; a
    /// token that is not a string makes GetString throw before parsing.
    /// </summary>
    public override StyleCategory Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
        StyleInfo.ParseCategory(reader.GetString()) ?? throw new JsonException("unknown style category");

    /// <summary>
    /// Uses the same words ParseCategory accepts, so the four listed categories round-trip; any
    /// other value writes as "other".
    /// </summary>
    public override void Write(Utf8JsonWriter writer, StyleCategory value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.WireValue());
}
