/*
 * Carries the outcome of one rule on one instance for System.Text.Json. Severity and Status carry
 * JsonStringEnumConverter, so they are written and read as enum names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace SQLBulwark.Core.Rules {
    /// <summary>The outcome of one rule against one instance.</summary>
    public sealed class RuleResult {
        public string RuleId { get; set; } = "";
        public string Title { get; set; } = "";
        public string Category { get; set; } = "";
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public Severity Severity { get; set; }
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public RuleStatus Status { get; set; }
        public string Message { get; set; } = "";
        public string Why { get; set; } = "";
        /// <summary>
        /// Fixes and Items start as empty lists, so a result with nothing to list serializes as
        /// empty arrays rather than null.
        /// </summary>
        public List<string> Fixes { get; set; } = new();
        public string Benchmark { get; set; } = "";
        public List<FindingItem> Items { get; set; } = new();
    }
}
