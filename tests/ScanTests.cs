using SQLBulwark.Core;
using SQLBulwark.Core.Config;
using SQLBulwark.Core.Engine;
using SQLBulwark.Core.Rules;
using Xunit;

namespace SQLBulwark.Tests;

public sealed class ScanTests : IDisposable
{
    // A sysadmin on SQL Server 2022: the password checks can run; LOG-003's query fails.
    private const string Server = """
        {
          "version": "16.0.4135.4",
          "logins": { "auditor": "S3cret!" },
          "databases": [ "master", "msdb", "Shop" ],
          "answers": [
            { "match": "AS V, CAST(IS_SRVROLEMEMBER", "columns": [ "V", "S" ], "rows": [ [ "16.0.4135.4", "1" ] ] },
            { "match": "AS Version,", "columns": [ "Version", "Edition", "IsSysadmin" ], "rows": [ [ "16.0.4135.4", "Developer Edition", "1" ] ] },
            { "match": "HAS_DBACCESS(name)", "columns": [ "name" ], "rows": [ [ "master" ], [ "Shop" ] ] },
            { "match": "PWDCOMPARE(N'', password_hash)", "rows": [ [ "app]user", "The password is blank." ] ] },
            { "match": "PWDCOMPARE(p.pw", "error": { "number": 297, "message": "The user does not have permission to perform this action." } },
            { "match": "dp.authentication_type = 1", "database": "master", "rows": [ [ "old_a", "x" ] ] },
            { "match": "dp.authentication_type = 1", "database": "Shop", "rows": [ [ "old_b", "y" ], [ "old_c", "z" ] ] },
            { "match": "is_encrypted = 0", "rows": [ [ "Shop", "Not encrypted with TDE." ] ] }
          ]
        }
        """;

    private readonly TempData _data = new();
    private readonly StandIn _server;

    public ScanTests()
    {
        var file = Path.Combine(_data.Root, "server.json");
        Directory.CreateDirectory(_data.Root);
        File.WriteAllText(file, Server);
        _server = StandIn.SqlServer(file);
    }

    public void Dispose()
    {
        _server.Dispose();
        _data.Dispose();
    }

    /// <summary>
    /// The config holds only the user name; the password goes into CredentialStore under the
    /// instance's Id, and a wrong one there makes the login fail.
    /// </summary>
    private InstanceConfig Instance(string password)
    {
        var instance = new InstanceConfig { Server = "127.0.0.1," + _server.Port, Auth = AuthKind.Sql, User = "auditor", Name = "Shop server" };
        CredentialStore.Set(instance.Id, password);
        return instance;
    }

    [Fact]
    public async Task ScanGivesEachRuleItsStatusItemsFixesAndScore()
    {
        var progress = new List<string>();
        // SyncProgress calls back on the reporting thread instead of posting as Progress<T> does,
        // so the list is complete when the scan returns.
        var scan = await Scanner.ScanInstanceAsync(Instance("S3cret!"), new SyncProgress(progress.Add), CancellationToken.None);
        Assert.True(scan.Connected, scan.ConnectError);
        Assert.Equal((16, true, "Developer Edition", RulesCatalog.BuiltIn.Version), (scan.MajorVersion, scan.IsSysadmin, scan.Edition, scan.RulesVersion));
        var status = scan.Results.ToDictionary(r => r.RuleId, r => r.Status);
        Assert.Equal(RuleStatus.Fail, status["LOG-001"]);
        Assert.Equal(RuleStatus.Pass, status["LOG-002"]);
        Assert.Equal(RuleStatus.Fail, status["ENC-001"]);
        var blank = scan.Results.Single(r => r.RuleId == "LOG-001");
        Assert.Equal("ALTER LOGIN [app]]user] WITH PASSWORD = N'<a long random password>';", Assert.Single(blank.Fixes));
        Assert.Equal(100 - 25 - 1 - 0, Scoring.Compute(scan).Score);
        // Every built-in rule must report exactly one progress line containing " of ".
        Assert.Equal(RulesCatalog.BuiltIn.Rules.Count, progress.Count(p => p.Contains(" of ")));
    }

    [Fact]
    public async Task AQueryErrorGivesUnknownWithTheSqlError()
    {
        // LOG-003's query meets the answer carrying error 297, and the rule must end Unknown with
        // the server's message instead of failing the scan.
        var scan = await Scanner.ScanInstanceAsync(Instance("S3cret!"), null, CancellationToken.None);
        var common = scan.Results.Single(r => r.RuleId == "LOG-003");
        Assert.Equal(RuleStatus.Unknown, common.Status);
        Assert.Contains("The user does not have permission to perform this action.", common.Message);
    }

    [Fact]
    public async Task ADatabaseScopedRuleGivesItemsPerDatabase()
    {
        var scan = await Scanner.ScanInstanceAsync(Instance("S3cret!"), null, CancellationToken.None);
        var orphans = scan.Results.Single(r => r.RuleId == "DB-002");
        // The same query gets a different answer per database through each answer's database
        // filter: old_a from master, old_b and old_c from Shop.
        Assert.Equal(["master|old_a", "Shop|old_b", "Shop|old_c"], orphans.Items.Select(i => i.Database + "|" + i.Item));
        // Fixes follow item order and switch to the item's database before dropping the user.
        Assert.Equal("USE [Shop]; DROP USER [old_c];", orphans.Fixes[2]);
    }

    [Fact]
    public async Task AWrongPasswordGivesNoConnectionWithTheServersMessage()
    {
        var scan = await Scanner.ScanInstanceAsync(Instance("wrong"), null, CancellationToken.None);
        Assert.False(scan.Connected);
        Assert.Contains("Login failed for user 'auditor'.", scan.ConnectError);
    }

    [Fact]
    public async Task UnknownIfThatFiresGivesUnknownWithItsReasonAndOldVersionsSkipNewRules()
    {
        using var demo = StandIn.SqlServer(StandIn.Repo("stubs/SqlServer/demo-server.json"));
        var instance = new InstanceConfig { Server = "127.0.0.1," + demo.Port, Auth = AuthKind.Sql, User = "sqlbulwark_scan" };
        CredentialStore.Set(instance.Id, "Demo-Passw0rd!");
        var scan = await Scanner.ScanInstanceAsync(instance, null, CancellationToken.None);
        var blank = scan.Results.Single(r => r.RuleId == "LOG-001");
        Assert.Equal((RuleStatus.Unknown, "Reading password hashes needs CONTROL SERVER, which this login does not have."), (blank.Status, blank.Message));
        Assert.Equal(RuleStatus.NotApplicable, scan.Results.Single(r => r.RuleId == "ENC-001").Status);
        Assert.Equal(RuleStatus.Pass, scan.Results.Single(r => r.RuleId == "SRV-002").Status);
    }

    [Fact]
    public async Task SqlSourceAnswersTheConnectionTestQuery()
    {
        await using var source = new SqlSource(Instance("S3cret!"), "S3cret!");
        await source.OpenAsync(CancellationToken.None);
        var info = await source.QueryAsync(null!, "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)) AS V, CAST(IS_SRVROLEMEMBER('sysadmin') AS int) AS S", CancellationToken.None);
        Assert.Equal(("16.0.4135.4", "1"), (info[0].Get("v"), info[0].Get("S")));
    }

    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
