using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorneVik.Core
{
	/// <summary>One user-made group of examples. <c>Rule</c> is the group's description and may be
	/// null.</summary>
	public sealed record SkillCluster(
		[property: JsonPropertyName("id")]       string Id,
		[property: JsonPropertyName("label")]    string Label,
		[property: JsonPropertyName("rule")]     string Rule,
		[property: JsonPropertyName("examples")] IReadOnlyList<FindingExample> Examples);
}
