using System.Text.Json.Serialization;

namespace NorneVik.Core;

using static L;

/// <summary>
/// Any wire value Parse does not recognise, including null, reads as Other, and writing it back
/// gives "other", not the original string.
/// </summary>
public static class TermCategories
{
    /// <summary>Parses the report's lowercase wire value.</summary>
    public static TermCategory Parse(string? wire) => wire switch
    {
        "person" => TermCategory.Person,
        "product" => TermCategory.Product,
        "organisation" => TermCategory.Organisation,
        "term" => TermCategory.Term,
        "acronym" => TermCategory.Acronym,
        "place" => TermCategory.Place,
        _ => TermCategory.Other
    };

    /// <summary>The report's lowercase wire value for this category.</summary>
    public static string WireValue(this TermCategory category) =>
        category.ToString().ToLowerInvariant();

    /// <summary>Human-readable label for row chips and menus.</summary>
    public static string Title(this TermCategory category) => category switch
    {
        TermCategory.Person => T("dictionary.category.person"),
        TermCategory.Product => T("dictionary.category.product"),
        TermCategory.Organisation => T("dictionary.category.organisation"),
        TermCategory.Term => T("dictionary.category.term"),
        TermCategory.Acronym => T("dictionary.category.acronym"),
        TermCategory.Place => T("dictionary.category.place"),
        _ => T("dictionary.category.other")
    };

    /// <summary>Plural label for the filter pills; <c>null</c> for Other,
    /// which takes no pill.</summary>
    public static string? FilterTitle(this TermCategory category) => category switch
    {
        TermCategory.Person => T("dictionary.filter.people"),
        TermCategory.Product => T("dictionary.filter.products"),
        TermCategory.Organisation => T("dictionary.filter.organisations"),
        TermCategory.Term => T("dictionary.filter.terms"),
        TermCategory.Acronym => T("dictionary.filter.acronyms"),
        TermCategory.Place => T("dictionary.filter.places"),
        _ => null
    };

    /// <summary>Every category, in declaration order.</summary>
    public static readonly TermCategory[] All = System.Enum.GetValues<TermCategory>();
}
