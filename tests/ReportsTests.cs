/*
 * Builds an HTML and a PDF report from one scan holding a script-like item, an accepted item and a
 * rule that ended Unknown, and checks escaping, the accepted-risk mark, the "Could not check"
 * label, the data hash and the PDF signature.
 */
using System.Text;
using SQLBulwark.Core.Reporting;
using SQLBulwark.Core.Rules;
using Xunit;
using static SQLBulwark.Tests.Scans;

namespace SQLBulwark.Tests;

public class ReportsTests
{
    /// <summary>
    /// Accepted keys are the rule id, two bars and the item, so "LOG-001||bob" marks bob accepted;
    /// DriftFor gives null for every instance.
    /// </summary>
    private static ReportInput Input() => new()
    {
        Scans = [Scan(Result("LOG-001", RuleStatus.Fail, Severity.Critical, "<script>alert(1)</script>", "bob"),
                      Result("LOG-002", RuleStatus.Unknown, Severity.High))],
        Accepted = _ => new HashSet<string> { "LOG-001||bob" },
        DriftFor = _ => null!,
    };

    [Fact]
    public void HtmlEscapesValuesMarksAcceptedItemsAndPrintsTheDataHash()
    {
        var input = Input();
        var html = Reports.BuildHtml(input);
        Assert.DoesNotContain("<script>alert", html);
        Assert.Contains("&lt;script&gt;alert(1)&lt;/script&gt;", html);
        Assert.Contains("bob <i>(accepted risk)</i>", html);
        Assert.Contains("Could not check", html);
        Assert.Contains(Reports.DataHash(input.Scans), html);
    }

    [Fact]
    public void PdfIsAPdfDocument()
    {
        var pdf = Reports.BuildPdf(Input());
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
    }
}
