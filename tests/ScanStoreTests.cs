/*
 * Exercises ScanStore on disk: LoadLatest picks the newest scan and history comes back oldest
 * first, accepted risks raise historic scores and are kept once per key, a baseline feeds Drift
 * and can be cleared, removing one instance spares another, and a damaged accepted-risks file is
 * moved aside while a locked one is kept.
 */
using SQLBulwark.Core.Config;
using SQLBulwark.Core.Engine;
using SQLBulwark.Core.Rules;
using SQLBulwark.Core.Store;
using Xunit;
using static SQLBulwark.Tests.Scans;

namespace SQLBulwark.Tests;

public class ScanStoreTests
{
    /// <summary>
    /// Each scan fails the high-severity CFG-001 with the given items, so any non-empty item list
    /// scores 90; only the day varies.
    /// </summary>
    private static InstanceScan ScanAt(string instanceId, int day, params string[] items)
    {
        var scan = Scan(Result("CFG-001", RuleStatus.Fail, Severity.High, items));
        scan.InstanceId = instanceId;
        scan.ScannedUtc = new DateTime(2026, 12, day, 8, 0, 0, DateTimeKind.Utc);
        return scan;
    }

    [Fact]
    public void HistoryIsOldestFirstAndItsScoreRisesWhenARiskIsAccepted()
    {
        using var data = new TempData();
        var store = new ScanStore();
        store.SaveScan(ScanAt("a", 2, "x"));
        // Saved out of order: LoadLatest must choose day 2 by time, and history must list day 1
        // before day 2.
        store.SaveScan(ScanAt("a", 1, "x", "y"));
        Assert.Equal(2, store.LoadLatest("a")!.ScannedUtc.Day);
        Assert.Equal([(1, 90), (2, 90)], store.LoadHistory("a", store.AcceptedKeys("a")).Select(p => (p.ScannedUtc.Day, p.Score)));

        store.Accept("a", "CFG-001||x", "legacy job", "admin");
        // Accepting the same key twice must keep one key; day 1 still fails on y, so only day 2
        // rises to 100.
        store.Accept("a", "CFG-001||x", "still needed", "admin");
        Assert.Equal([90, 100], store.LoadHistory("a", store.AcceptedKeys("a")).Select(p => p.Score));
        Assert.Single(store.AcceptedKeys("a"));
        Assert.Empty(store.AcceptedKeys("b"));
        Assert.Null(store.LoadLatest("b"));
    }

    [Fact]
    public void ABaselineIsComparedByDriftAndCleared()
    {
        using var data = new TempData();
        var store = new ScanStore();
        store.SetBaseline(ScanAt("a", 1, "old", "kept"));
        // BaselineDate is the day the baseline was set, not the scan's own day 1.
        Assert.Equal(DateTime.UtcNow.Date, store.BaselineDate("a")!.Value.Date);
        var drift = Drift.Compare(ScanAt("a", 2, "kept", "new"), store.LoadBaseline("a")!);
        Assert.Equal(["CFG-001||new"], drift.NewKeys);
        Assert.Equal(["CFG-001||old"], drift.ResolvedKeys);
        store.ClearBaseline("a");
        Assert.Null(store.LoadBaseline("a"));
        Assert.Null(store.BaselineDate("a"));
    }

    [Fact]
    public void RemoveInstanceLeavesNothingOfItAndAllOfAnother()
    {
        using var data = new TempData();
        var store = new ScanStore();
        foreach (var id in new[] { "a", "b" })
        {
            store.SaveScan(ScanAt(id, 1, "x"));
            store.SetBaseline(ScanAt(id, 1, "x"));
            store.Accept(id, "CFG-001||x", "ok", "admin");
        }
        store.RemoveInstance("a");
        // Nothing of "a" is left, no scan folder, baseline or accepted key, while "b" keeps one of
        // each.
        Assert.Equal((false, null, 0), (Directory.Exists(Path.Combine(Paths.ScanDir, "a")), store.LoadBaseline("a"), store.AcceptedKeys("a").Count));
        Assert.Equal((1, 1, 1), (store.LoadHistory("b", null).Count, store.LoadBaseline("b")!.Count, store.AcceptedKeys("b").Count));
    }

    [Fact]
    public void ADamagedAcceptedRisksFileIsMovedAsideAndTheStoreGoesOnButALockedOneIsKept()
    {
        using var data = new TempData();
        var store = new ScanStore();
        Directory.CreateDirectory(Paths.Root);
        File.WriteAllText(Paths.AcceptedFile, "[ { broken");
        Assert.Empty(store.AcceptedKeys("a"));
        Assert.True(File.Exists(Paths.AcceptedFile + ".damaged"));
        store.Accept("a", "k", "r", "me");
        Assert.Equal(["k"], store.AcceptedKeys("a"));

        // With FileShare.None, AcceptedKeys must throw rather than treat the file as damaged, so
        // the key "k" is still there once the lock ends.
        using (new FileStream(Paths.AcceptedFile, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => store.AcceptedKeys("a"));
        Assert.Equal(["k"], store.AcceptedKeys("a"));
    }
}
