/*
 * Compares the failing findings of a scan with a baseline key set. Compare reports keys that are
 * newly failing and baseline keys no longer failing, each sorted ordinally. Baseline keys under a
 * rule that ended Unknown are not reported as resolved.
 */
using SQLBulwark.Core.Rules;

namespace SQLBulwark.Core.Engine;

public sealed record DriftResult(List<string> NewKeys, List<string> ResolvedKeys)
{
    public bool HasChanges => NewKeys.Count > 0 || ResolvedKeys.Count > 0;
}

public static class Drift
{
    public static HashSet<string> FailingKeys(InstanceScan scan) =>
        scan.Results.Where(r => r.Status == RuleStatus.Fail)
            .SelectMany(r => r.Items.Select(i => i.KeyFor(r.RuleId)))
            .ToHashSet(StringComparer.Ordinal);

    public static DriftResult Compare(InstanceScan current, ISet<string> baseline)
    {
        var now = FailingKeys(current);
        // If a rule ended inconclusive this run, its missing findings are not a resolution.
        var unknownRules = current.Results.Where(r => r.Status == RuleStatus.Unknown).Select(r => r.RuleId + "|").ToList();
        // Example: rule "R1" is Unknown, so baseline key "R1|x" is kept out of the resolved list
        // even though it is absent now.
        bool Inconclusive(string key) => unknownRules.Any(p => key.StartsWith(p, StringComparison.Ordinal));

        var added = now.Where(k => !baseline.Contains(k)).OrderBy(k => k, StringComparer.Ordinal).ToList();
        var resolved = baseline.Where(k => !now.Contains(k) && !Inconclusive(k)).OrderBy(k => k, StringComparer.Ordinal).ToList();
        return new DriftResult(added, resolved);
    }
}
