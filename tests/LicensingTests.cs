/*
 * Tests licensing rules and the error-report logging sink: an instance limit applies only to a
 * paid tier, a trial request that is malformed or refused leaves the edition free with no limit,
 * and the AutoTicket sink is added only when the key is valid, handling errors but not warnings
 * below its level.
 */
using Serilog;
using Serilog.Debugging;
using SOLMEVIO.Tools;
using SQLBulwark.Core.Licensing;
using SQLBulwark.Core.Logging;
using Xunit;

namespace SQLBulwark.Tests;

public class LicensingTests
{
    [Fact]
    public void InstancePlanLimitsOnlyAPaidLicense()
    {
        Assert.Null(InstancePlan.LimitFor(AppLicenseTier.Free, "2"));
        // Only the paid tier reads the limit text: "Unlimited" with spaces around it and null give
        // no limit, a number is used as given, a negative one falls back to DefaultLimit, and
        // Problem with no limit reports nothing even for 50 instances.
        Assert.Null(InstancePlan.LimitFor(AppLicenseTier.Paid, " Unlimited "));
        Assert.Null(InstancePlan.LimitFor(AppLicenseTier.Paid, null));
        Assert.Equal(10, InstancePlan.LimitFor(AppLicenseTier.Paid, "10"));
        Assert.Equal(InstancePlan.DefaultLimit, InstancePlan.LimitFor(AppLicenseTier.Paid, "-2"));
        Assert.Null(InstancePlan.Problem(3, 3));
        Assert.Contains("up to 3 SQL Server instances and 4 are listed", InstancePlan.Problem(3, 4));
        Assert.Null(InstancePlan.Problem(null, 50));
    }

    [Fact]
    public async Task TrialIsRefusedAndTheEditionStaysFree()
    {
        using var data = new TempData();
        AppLicense.Initialize();
        var messages = new List<string>();
        Assert.False((await AppLicense.StartTrialAsync("not-an-email")).ok);
        // Even a well-formed address must be refused here; the callback must receive at least one
        // message, and IsPaidEdition must stay false with no instance limit.
        var (ok, message) = await AppLicense.StartTrialAsync("admin@example.com", messages.Add);
        Assert.False(ok);
        Assert.Contains("refused", message);
        Assert.NotEmpty(messages);
        Assert.False(AppLicense.IsPaidEdition);
        Assert.Null(InstancePlan.Current());
    }

    [Theory]
    [InlineData(" at_key ", true)]
    [InlineData("  ", false)]
    [InlineData("key-without-prefix", false)]
    public void AutoTicketSinkIsAddedOnlyForAValidKey(string key, bool expected)
    {
        var selfLog = new StringWriter();
        SelfLog.Enable(TextWriter.Synchronized(selfLog));
        try
        {
            // The test expects the sink to write each handled event to Serilog's SelfLog, so the
            // captured text shows whether it was added: " at_key " counts once trimmed, while
            // blank or unprefixed keys do not.
            var config = AutoTicketLogging.AddAutoTicket(new LoggerConfiguration(), "SQLBulwark", "1.2.3", key, null, null, out var added);
            using (var logger = config.CreateLogger())
            {
                logger.Warning("below the level");
                logger.Error(new InvalidOperationException("boom"), "scan failed on {Server}", "db1");
            }
            Assert.Equal(expected, added);
            Assert.Equal(expected, selfLog.ToString().Contains("AutoTicket SQLBulwark 1.2.3 (customer) Error: scan failed on \"db1\""));
            Assert.DoesNotContain("below the level", selfLog.ToString());
        }
        finally { SelfLog.Disable(); }
    }
}
