/*
 * Turns a ReportInput's instance scans into two evidence reports: an HTML string and PDF bytes
 * built with MigraDocCore and rendered through PdfSharpCore. Each has a summary row per instance
 * scored by Scoring.Compute, then, for each connected instance, its failed checks by severity with
 * accepted-risk items marked, then its could-not-check list. Both carry the fixed disclaimer and a
 * SHA-256 hash of the scans serialized to JSON, which ties the document to the data behind it.
 * BuildPdf needs PdfSharpCore's font resolver set first, which EnsureFonts does once per process
 * under a lock.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SQLBulwark.Core.Engine;
using SQLBulwark.Core.Rules;

namespace SQLBulwark.Core.Reporting;

public static class Reports
{
    public const string Disclaimer =
        "This report lists configuration findings found by read-only checks at the time of the scan. It is not a certification, an audit opinion or a guarantee of security, and a clean result does not mean a server cannot be attacked. Checks marked \"could not check\" were not evaluated.";

    /// <summary>
    /// Read and written only inside the lock on FontGate.
    /// </summary>
    private static bool _fontsConfigured;

    private static readonly object FontGate = new();

    /// <summary>
    /// Gives 64 lowercase hex characters. Any change to the serialized scans, including their
    /// order, changes the hash. The HTML footer, the PDF footer (first 16 characters) and the PDF's
    /// closing line all use it.
    /// </summary>
    public static string DataHash(IEnumerable<InstanceScan> scans) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(DataJson(scans)))).ToLowerInvariant();

    /// <summary>
    /// Serializes as a compact JSON array with default naming, so hashes match only when the
    /// serializer options here stay the same.
    /// </summary>
    public static string DataJson(IEnumerable<InstanceScan> scans) =>
        JsonSerializer.Serialize(scans.ToList(), new JsonSerializerOptions { WriteIndented = false });

    /// <summary>
    /// Null becomes empty text, and characters such as &lt; and &amp; show as text instead of being
    /// read as markup.
    /// </summary>
    private static string H(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// input.Scans is enumerated once per section and again for the hash, so it must yield the same
    /// scans in the same order each time.
    /// </summary>
    public static string BuildHtml(ReportInput input)
    {
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>").Append(H(input.Title)).Append("</title><style>")
          .Append("body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#1b2430}h1{color:#0b1b3f}h2{color:#1e40af;border-bottom:1px solid #cbd5e1;padding-bottom:4px;margin-top:32px}")
          .Append("table{border-collapse:collapse;width:100%;margin:8px 0}th,td{border:1px solid #cbd5e1;padding:5px 8px;text-align:left;vertical-align:top;font-size:13px}th{background:#eef2f7}")
          .Append(".Critical{color:#b91c1c;font-weight:700}.High{color:#c2410c;font-weight:700}.Medium{color:#a16207;font-weight:600}.Low{color:#475569}.score{font-size:28px;font-weight:700}")
          .Append("code{background:#f1f5f9;padding:1px 4px;font-size:12px}.note{color:#475569;font-size:12px}</style></head><body>");

        sb.Append("<h1>").Append(H(input.Title)).Append("</h1>");
        sb.Append("<p class=\"note\">").Append(H(Disclaimer)).Append("</p>");

        // Nine columns. A row for a disconnected instance spans the last six of them with one
        // error cell.
        sb.Append("<h2>Summary</h2><table><tr><th>Instance</th><th>Version</th><th>Scanned (UTC)</th><th>Score</th><th>Critical</th><th>High</th><th>Medium</th><th>Low</th><th>Could not check</th></tr>");
        foreach (var i in input.Scans)
        {
            var acc = input.Accepted(i);
            // Scoring runs before the connection check, so disconnected scans are also passed to
            // Scoring.Compute even though their scores are not shown.
            var s = Scoring.Compute(i, acc);
            sb.Append("<tr><td>").Append(H(i.InstanceName)).Append("</td><td>").Append(H(i.ServerVersion)).Append("</td><td>")
              .Append(i.ScannedUtc.ToString("yyyy-MM-dd HH:mm")).Append("</td>");
            if (!i.Connected)
            {
                sb.Append("<td colspan=\"6\">Could not connect: ").Append(H(i.ConnectError)).Append("</td></tr>");
                continue;
            }
            sb.Append("<td><b>").Append(s.Score).Append(" (").Append(s.Grade).Append(")</b></td><td>").Append(s.Critical).Append("</td><td>")
              .Append(s.High).Append("</td><td>").Append(s.Medium).Append("</td><td>").Append(s.Low).Append("</td><td>").Append(s.Unknown).Append("</td></tr>");
        }
        sb.Append("</table>");

        // Accepted items and scores are computed again here for each connected instance, and
        // disconnected instances get no detail section.
        foreach (var i in input.Scans.Where(x => x.Connected))
        {
            var acc = input.Accepted(i);
            var s = Scoring.Compute(i, acc);
            sb.Append("<h2>").Append(H(i.InstanceName)).Append("</h2>");
            sb.Append("<p><span class=\"score\">").Append(s.Score).Append("</span> / 100, grade ").Append(s.Grade)
              .Append(" &middot; ").Append(H(i.ServerVersion)).Append(" &middot; ").Append(H(i.Edition))
              .Append(" &middot; scanned as ").Append(i.IsSysadmin ? "sysadmin" : "a limited login")
              .Append(" &middot; rules ").Append(H(i.RulesVersion)).Append("</p>");

            // Shown only when a drift result exists and has changes. Resolved keys are only
            // counted, while new keys are listed with "|" shown as " / ", so "a|b" reads "a / b".
            var drift = input.DriftFor(i);
            if (drift != null && drift.HasChanges)
            {
                sb.Append("<p><b>Since the approved baseline:</b> ").Append(drift.NewKeys.Count).Append(" new finding(s), ")
                  .Append(drift.ResolvedKeys.Count).Append(" resolved.</p>");
                if (drift.NewKeys.Count > 0)
                {
                    sb.Append("<ul>").Append(string.Concat(drift.NewKeys.Select(k => "<li>New: " + H(k.Replace("|", " / ")) + "</li>"))).Append("</ul>");
                }
            }

            // Only failed checks are listed. They run from the highest Severity enum value down,
            // and ties are broken by ordinal RuleId.
            foreach (var r in i.Results.Where(x => x.Status == RuleStatus.Fail).OrderByDescending(x => x.Severity).ThenBy(x => x.RuleId, StringComparer.Ordinal))
            {
                var open = Scoring.OpenItems(r, acc);
                // The Severity name doubles as the CSS class, which picks up the .Critical, .High,
                // .Medium and .Low colours defined in the style block.
                sb.Append("<h3><span class=\"").Append(r.Severity).Append("\">").Append(r.Severity).Append("</span> ").Append(H(r.RuleId))
                  .Append(" ").Append(H(r.Title)).Append("</h3>")
                  .Append("<p>").Append(H(r.Why)).Append("</p>")
                  .Append("<table><tr><th>Item</th><th>Detail</th><th>Fix (not run by SQLBulwark)</th></tr>");
                // Fixes pair with items by index. Items beyond the end of the fix list reuse the
                // first fix: 3 items with 1 fix all show Fixes[0]. With no fixes, FirstOrDefault
                // gives null and the cell is empty.
                for (var k = 0; k < r.Items.Count; k++)
                {
                    var it = r.Items[k];
                    // A null accepted set means nothing is accepted. Accepted items are still
                    // listed, just tagged.
                    var isAccepted = acc != null && acc.Contains(it.KeyFor(r.RuleId));
                    sb.Append("<tr><td>").Append(H(it.Database.Length > 0 ? it.Database + ": " + it.Item : it.Item))
                      .Append(isAccepted ? " <i>(accepted risk)</i>" : "").Append("</td><td>").Append(H(it.Detail)).Append("</td><td><code>")
                      .Append(H(k < r.Fixes.Count ? r.Fixes[k] : r.Fixes.FirstOrDefault())).Append("</code></td></tr>");
                }
                sb.Append("</table>");
                // OpenItems counts items not yet accepted. When none remain, the check is still
                // shown in full with a note beneath it.
                if (open.Count == 0)
                {
                    sb.Append("<p class=\"note\">All items of this check are accepted risks.</p>");
                }
            }

            var unknown = i.Results.Where(x => x.Status == RuleStatus.Unknown).ToList();
            if (unknown.Count > 0)
            {
                sb.Append("<h3>Could not check</h3><table><tr><th>Check</th><th>Why</th></tr>");
                foreach (var u in unknown)
                {
                    sb.Append("<tr><td>").Append(H(u.RuleId + " " + u.Title)).Append("</td><td>").Append(H(u.Message)).Append("</td></tr>");
                }
                sb.Append("</table>");
            }

            // Passed and not-applicable checks are only counted, while failed and unknown checks
            // are listed above.
            var pass = i.Results.Count(x => x.Status == RuleStatus.Pass);
            sb.Append("<p class=\"note\">").Append(pass).Append(" checks passed, ")
              .Append(i.Results.Count(x => x.Status == RuleStatus.NotApplicable))
              .Append(" not applicable to this version.</p>");
        }

        // The tool version comes from the first scan and is empty when there are none. The hash
        // covers all scans, disconnected ones included.
        sb.Append("<p class=\"note\">Generated by SQLBulwark ").Append(H(input.Scans.FirstOrDefault()?.ToolVersion)).Append(". Data hash (SHA-256): ")
          .Append(DataHash(input.Scans)).Append("</p></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Runs at most once per process, under a lock. PdfSharpCore's resolver for the system's fonts
    /// is set unless a resolver is already there; a setter that throws because one is set is tolerated. Any other failure propagates and leaves the flag
    /// false, so the next call retries.
    /// </summary>
    private static void EnsureFonts()
    {
        lock (FontGate)
        {
            if (_fontsConfigured)
            {
                return;
            }
            try
            {
                PdfSharpCore.Fonts.GlobalFontSettings.FontResolver ??= new PdfSharpCore.Utils.FontResolver();
            }
            catch (InvalidOperationException) when (PdfSharpCore.Fonts.GlobalFontSettings.FontResolver is not null)
            {
                // Another PdfSharpCore-based library already configured a resolver in this process.
            }
            _fontsConfigured = true;
        }
    }

    public static byte[] BuildPdf(ReportInput input)
    {
        // The font resolver must be in place before the document is rendered below.
        EnsureFonts();
        var doc = new MigraDocCore.DocumentObjectModel.Document();
        doc.Info.Title = input.Title;
        doc.Info.Author = "SQLBulwark";

        var style = doc.Styles["Normal"];
        // The null-forgiving operator assumes the built-in Normal style always exists. Other
        // paragraphs inherit Arial at 9 points unless they set their own font.
        style!.Font.Name = "Arial";
        style.Font.Size = 9;

        var section = doc.AddSection();
        section.PageSetup.TopMargin = MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(1.8);
        section.PageSetup.BottomMargin = MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(1.8);
        section.PageSetup.LeftMargin = MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(1.8);
        section.PageSetup.RightMargin = MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(1.8);

        // Only the first 16 of the 64 hex characters appear in the footer. The full hash appears
        // in the last paragraph, and the page number is added after "page ".
        var footer = section.Footers.Primary.AddParagraph("SQLBulwark evidence report - data hash " + DataHash(input.Scans)[..16] + "... - page ");
        footer.Format.Font.Size = 7;
        footer.AddPageField();

        var title = section.AddParagraph(input.Title);
        title.Format.Font.Size = 18;
        title.Format.Font.Bold = true;
        title.Format.Font.Color = MigraDocCore.DocumentObjectModel.Colors.DarkBlue;
        // The preparation time is the time of rendering, not of scanning. Tool and rules versions
        // are taken from the first scan only.
        section.AddParagraph($"Prepared {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC by {input.PreparedBy}. Tool: SQLBulwark {input.Scans.FirstOrDefault()?.ToolVersion}, rules {input.Scans.FirstOrDefault()?.RulesVersion}.");

        var disclaimer = section.AddParagraph(Disclaimer);
        disclaimer.Format.Font.Italic = true;
        disclaimer.Format.SpaceBefore = 4;
        disclaimer.Format.SpaceAfter = 8;

        var table = section.AddTable();
        table.Borders.Width = 0.5;
        table.Borders.Color = MigraDocCore.DocumentObjectModel.Colors.LightGray;
        // Seven widths, one per header column below, totalling 16.1 cm. Unlike the HTML summary,
        // there are no Version or Could-not-check columns.
        foreach (var w in new[] { 5.0, 3.2, 2.4, 1.3, 1.3, 1.3, 1.3 })
        {
            table.AddColumn(MigraDocCore.DocumentObjectModel.Unit.FromCentimeter(w));
        }
        var header = table.AddRow();
        header.Shading.Color = MigraDocCore.DocumentObjectModel.Colors.LightGray;
        header.Format.Font.Bold = true;
        var cols = new[] { "Instance", "Scanned (UTC)", "Score", "Crit.", "High", "Med.", "Low" };
        for (var c = 0; c < cols.Length; c++)
        {
            header.Cells[c].AddParagraph(cols[c]);
        }

        foreach (var i in input.Scans)
        {
            var row = table.AddRow();
            row.Cells[0].AddParagraph(i.InstanceName);
            row.Cells[1].AddParagraph(i.ScannedUtc.ToString("yyyy-MM-dd HH:mm"));
            if (!i.Connected)
            {
                // Cells 2 to 6 (Score, Crit., High, Med., Low) merge into one cell that holds the
                // connection error.
                row.Cells[2].MergeRight = 4;
                row.Cells[2].AddParagraph("could not connect");
                continue;
            }
            var s = Scoring.Compute(i, input.Accepted(i));
            row.Cells[2].AddParagraph($"{s.Score} ({s.Grade})");
            row.Cells[3].AddParagraph(s.Critical.ToString());
            row.Cells[4].AddParagraph(s.High.ToString());
            row.Cells[5].AddParagraph(s.Medium.ToString());
            row.Cells[6].AddParagraph(s.Low.ToString());
        }

        foreach (var i in input.Scans.Where(x => x.Connected))
        {
            var acc = input.Accepted(i);
            var heading = section.AddParagraph(i.InstanceName);
            heading.Format.Font.Size = 13;
            heading.Format.Font.Bold = true;
            heading.Format.SpaceBefore = 14;
            // KeepWithNext keeps a heading on the same page as the line that follows it.
            heading.Format.KeepWithNext = true;
            section.AddParagraph($"{i.ServerVersion} {i.Edition}; scanned as {(i.IsSysadmin ? "sysadmin" : "a limited login")}.");

            foreach (var r in i.Results.Where(x => x.Status == RuleStatus.Fail).OrderByDescending(x => x.Severity).ThenBy(x => x.RuleId, StringComparer.Ordinal))
            {
                var fail = section.AddParagraph($"{r.Severity.ToString().ToUpperInvariant()}  {r.RuleId}  {r.Title}");
                fail.Format.Font.Bold = true;
                fail.Format.SpaceBefore = 6;
                fail.Format.KeepWithNext = true;
                section.AddParagraph(r.Why).Format.Font.Italic = true;
                // At most 25 items per check are printed. Database "db1", item "x" and detail "y"
                // give "  - db1: x - y", and accepted items are tagged at the end.
                foreach (var it in r.Items.Take(25))
                {
                    var key = it.KeyFor(r.RuleId);
                    var line = (it.Database.Length > 0 ? it.Database + ": " : "") + it.Item + (it.Detail.Length > 0 ? " - " + it.Detail : "")
                               + (acc != null && acc.Contains(key) ? "  [accepted risk]" : "");
                    section.AddParagraph("  - " + line);
                }
                if (r.Items.Count > 25)
                {
                    // For example, 30 items print 25 lines and then "... and 5 more".
                    section.AddParagraph($"  ... and {r.Items.Count - 25} more (see the saved data file).");
                }
            }

            // Unlike the HTML, the PDF lists no drift and no passed or not-applicable counts.
            var unknown = i.Results.Where(x => x.Status == RuleStatus.Unknown).ToList();
            if (unknown.Count > 0)
            {
                var h = section.AddParagraph("Could not check");
                h.Format.Font.Bold = true;
                h.Format.SpaceBefore = 8;
                foreach (var u in unknown)
                {
                    section.AddParagraph($"  - {u.RuleId} {u.Title}: {u.Message}");
                }
            }
        }

        var hash = section.AddParagraph("Data hash (SHA-256) of the scan data this report was built from: " + DataHash(input.Scans));
        hash.Format.SpaceBefore = 12;
        hash.Format.Font.Size = 7;

        var renderer = new MigraDocCore.Rendering.PdfDocumentRenderer { Document = doc };
        renderer.RenderDocument();
        using var ms = new MemoryStream();
        // The PDF is saved into memory with the stream kept open, then its bytes are copied out
        // before the using disposes the stream.
        renderer.PdfDocument.Save(ms, closeStream: false);
        return ms.ToArray();
    }
}
