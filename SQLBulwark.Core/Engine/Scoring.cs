/*
 * Turns one instance scan into a 0–100 score and a letter grade. Each failing rule that still has
 * a finding outside the accepted keys deducts its severity penalty once, however many findings it
 * has. Unknown rules are counted but deduct nothing.
 */
using SQLBulwark.Core.Rules;

namespace SQLBulwark.Core.Engine;

public sealed record ScoreSummary(int Score, string Grade, int Critical, int High, int Medium, int Low, int Unknown, int Accepted);

public static class Scoring
{
    /// <summary>
    /// Info, and any value not listed, deducts nothing.
    /// </summary>
    public static int Penalty(Severity s) => s switch
    {
        Severity.Critical => 25,
        Severity.High => 10,
        Severity.Medium => 4,
        Severity.Low => 1,
        _ => 0
    };

    /// <summary>
    /// Example: one Critical and one High give 100 − 25 − 10 = 65, grade "C".
    /// </summary>
    public static string GradeFor(int score) =>
        score >= 90 ? "A" :
        score >= 80 ? "B" :
        score >= 65 ? "C" :
        score >= 40 ? "D" : "F";

    /// Findings of a failing rule that are not covered by a risk you have accepted.
    public static List<FindingItem> OpenItems(RuleResult r, ISet<string>? acceptedKeys) =>
        r.Items.Where(i => acceptedKeys is null || !acceptedKeys.Contains(i.KeyFor(r.RuleId))).ToList();

    public static ScoreSummary Compute(InstanceScan scan, ISet<string>? acceptedKeys = null)
    {
        // A scan that did not connect gets score 0 and grade "-".
        if (!scan.Connected) return new(0, "-", 0, 0, 0, 0, 0, 0);
        int crit = 0, hi = 0, med = 0, low = 0, unknown = 0, accepted = 0, deducted = 0;
        foreach (var r in scan.Results)
        {
            if (r.Status == RuleStatus.Unknown) { unknown++; continue; }
            if (r.Status != RuleStatus.Fail) continue;
            var open = OpenItems(r, acceptedKeys);
            // Accepted counts findings, not rules.
            accepted += r.Items.Count - open.Count;
            if (open.Count == 0) continue;            // every finding under this rule is an accepted risk
            deducted += Penalty(r.Severity);
            switch (r.Severity)
            {
                case Severity.Critical: crit++; break;
                case Severity.High: hi++; break;
                case Severity.Medium: med++; break;
                case Severity.Low: low++; break;
            }
        }
        // Example: five Critical rules deduct 125, and the score floors at 0.
        var score = Math.Max(0, 100 - deducted);
        return new(score, GradeFor(score), crit, hi, med, low, unknown, accepted);
    }

    /// Average score across connected instances; 0 if none connected.
    public static int GroupScore(IEnumerable<InstanceScan> scans, Func<InstanceScan, ISet<string>?> accepted)
    {
        var scores = scans.Where(s => s.Connected).Select(s => Compute(s, accepted(s)).Score).ToList();
        // Math.Round rounds midpoints to even, so an average of 82.5 becomes 82.
        return scores.Count == 0 ? 0 : (int)Math.Round(scores.Average());
    }
}
