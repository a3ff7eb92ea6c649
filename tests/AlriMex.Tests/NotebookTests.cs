using System.Text.Json;
using AlriMex.Templates;
using AlriMex.UI;
using AlriMex.UI.Scripting;
using Xunit;

namespace AlriMex.Tests;

/// <summary>A report saved as a Jupyter notebook, and the notebook opened again.</summary>
public class NotebookTests
{
    public NotebookTests() => Licensed.Trial();


    [Fact]
    public void ExportedReportOpensAgainWithItsEntriesTablesAndAScriptThatRedoesIt()
    {
        var file = Path.Combine(Path.GetTempPath(), "report-" + Guid.NewGuid().ToString("N") + ".ipynb");
        using var main = new frmMain([]);
        main.Show();
        var grid = User.Worksheet(main, [AnalysisTests.Before, AnalysisTests.After]);
        User.Answering(() =>
        {
            SdApplication.SoleInstance.Run(TemplateFactory.Operations["TPaired"], grid);
            SdApplication.SoleInstance.Run(TemplateFactory.Operations["Spearman"], grid);
        });
        var report = (frmReportWebView)main.SelectedReportWindow!;
        Assert.True(report.Save(file));

        var notebook = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
        var replay = notebook.GetProperty("cells").EnumerateArray().First(c => c.GetProperty("cell_type").GetString() == "code").GetProperty("source").GetString()!;
        // The report's paired t test: t 2.7325, df 7, p 0.0292 (t.test(x, y, paired = TRUE)).
        Assert.Contains("t = 2.7325, df = 7, p-value = 0.02923", WorksheetRTests.Rscript(replay));

        report.Close();
        grid.Close();
        var told = User.Answering(() => main.Open(file));
        Assert.True(told.Count == 0, string.Join("\n", told));
        var opened = main.MdiChildren.OfType<frmReportWebView>().Single();
        Assert.Equal(report.Entries.Select(e => (e.Id, e.Title, e.Operation, e.Html)), opened.Entries.Select(e => (e.Id, e.Title, e.Operation, e.Html)));
        Assert.Equal(JsonDocument.Parse(report.Entries[0].Record!).RootElement.GetProperty("values").GetRawText(),
            JsonDocument.Parse(opened.Entries[0].Record!).RootElement.GetProperty("values").GetRawText());
        var sheet = main.MdiChildren.OfType<frmSpreadsheetGear>().Single().Workbook.Worksheets[0];
        Assert.Equal(("before", "after", 12.1, 13.6), (sheet.Cells[0, 0].Value, sheet.Cells[0, 1].Value, sheet.Cells[1, 0].Value, sheet.Cells[8, 1].Value));
        Assert.Contains("cor.test(data[[1]], data[[2]], method = \"spearman\")", main.MdiChildren.OfType<frmScript>().Single().View.Script);
        main.Close();
        File.Delete(file);
    }

    [Fact]
    public void ChangedWorksheetValueRefusesTheExportAndAnotherKernelRefusesTheImport()
    {
        // Past 5000 values a run holds no copy of them, so the export reads the worksheet again.
        var x = new object[2502];
        var y = new object[2502];
        (x[0], y[0]) = ("x", "y");
        for (var i = 1; i < x.Length; i++) (x[i], y[i]) = ((double)i, i * 1.5 + i % 7);
        var file = Path.Combine(Path.GetTempPath(), "changed-" + Guid.NewGuid().ToString("N") + ".ipynb");
        using var main = new frmMain([]);
        main.Show();
        var grid = User.Worksheet(main, [x, y]);
        var report = main.OpenReportWindow();
        var told = User.Answering(() =>
        {
            SdApplication.SoleInstance.Run(TemplateFactory.Operations["TPaired"], grid);
            grid.Workbook.Worksheets[0].Cells[10, 1].Value = 0.0;
            Assert.False(report.Save(file));
        });
        Assert.Contains("differs from the values used by the original analysis", Assert.Single(told));

        File.WriteAllText(file, "{\"nbformat\":4,\"metadata\":{\"kernelspec\":{\"name\":\"python3\",\"language\":\"python\"}},\"cells\":[]}");
        told = User.Answering(() => main.Open(file));
        Assert.Contains("only R AlriMex notebooks can be opened", Assert.Single(told));
        main.Close();
        File.Delete(file);
    }
}
