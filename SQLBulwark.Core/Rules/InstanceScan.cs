/*
 * Holds one instance's identity, its connection outcome, its server details and the per-rule
 * results of a scan. It is a plain property bag with no behaviour, and every string property
 * starts empty rather than null.
 */
namespace SQLBulwark.Core.Rules {
    /// <summary>Everything one instance told the scan: who it is, and what every rule said.</summary>
    public sealed class InstanceScan {
        public string InstanceId { get; set; } = "";
        public string InstanceName { get; set; } = "";
        public string Group { get; set; } = "";
        public string Server { get; set; } = "";
        public bool Connected { get; set; }
        public string ConnectError { get; set; } = "";
        public string ServerVersion { get; set; } = "";
        public string Edition { get; set; } = "";
        public int MajorVersion { get; set; }
        public bool IsSysadmin { get; set; }
        public DateTime ScannedUtc { get; set; }
        public string RulesVersion { get; set; } = "";
        public string ToolVersion { get; set; } = "";
        /// <summary>
        /// Starts as an empty list, so readers can iterate it without a null check before any
        /// result is added.
        /// </summary>
        public List<RuleResult> Results { get; set; } = new();
    }
}
