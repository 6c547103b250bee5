using System.Text.Json.Serialization;

namespace SQLBulwark.Core.Rules;

/// The rules file: its version and every rule in it.
public sealed class RulesFile
{
    public string Version { get; set; } = "";
    public List<RuleDefinition> Rules { get; set; } = new();
}

/// One read-only check. Query and UnknownIf are kept as lines so the file stays readable.
public sealed class RuleDefinition
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Severity Severity { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public RuleScope Scope { get; set; }
    public string Why { get; set; } = "";
    /// A T-SQL template; {item} and {database} are replaced by the finding's names, quoted as identifiers.
    public string Fix { get; set; } = "";
    public string Benchmark { get; set; } = "";
    /// Below this major version the rule is not applicable; 0 applies to every version.
    public int MinMajorVersion { get; set; }
    /// Returns one row per finding, with Item and Detail columns.
    public List<string> Query { get; set; } = new();
    /// Returns a row with a Reason column when the rule cannot be checked with this login.
    public List<string> UnknownIf { get; set; } = new();

    [JsonIgnore] public string QueryText => string.Join("\n", Query);
    [JsonIgnore] public string UnknownIfText => string.Join("\n", UnknownIf);
}
