namespace SQLBulwark.Core.Rules;

/// One thing a failing rule found: a login, a database, a setting.
public sealed class FindingItem
{
    /// Empty for server-scoped rules.
    public string Database { get; set; } = "";
    public string Item { get; set; } = "";
    public string Detail { get; set; } = "";

    /// The key that drift, accepted risks and reports match on: ruleId|database|item.
    public string KeyFor(string ruleId) => ruleId + "|" + Database + "|" + Item;
}
