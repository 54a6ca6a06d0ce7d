using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace NorneVik.Core;

/// <summary>
/// One entry — a word or a multi-word term — in the term dictionary.
/// <see cref="CategoryWire"/> is written under the "category" key.
/// </summary>
public sealed record DictionaryEntry
{
    /// <summary>
    /// Term, State, CategoryWire and ListenOnly feed GetHashCode; they must stay in Equals so equal
    /// entries hash alike.
    /// </summary>
    public string Term { get; init; } = "";

    /// <summary>"manual" for words the user typed in directly; any other
    /// value counts as learned when <see cref="Provenance"/> is missing.</summary>
    public string Source { get; init; } = "manual";

    /// <summary>
    /// Kept as text; LastUsed gives the parsed form.
    /// </summary>
    public string LastUsedAt { get; init; } = "";
    public int UseCount { get; init; }

    /// <summary>Category of a word — person, product, organisation, term,
    /// acronym or place. Wire value is lowercase.</summary>
    [JsonPropertyName("category")]
    public string? CategoryWire { get; init; }

    /// <summary>Who set <see cref="CategoryWire"/>, e.g. "user" or "ai".</summary>
    public string? CategoryBy { get; init; }

    /// <summary>"learned" for what the LLM reported; missing on
    /// pre-unification dictionaries — <see cref="IsLearned"/> falls back to
    /// Source in that case.</summary>
    public string? Provenance { get; init; }

    /// <summary>The errors this term has been reported against.</summary>
    public IReadOnlyList<string>? HeardAs { get; init; }

    /// <summary>"active" or "resting".</summary>
    public string State { get; init; } = "active";

    /// <summary>
    /// Part of both Equals and GetHashCode.
    /// </summary>
    public bool ListenOnly { get; init; }

    public int FixCount { get; init; }
    public string? RestsAt { get; init; }
    public string? PurgesAt { get; init; }

    /// <summary>
    /// Null and zero count as different values in Equals.
    /// </summary>
    public int? FamilySize { get; init; }

    /// <summary>Why a word is resting.</summary>
    public TermWhy? Why { get; init; }

    /// <summary>Parsed CategoryWire; unrecognised wire values fall back
    /// to Other rather than throwing.</summary>
    [JsonIgnore]
    public TermCategory Category => TermCategories.Parse(CategoryWire);

    /// <summary>
    /// Treats a missing list as empty, so Equals sees null and [] as equal.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> HeardAsList => HeardAs ?? [];

    /// <summary>True when Provenance is "learned", or, with no provenance,
    /// when Source is not "manual".</summary>
    [JsonIgnore]
    public bool IsLearned => (Provenance ?? (Source != "manual" ? "learned" : Provenance)) == "learned";

    /// <summary>
    /// Any State other than "resting", including an unknown value, is not resting.
    /// </summary>
    [JsonIgnore]
    public bool IsResting => State == "resting";

    /// <summary>
    /// Converts the stored text through IsoDate.Parse on every read.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? LastUsed => IsoDate.Parse(LastUsedAt);

    [JsonIgnore]
    public DateTimeOffset? Rests => IsoDate.Parse(RestsAt);

    [JsonIgnore]
    public DateTimeOffset? Purges => IsoDate.Parse(PurgesAt);

    /// <summary>Compares the heard-as spellings by content, not by list
    /// reference.</summary>
    public bool Equals(DictionaryEntry? other) =>
        other is not null
        && Term == other.Term
        && Source == other.Source
        && LastUsedAt == other.LastUsedAt
        && UseCount == other.UseCount
        && CategoryWire == other.CategoryWire
        && CategoryBy == other.CategoryBy
        && Provenance == other.Provenance
        && HeardAsList.SequenceEqual(other.HeardAsList)
        && State == other.State
        && ListenOnly == other.ListenOnly
        && FixCount == other.FixCount
        && RestsAt == other.RestsAt
        && PurgesAt == other.PurgesAt
        && FamilySize == other.FamilySize
        && object.Equals(Why, other.Why);

    /// <summary>
    /// Hashes only a subset of the fields Equals compares; entries that differ in other fields may
    /// share a hash but stay unequal.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Term, State, CategoryWire, ListenOnly);
}
