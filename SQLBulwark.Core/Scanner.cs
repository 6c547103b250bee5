using System.Data.SqlClient;
using SQLBulwark.Core.Config;
using SQLBulwark.Core.Engine;
using SQLBulwark.Core.Rules;

namespace SQLBulwark.Core;

/// <summary>
/// Runs every built-in rule against one instance. Only reads: each query has passed
/// ReadOnlyGuard when the rules were loaded, and fixes are only written out, never run.
/// </summary>
public static class Scanner
{
    private const string InfoQuery =
        "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)) AS Version, " +
        "CAST(SERVERPROPERTY('Edition') AS nvarchar(128)) AS Edition, CAST(IS_SRVROLEMEMBER('sysadmin') AS int) AS IsSysadmin";

    private const string DatabasesQuery =
        "SELECT name FROM sys.databases WHERE state = 0 AND HAS_DBACCESS(name) = 1 ORDER BY name";

    public static async Task<InstanceScan> ScanInstanceAsync(InstanceConfig instance, IProgress<string>? progress = null, CancellationToken cancel = default)
    {
        var rules = RulesCatalog.BuiltIn;
        var scan = new InstanceScan
        {
            InstanceId = instance.Id,
            InstanceName = instance.DisplayName,
            Group = instance.Group,
            Server = instance.Server,
            ScannedUtc = DateTime.UtcNow,
            RulesVersion = rules.Version,
            ToolVersion = typeof(Scanner).Assembly.GetName().Version?.ToString(3) ?? "",
        };
        string? password = null;
        // Only SQL logins need a stored password; without one the scan returns unconnected, with
        // the store's error or an empty one.
        if (instance.Auth == AuthKind.Sql && (password = CredentialStore.TryGet(instance.Id, out var error)) is null)
        {
            scan.ConnectError = error ?? "";
            return scan;
        }

        progress?.Report($"Connecting to {instance.DisplayName}...");
        await using var source = new SqlSource(instance, password);
        var databases = new List<string>();
        try
        {
            await source.OpenAsync(cancel);
            // A SELECT with no FROM returns exactly one row, so [0] is always there.
            var info = (await source.QueryAsync(null, InfoQuery, cancel))[0];
            scan.ServerVersion = info.Get("Version");
            scan.Edition = info.Get("Edition");
            // "16.0.1000.6" gives 16. A version that won't parse gives 0, which marks every rule
            // with a MinMajorVersion above 0 as not applicable.
            scan.MajorVersion = int.TryParse(scan.ServerVersion.Split('.')[0], out var major) ? major : 0;
            // Anything but "1" counts as not sysadmin.
            scan.IsSysadmin = info.Get("IsSysadmin") == "1";
            // Listing databases costs a query, so it runs only when some rule works per database.
            if (rules.Rules.Any(r => r.Scope == RuleScope.Database))
                databases = (await source.QueryAsync(null, DatabasesQuery, cancel)).Select(r => r.Get("name")).ToList();
            scan.Connected = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A connection cut short by Stop is a stopped scan, not a failed one.
            cancel.ThrowIfCancellationRequested();
            scan.ConnectError = ex.Message;
            return scan;
        }

        for (var n = 0; n < rules.Rules.Count; n++)
        {
            cancel.ThrowIfCancellationRequested();
            var rule = rules.Rules[n];
            progress?.Report($"{instance.DisplayName}: check {n + 1} of {rules.Rules.Count}, {rule.Title}");
            scan.Results.Add(await RunRuleAsync(source, rule, scan.MajorVersion, databases, cancel));
        }
        // The loop checks for Stop only before each rule, so a Stop during the last rule is caught
        // here.
        cancel.ThrowIfCancellationRequested();
        return scan;
    }

    private static async Task<RuleResult> RunRuleAsync(ISqlSource source, RuleDefinition rule, int major, List<string> databases, CancellationToken cancel)
    {
        var result = new RuleResult
        {
            RuleId = rule.Id, Title = rule.Title, Category = rule.Category, Severity = rule.Severity,
            Why = rule.Why, Benchmark = rule.Benchmark,
        };
        if (major < rule.MinMajorVersion)
        {
            result.Status = RuleStatus.NotApplicable;
            result.Message = $"Needs SQL Server major version {rule.MinMajorVersion} or later.";
            return result;
        }
        try
        {
            // Any row from the UnknownIf query makes the rule Unknown with that row's Reason; no
            // row lets the check run.
            if (rule.UnknownIf.Count > 0 && (await source.QueryAsync(null, rule.UnknownIfText, cancel)).FirstOrDefault() is { } reason)
            {
                result.Status = RuleStatus.Unknown;
                result.Message = reason.Get("Reason");
                return result;
            }
            // Server rules run once with no database. Database rules run once per listed database,
            // so an empty list means Pass.
            foreach (var db in rule.Scope == RuleScope.Database ? databases : [null])
                foreach (var row in await source.QueryAsync(db, rule.QueryText, cancel))
                    result.Items.Add(new FindingItem { Database = db ?? "", Item = row.Get("Item"), Detail = row.Get("Detail") });
        }
        catch (SqlException ex)
        {
            // After Stop the scan loop throws before this result is used.
            result.Status = RuleStatus.Unknown;
            result.Message = ex.Message;
            // Items found in earlier databases are dropped, so an Unknown result carries none.
            result.Items.Clear();
            return result;
        }
        result.Status = result.Items.Count > 0 ? RuleStatus.Fail : RuleStatus.Pass;
        // One fix per item, with names bracket-quoted: item a]b gives [a]]b], and a server rule's
        // empty database gives [].
        result.Fixes = result.Items.Select(i => rule.Fix.Replace("{item}", Quote(i.Item)).Replace("{database}", Quote(i.Database))).ToList();
        return result;
    }

    private static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";
}
