using SQLBulwark.Core.Engine;
using SQLBulwark.Core.Rules;

namespace SQLBulwark.Core.Reporting {
    /// <summary>Everything a report needs, already worked out.</summary>
    public sealed class ReportInput {
        public string Title { get; set; } = "SQL Server security report";
        /// <summary>
        /// Read from the running process's user when the object is created.
        /// </summary>
        public string PreparedBy { get; set; } = Environment.UserName;
        public List<InstanceScan> Scans { get; set; } = new();
        /// <summary>The accepted keys for one instance.</summary>
        public Func<InstanceScan, ISet<string>> Accepted { get; set; } = _ => null!;
        /// <summary>
        /// Like Accepted, defaults to returning null, so set both before a report reads them.
        /// </summary>
        public Func<InstanceScan, DriftResult> DriftFor { get; set; } = _ => null!;
    }
}
