/*
 * Covers report windows: taking closed R blocks out of a reply, two analyses becoming two entries
 * whose JSON records reach the page, the saved HTML and the clipboard, the focus coming back after
 * cancelled File dialogs, older RTF reports opening or being refused, and chart text converted for
 * Office. The window's page is driven by raising its web messages and reading what the window
 * posts back.
 */
using System.Text.Json;
using AlriMex.Templates;
using AlriMex.UI;
using AlriMex.UI.WebReports;
using Xunit;

namespace AlriMex.Tests;

public class ReportTests
{
    public ReportTests() => Licensed.Trial();

    [Fact]
    public void ClosedRBlockIsTakenOutOfAReply()
    {
        var reply = "Try this:\n\n```r\nx <- c(1, 2)\nmean(x)\n```\n\n```python\nprint(1)\n```\n\n```r\nunclosed";
        // Only the first block is both marked r and closed: the python block is skipped and the
        // trailing r block has no closing fence.
        Assert.Equal(["x <- c(1, 2)\nmean(x)"], CompletedCodeBlocks.Read(reply));
    }

    [Fact]
    public void TwoResultsAreTwoEntriesWithTheirRecordsShownSavedAndCopied()
    {
        using var main = new frmMain([]);
        main.Show();
        // Each column is a header followed by its values.
        var grid = User.Worksheet(main, [["x", 1.0, 2.0, 4.0, 7.0], ["y", 1.5, 1.0, 3.0, 8.0]]);
        User.Answering(() =>
        {
            SdApplication.SoleInstance.Run(TemplateFactory.Operations["TPaired"], grid);
            SdApplication.SoleInstance.Run(TemplateFactory.Operations["Spearman"], grid);
        });
        var report = (frmReportWebView)main.SelectedReportWindow!;
        // Entry ids are numbered in the order the operations ran.
        Assert.Equal(["result-1", "result-2"], report.Entries.Select(e => e.Id));
        var record = JsonDocument.Parse(report.Entries[1].Record!).RootElement;
        Assert.Equal("Spearman", record.GetProperty("operation").GetString());
        Assert.Equal(2, record.GetProperty("inputs")[0].GetProperty("columns").GetArrayLength());
        // Headers are left out of the record's data, so y[1] is the second value, 1.0.
        Assert.Equal(1.0, record.GetProperty("data").GetProperty("data").GetProperty("y")[1].GetDouble());
        // x ranks as 1, 2, 3, 4 and y as 2, 1, 3, 4. The squared rank differences add to 2, so rho
        // = 1 - 6*2/(4*15) = 0.8.
        Assert.Equal(0.8, record.GetProperty("values").GetProperty("rho").GetDouble(), 10);

        var page = report.Browser.CoreWebView2!;
        // The page's ready message makes the window post its entries; the last message posted
        // lists both.
        page.RaiseWebMessageReceived("{\"type\":\"ready\"}", page.Source!.AbsoluteUri);
        Assert.Equal(2, JsonDocument.Parse(page.PostedMessages.Last()).RootElement.GetProperty("entries").GetArrayLength());

        var saved = Path.Combine(Path.GetTempPath(), "report-" + Guid.NewGuid().ToString("N") + ".htm");
        Assert.True(report.Save(saved));
        var html = File.ReadAllText(saved);
        Assert.Contains("data-result-id=\"result-1\"", html);
        Assert.Contains("data-result-id=\"result-2\"", html);
        Assert.Contains("rank correlation", html);

        // Selecting result-1 on the page decides what EditCopy puts on the clipboard.
        page.RaiseWebMessageReceived("{\"type\":\"select\",\"id\":\"result-1\"}", page.Source.AbsoluteUri);
        report.EditCopy();
        Assert.Contains("Paired t test", (string)Clipboard.GetData(DataFormats.Html));
        main.Close();
        File.Delete(saved);
    }

    [Fact]
    public void SaveAsAndOpenClosedOverAReportGiveItTheFocusBack()
    {
        using var main = new frmMain([]);
        main.Show();
        var report = main.OpenReportWindow();
        Assert.True(report.Browser.Focused);
        // The File menu's drop-down items, found by name below.
        var file = main.MainMenuStrip!.Items.Cast<ToolStripMenuItem>().Single(i => i.Text == "&File").DropDownItems;
        void Cancel(object? sender, EventArgs e)
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.GetType().Name == "DialogForm").ToArray()) dialog.Close();
        }
        // While the loop runs, the idle handler closes every visible DialogForm, so Save As and
        // Open are cancelled without a user.
        Application.Idle += Cancel;
        try
        {
            foreach (var item in new[] { "saveAsMenuItem", "openMenuItem" })
            {
                file[item]!.PerformClick();
                // After each cancelled dialog the report's browser must hold the focus again; the
                // item name labels a failure.
                Assert.True(report.Browser.Focused, item);
            }
        }
        finally
        {
            // Removed in finally, so later tests keep their dialogs even when an assertion fails.
            Application.Idle -= Cancel;
        }
        main.Close();
    }

    [Fact]
    public void OldRtfReportOpensWithItsPictureAndADamagedOneIsTold()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alrimex-rtf-" + Guid.NewGuid().ToString("N"))).FullName;
        byte[] png;
        using (var bitmap = new Bitmap(4, 3))
        using (var stream = new MemoryStream())
        {
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            png = stream.ToArray();
        }
        // The 4 by 3 PNG goes in as \pict\pngblip hex, the form in which RTF carries pictures.
        File.WriteAllText(Path.Combine(folder, "old.rtf"), @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0 Mean 12.5\par{\pict\pngblip\picw4\pich3 " + BitConverter.ToString(png).Replace("-", "") + "}}");
        // The group is never closed, so the braces don't balance.
        File.WriteAllText(Path.Combine(folder, "damaged.rtf"), @"{\rtf1 {\b unclosed");
        // An unknown code page and a malformed \' escape on the next line each make the file fail
        // to open.
        File.WriteAllText(Path.Combine(folder, "codepage.rtf"), @"{\rtf1\ansi\ansicpg99999{\fonttbl{\f0 Arial;}}\f0 Mean\par}");
        File.WriteAllText(Path.Combine(folder, "hex.rtf"), @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0 Mean \'zz\par}");
        using var main = new frmMain([]);
        main.Show();
        var told = User.Answering(() =>
        {
            main.Open(Path.Combine(folder, "old.rtf"));
            main.Open(Path.Combine(folder, "damaged.rtf"));
            main.Open(Path.Combine(folder, "codepage.rtf"));
            main.Open(Path.Combine(folder, "hex.rtf"));
        });
        // Only old.rtf opens, so there is a single report window holding a single entry.
        var entry = Assert.Single(((frmReportWebView)Assert.Single(main.MdiChildren)).Entries);
        Assert.Contains("Mean 12.5", entry.Html);
        Assert.Contains("data:image/png;base64," + Convert.ToBase64String(png), entry.Html);
        Assert.Equal(3, told.Count);
        // Messages follow the order of the Open calls, so the first comes from damaged.rtf.
        Assert.Contains("unbalanced groups", told[0]);
        Assert.All(told, message => Assert.StartsWith("Could not open", message));
        main.Close();
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ChartTextGoesToOfficeAsOutlines()
    {
        // Text with its own font size and family goes to the Office clipboard as path outlines.
        var svg = OfficeSvg.ForClipboard("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"100\" height=\"40\"><text x=\"5\" y=\"20\" font-size=\"12\" font-family=\"sans-serif\">Mean</text></svg>");
        Assert.Contains("<path", svg);
        Assert.DoesNotContain("<text", svg);
        // Centred by its group's style: kept as text, which an outline would draw off centre.
        Assert.Contains("<text", OfficeSvg.ForClipboard("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"100\" height=\"40\"><g font-size=\"12\" font-family=\"sans-serif\" style=\"fill: black; text-anchor: middle\"><text x=\"50\" y=\"20\">Mean</text></g></svg>"));
    }
}
