using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace NorneVik.Core
{
	/// <summary>One bucket of a 1-D distribution (a day, with its aggregates).</summary>
	public sealed record SkillPoint(
		[property: JsonPropertyName("day")]    string Day,
		[property: JsonPropertyName("value")]  double Value,
		[property: JsonPropertyName("hits")]   int    Hits,
		[property: JsonPropertyName("misses")] int    Misses,
		[property: JsonPropertyName("words")]  int    Words);

	/// <summary>One week of a habit's trend series.</summary>
	public sealed record HabitWeek(
		[property: JsonPropertyName("week")]         string Week,
		[property: JsonPropertyName("coachedWords")] int    CoachedWords,
		[property: JsonPropertyName("misses")]       int    Misses,
		[property: JsonPropertyName("wildHits")]     int    WildHits,
		[property: JsonPropertyName("rate")]         double? Rate,
		[property: JsonPropertyName("counting")]     bool   Counting);

	/// <summary>The whole per-finding drill payload. <c>Summary</c> is the header, flattened INTO the
	/// same object on the wire; the per-kind extras ride along as optional nullable props.</summary>
	[JsonConverter(typeof(SkillDetailPayloadConverter))]
	public sealed record SkillDetailPayload(
		IReadOnlyList<FindingExample> Examples,
		IReadOnlyList<SkillCluster>   Clusters,
		bool                          ClustersPending,
		SkillSummary                  Summary = null,
		string                        Rule    = null,
		IReadOnlyList<HabitWeek>      Weeks   = null);

	/// <summary>(De)serializes <see cref="SkillDetailPayload"/> as ONE flat JSON object joining
	/// <c>Summary</c> with the payload props. On read, Examples is the one required field, Clusters
	/// defaults to empty when absent or null, and the other props stay null when absent.</summary>
	public sealed class SkillDetailPayloadConverter : JsonConverter<SkillDetailPayload>
	{
		public override SkillDetailPayload Read(ref Utf8JsonReader reader, System.Type type, JsonSerializerOptions options)
		{
			// The whole value is buffered as a document so each field can be looked up by name, in
			// any order, across the flat object.
			using var doc  = JsonDocument.ParseValue(ref reader);
			var       root = doc.RootElement;

			// Summary is read from the same flat object, only when both id and kind are present.
			SkillSummary summary = null;
			// Both keys must be present for a Summary; a payload written without one then reads
			// back with Summary null, not with an empty header.
			if (root.TryGetProperty("id", out _) && root.TryGetProperty("kind", out _))
				summary = JsonSerializer.Deserialize<SkillSummary>(root, options);

			// Absent or null "examples" fails the whole read, while null "clusters" becomes an
			// empty array, so Clusters is never null after a read.
			return new SkillDetailPayload(
				Examples:        Get<FindingExample[]>("examples", root, options)
					?? throw new JsonException("examples missing"),
				Clusters:        Get<SkillCluster[]>("clusters", root, options) ?? System.Array.Empty<SkillCluster>(),
				ClustersPending: Get<bool>("clustersPending", root, options),
				Summary:         summary,
				Rule:            Get<string>("rule", root, options),
				Weeks:           Get<HabitWeek[]>("weeks", root, options));
		}

		/// <summary>
		/// Writing flat means a read needs both id and kind in the Summary's output to rebuild it,
		/// so they must survive the options' naming and null-skipping rules.
		/// </summary>
		public override void Write(Utf8JsonWriter writer, SkillDetailPayload value, JsonSerializerOptions options)
		{
			// Start from the Summary's object tree when there is one, then append the payload props;
			// Rule and Weeks are written only when non-null.
			var obj = value.Summary != null
				? JsonSerializer.SerializeToNode(value.Summary, options).AsObject()
				: new JsonObject();

			// These keys overwrite any same-named key the Summary serialized, so a Summary
			// property named examples, clusters or clustersPending would be lost on write.
			obj["examples"]        = JsonSerializer.SerializeToNode(value.Examples, options);
			obj["clusters"]        = JsonSerializer.SerializeToNode(value.Clusters, options);
			obj["clustersPending"] = value.ClustersPending;
			// Skipping nulls keeps the round trip exact, since Get turns an absent key back into
			// null.
			if (value.Rule  != null) obj["rule"]  = value.Rule;
			if (value.Weeks != null) obj["weeks"] = JsonSerializer.SerializeToNode(value.Weeks, options);

			// The options are passed on so indentation and escaping match the caller's settings.
			obj.WriteTo(writer, options);
		}

		// Tolerant field read: default for an absent property OR an explicit JSON null.
		static T Get<T>(string name, JsonElement root, JsonSerializerOptions options)
			=> root.TryGetProperty(name, out var e) && e.ValueKind != JsonValueKind.Null
				? JsonSerializer.Deserialize<T>(e, options) : default;
	}
}
