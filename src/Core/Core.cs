using System.Collections.Generic;

namespace NorneVik.Core
{
    /// <summary>
    /// Why a term was kept or ignored. A freshly constructed instance reads as a kept, in-bounds
    /// term with no confidence, model, latency or judgement time, so an unset field looks like
    /// "never judged" rather than a zero value.
    /// </summary>
    public sealed record TermWhy
    {
        /// <summary>Current status label, e.g. "keep", "pending", "ignored".</summary>
        public string Decision { get; init; } = "keep";

        /// <summary>Visible confidence as a percent, null when the term has not been judged.</summary>
        public double? Confidence { get; init; }

        /// <summary>Plain-language reason for the current decision.</summary>
        public string Reason { get; init; } = "";

        /// <summary>Version of the keep/ignore gate that produced the decision.</summary>
        public int GateVersion { get; init; }

        /// <summary>Name of the model that made the judgement, null when none was recorded.</summary>
        public string? Model { get; init; }

        /// <summary>Judgement latency in milliseconds, null when none was recorded.</summary>
        public int? LatencyMs { get; init; }

        /// <summary>Counters that back the decision.</summary>
        public EvidenceInfo Evidence { get; init; } = new EvidenceInfo();

        /// <summary>Earlier decisions for the term, oldest first.</summary>
        public IReadOnlyList<Step> History { get; init; } = System.Array.Empty<Step>();

        /// <summary>Misrecognition family this form belongs to, null when it has none.</summary>
        public string? Family { get; init; }

        /// <summary>True when the decision stays inside its allowed trust boundary.</summary>
        public bool Bounded { get; init; } = true;

        /// <summary>Sensitivity note, null when the term is not flagged.</summary>
        public string? Sensitive { get; init; }

        /// <summary>When the current decision was made, ISO 8601, null when never judged.</summary>
        public string? JudgedAt { get; init; }

        /// <summary>Visible counters that back a decision.</summary>
        public sealed record EvidenceInfo
        {
            /// <summary>Distinct ways the term has been seen misrecognised.</summary>
            public int Fixes { get; init; }

            /// <summary>Distinct calendar days the attention count covers.</summary>
            public int Days { get; init; }

            /// <summary>App names recent corrections came from.</summary>
            public IReadOnlyList<string> Apps { get; init; } = System.Array.Empty<string>();

            /// <summary>Learned removals linked to this form.</summary>
            public int Removals { get; init; }
        }

        /// <summary>One earlier decision, for the history line.</summary>
        /// <param name="Decision">Status recorded at that point.</param>
        /// <param name="Sightings">Cumulative sightings at that point.</param>
        /// <param name="At">When it happened, ISO 8601.</param>
        public sealed record Step(string Decision, int Sightings, string At);
    }

    /// <summary>
    /// Misheard form left off the clean list. LastSeenAt defaults to an empty string rather than
    /// null, so readers should check for both before treating it as a time; IsoDate.Parse yields
    /// null for either.
    /// </summary>
    public sealed record NotKeptForm
    {
        /// <summary>The misrecognised text, e.g. "who sent".</summary>
        public string Form { get; init; } = "";

        /// <summary>"waiting", "dismissed" or "cleared-intent".</summary>
        public string Status { get; init; } = "waiting";

        /// <summary>Why it stayed off the clean list, shown to the user.</summary>
        public string Reason { get; init; } = "";

        /// <summary>Reason category: "family" for a merged form, otherwise the status.</summary>
        public string? Category { get; init; }

        /// <summary>The family or meaning it was merged into, empty for a plain status.</summary>
        public string? Family { get; init; }

        /// <summary>Recent attention count the judgement was based on.</summary>
        public int Sightings { get; init; }

        /// <summary>Last judgement time, ISO 8601.</summary>
        public string? LastSeenAt { get; init; } = "";
    }

    /// <param name="Terms">Every term, newest first.</param>
    /// <param name="NotKept">Candidates the gate dismissed, each with its reason.</param>
    /// <param name="Insights">Whether the component is switched on.</param>
    public sealed record DictionaryPayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("terms")]
        IReadOnlyList<DictionaryEntry> Terms,
        [property: System.Text.Json.Serialization.JsonPropertyName("notKept")]
        IReadOnlyList<NotKeptForm> NotKept,
        [property: System.Text.Json.Serialization.JsonPropertyName("insights")]
        bool Insights);

    /// <summary>Parses ISO 8601 timestamps defensively; legacy rows may carry other shapes.</summary>
    public static class IsoDate
    {
        /// <summary>
        /// Returns null instead of throwing when the text is null, empty or unparseable, so callers
        /// must treat null as "no usable time" rather than an error.
        /// </summary>
        public static System.DateTimeOffset? Parse(string? text)
        {
            // AssumeUniversal reads a timestamp with no offset as UTC rather than local time, so a
            // legacy row such as "2020-01-02 03:04" becomes 03:04 +00:00 on every machine. The
            // invariant culture keeps the day and month order fixed regardless of the host's
            // regional settings.
            return System.DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var value) ? value : null;
        }
    }
}
