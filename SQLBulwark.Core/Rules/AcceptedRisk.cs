namespace SQLBulwark.Core.Rules {
    /// <summary>A finding that has been accepted as a risk.</summary>
    public sealed class AcceptedRisk {
        public string InstanceId { get; set; } = "";
        /// <summary>
        /// Only meaningful together with InstanceId; ReportInput.Accepted hands out keys per
        /// instance.
        /// </summary>
        public string Key { get; set; } = "";
        public string Reason { get; set; } = "";
        public string AcceptedBy { get; set; } = "";
        public DateTime AcceptedUtc { get; set; }
    }
}
