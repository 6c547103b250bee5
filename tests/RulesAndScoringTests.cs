/*
 * Tests scoring, drift and rule-catalog checks on scans built in memory: penalties are charged per
 * failing rule by severity, accepted items and disconnected scans change what counts, drift
 * compares failing keys, the read-only guard rejects writes and risky procedures, and the catalog
 * refuses duplicate ids and writing queries.
 */
using System.Text.Json;
using SQLBulwark.Core.Engine;
using SQLBulwark.Core.Rules;
using Xunit;
using static SQLBulwark.Tests.Scans;

namespace SQLBulwark.Tests;

public class ScoringTests
{
    [Fact]
    public void PenaltyIsChargedOncePerFailingRuleAndUnknownIsNotDeducted()
    {
        // A critical failure costs 25 and a high one 10 however many items it lists, while Unknown
        // and Pass cost nothing: 100 - 25 - 10 = 65, grade C, with A's three items counted once.
        var scan = Scan(Result("A", RuleStatus.Fail, Severity.Critical, "x", "y", "z"),
                        Result("B", RuleStatus.Fail, Severity.High, "x"),
                        Result("C", RuleStatus.Unknown, Severity.Critical),
                        Result("D", RuleStatus.Pass, Severity.High));
        var s = Scoring.Compute(scan);
        Assert.Equal((65, "C", 1, 1, 1), (s.Score, s.Grade, s.Critical, s.High, s.Unknown));
    }

    [Fact]
    public void AcceptingEveryItemOfARuleLiftsItsPenalty()
    {
        var scan = Scan(Result("A", RuleStatus.Fail, Severity.High, "x", "y"));
        // With one of A's two items accepted the high penalty stays, giving 90 and Accepted 1;
        // with both accepted the rule no longer counts as a high failure and the score is 100.
        var some = Scoring.Compute(scan, new HashSet<string> { "A||x" });
        var all = Scoring.Compute(scan, new HashSet<string> { "A||x", "A||y" });
        Assert.Equal((90, 1), (some.Score, some.Accepted));
        Assert.Equal((100, 2, 0), (all.Score, all.Accepted, all.High));
    }

    [Fact]
    public void DisconnectedScanHasNoGradeAndIsLeftOutOfTheGroupScore()
    {
        // A scan that did not connect scores 0 with grade "-" despite its critical failure, and
        // GroupScore leaves it out, so the group gets the connected scan's 100 - 25 = 75 rather
        // than an average with 0.
        var down = new InstanceScan { Connected = false, Results = { Result("A", RuleStatus.Fail, Severity.Critical, "x") } };
        Assert.Equal((0, "-"), (Scoring.Compute(down).Score, Scoring.Compute(down).Grade));
        var up = Scan(Result("A", RuleStatus.Fail, Severity.Critical, "x"));
        Assert.Equal(75, Scoring.GroupScore([up, down], _ => null));
    }
}

public class DriftTests
{
    [Fact]
    public void ReportsNewAndResolvedKeys()
    {
        var baseline = Drift.FailingKeys(Scan(Result("A", RuleStatus.Fail, Severity.High, "old", "kept")));
        var drift = Drift.Compare(Scan(Result("A", RuleStatus.Fail, Severity.High, "kept", "new")), baseline);
        Assert.Equal(["A||new"], drift.NewKeys);
        Assert.Equal(["A||old"], drift.ResolvedKeys);
    }

    [Fact]
    public void ARuleThatEndedUnknownKeepsItsKeys()
    {
        var baseline = Drift.FailingKeys(Scan(Result("A", RuleStatus.Fail, Severity.High, "x")));
        // A rule that ends Unknown does not resolve its baseline key, so there is no change to
        // report.
        var drift = Drift.Compare(Scan(Result("A", RuleStatus.Unknown, Severity.High)), baseline);
        Assert.False(drift.HasChanges);
    }
}

public class ReadOnlyGuardTests
{
    /// <summary>
    /// DELETE, DROP or ALTER inside comments or string literals don't count; a bracketed column
    /// named Delete, SELECT INTO, xp_cmdshell and dynamic EXEC are refused, while reading the
    /// registry through xp_instance_regread passes.
    /// </summary>
    [Theory]
    [InlineData("SELECT name FROM sys.databases -- never DELETE here", true)]
    [InlineData("SELECT N'DROP TABLE x' AS Item /* ALTER */", true)]
    [InlineData("SELECT [Delete] FROM t", false)]
    [InlineData("SELECT name INTO #copy FROM sys.databases", false)]
    [InlineData("DECLARE @v int; EXEC master.sys.xp_instance_regread N'HKEY_LOCAL_MACHINE', N'k', N'v', @v OUTPUT; SELECT @v", true)]
    [InlineData("EXEC xp_cmdshell 'dir'", false)]
    [InlineData("EXEC (@sql)", false)]
    public void AllowsOnlyReads(string sql, bool readOnly) => Assert.Equal(readOnly, ReadOnlyGuard.IsReadOnly(sql));
}

public class RulesCatalogTests
{
    private static string File(string id2, string query2) => $$"""
        { "version": "t", "rules": [
          { "id": "R1", "title": "t", "why": "w", "fix": "f", "severity": "High", "query": [ "SELECT 1 AS Item" ] },
          { "id": "{{id2}}", "title": "t", "why": "w", "fix": "f", "severity": "Low", "query": [ "{{query2}}" ] } ] }
        """;

    [Fact]
    public void RefusesADuplicateIdAndAWriteQuery()
    {
        // The id r1 must clash with R1, so ids are compared without regard to case, and the error
        // names the id as the second rule spells it.
        Assert.Contains("r1: duplicate id", Assert.Throws<JsonException>(() => RulesCatalog.Parse(File("r1", "SELECT 2 AS Item"))).Message);
        Assert.Contains("R2: the query is not read-only", Assert.Throws<JsonException>(() => RulesCatalog.Parse(File("R2", "UPDATE t SET a = 1"))).Message);
    }

    [Fact]
    public void TheEmbeddedRulesLoadAndCoverEverySeverity()
    {
        var rules = RulesCatalog.BuiltIn;
        Assert.Empty(RulesCatalog.Validate(rules));
        Assert.Equal(Enum.GetValues(typeof(Severity)).Cast<Severity>().OrderBy(s => s), rules.Rules.Select(r => r.Severity).Distinct().OrderBy(s => s));
        Assert.Contains(rules.Rules, r => r.Scope == RuleScope.Database);
        Assert.Contains(rules.Rules, r => r.MinMajorVersion > 0);
    }
}
