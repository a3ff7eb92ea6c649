/*
 * Checks that a report saved as an .ipynb notebook carries its entries, the data they ran on and
 * an R script that redoes them, and that opening the notebook rebuilds the report, worksheet and
 * script windows. Each test builds a main window and fills a worksheet through User.Worksheet. It
 * runs operations through SdApplication.SoleInstance inside User.Answering, which returns the
 * messages the program told the user, and then saves and opens. The second test has python3
 * rewrite the saved file as Jupyter would, and the third checks two refusals: a worksheet changed
 * after its run, and a notebook for another kernel.
 */
using System.Text.Json;
using AlriMex.Templates;
using AlriMex.UI;
using AlriMex.UI.Scripting;
using Xunit;

namespace AlriMex.Tests;

/// <summary>A report saved as a Jupyter notebook, and the notebook opened again.</summary>
public class NotebookTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test here starts behind the licence gate
    /// on the trial, as the program's start does.
    /// </summary>
    public NotebookTests() => Licensed.Trial();


    [Fact]
    public void ExportedReportOpensAgainWithItsEntriesTablesAndAScriptThatRedoesIt()
    {
        // The "N" format gives 32 hex digits with no dashes, so parallel or repeated runs never
        // share a file name.
        var file = Path.Combine(Path.GetTempPath(), "report-" + Guid.NewGuid().ToString("N") + ".ipynb");
        using var main = new frmMain([]);
        main.Show();
        // The first row holds the headers and the values follow, so the 8 pairs give the paired
        // test its df of 8 - 1 = 7.
        var grid = User.Worksheet(main, [AnalysisTests.Before, AnalysisTests.After]);
        // The list of messages that Answering returns is dropped here; only the reopening below is
        // required to tell nothing.
        User.Answering(() =>
        {
            SdApplication.SoleInstance.Run(TemplateFactory.Operations["TPaired"], grid);
            SdApplication.SoleInstance.Run(TemplateFactory.Operations["Spearman"], grid);
        });
        // The runs put their results in the selected report window; the cast reaches Save and
        // Entries, which belong to frmReportWebView.
        var report = (frmReportWebView)main.SelectedReportWindow!;
        Assert.True(report.Save(file));

        var notebook = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
        // The first code cell holds the replay. GetString needs its source as one string, not the
        // list of lines that nbformat also allows, so a list would throw here.
        var replay = notebook.GetProperty("cells").EnumerateArray().First(c => c.GetProperty("cell_type").GetString() == "code").GetProperty("source").GetString()!;
        // The report's paired t test: t 2.7325, df 7, p 0.0292 (t.test(x, y, paired = TRUE)).
        Assert.Contains("t = 2.7325, df = 7, p-value = 0.02923", WorksheetRTests.Rscript(replay));

        report.Close();
        grid.Close();
        // The assertion message joins whatever was told, so a failing open shows why.
        var told = User.Answering(() => main.Open(file));
        Assert.True(told.Count == 0, string.Join("\n", told));
        var opened = main.MdiChildren.OfType<frmReportWebView>().Single();
        // Entries are compared as ordered tuples; the records are left out here and checked only
        // through their "values" on the next line.
        Assert.Equal(report.Entries.Select(e => (e.Id, e.Title, e.Operation, e.Html)), opened.Entries.Select(e => (e.Id, e.Title, e.Operation, e.Html)));
        // Only the first record's "values" part must match as raw JSON text, so other parts of the
        // record may be rewritten by save and open.
        Assert.Equal(JsonDocument.Parse(report.Entries[0].Record!).RootElement.GetProperty("values").GetRawText(),
            JsonDocument.Parse(opened.Entries[0].Record!).RootElement.GetProperty("values").GetRawText());
        var sheet = main.MdiChildren.OfType<frmSpreadsheetGear>().Single().Workbook.Worksheets[0];
        // Row 0 holds the headers: cell [1,0] is the first "before" value, 12.1, and cell [8,1] is
        // the eighth "after" value, 13.6.
        Assert.Equal(("before", "after", 12.1, 13.6), (sheet.Cells[0, 0].Value, sheet.Cells[0, 1].Value, sheet.Cells[1, 0].Value, sheet.Cells[8, 1].Value));
        // Opening also restores a single script window whose code includes the Spearman replay.
        Assert.Contains("cor.test(data[[1]], data[[2]], method = \"spearman\")", main.MdiChildren.OfType<frmScript>().Single().View.Script);
        main.Close();
        File.Delete(file);
    }

    [Fact]
    public void NotebookRunAndSavedAgainByJupyterOpensWithItsPlot()
    {
        var file = Path.Combine(Path.GetTempPath(), "jupyter-" + Guid.NewGuid().ToString("N") + ".ipynb");
        using var main = new frmMain([]);
        main.Show();
        var grid = User.Worksheet(main, [AnalysisTests.Before, AnalysisTests.After]);
        User.Answering(() => SdApplication.SoleInstance.Run(TemplateFactory.Operations["TPaired"], grid));
        var report = (frmReportWebView)main.SelectedReportWindow!;
        Assert.True(report.Save(file));
        report.Close();
        grid.Close();
        string png;
        // A 2 by 2 PNG, base64 encoded, serves as the plot that the Python step writes into the
        // cell's output.
        using (var bitmap = new Bitmap(2, 2))
        using (var stream = new MemoryStream())
        {
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            png = Convert.ToBase64String(stream.ToArray());
        }
        // Jupyter keeps the R cell's plot and saves the notebook as Python's json writes it (14.3, not 14.300000000000001).
        const string save = "import json, sys\nnotebook = json.load(open(sys.argv[1], encoding='utf-8'))\n"
            + "next(c for c in notebook['cells'] if c['cell_type'] == 'code')['outputs'] = [{'output_type': 'display_data', 'metadata': {}, 'data': {'image/png': sys.argv[2] + '\\n'}}]\n"
            + "json.dump(notebook, open(sys.argv[1], 'w', encoding='utf-8'), indent=1, sort_keys=True, ensure_ascii=False)\n"
            + "notebook['metadata']['alrimex']['entries'][0]['record']['data']['data']['before'][1] = 14.4\n"
            + "json.dump(notebook, open(sys.argv[1] + '.changed.ipynb', 'w', encoding='utf-8'))\n";
        // "-" makes python3 read its program from standard input. The file path is quoted for
        // spaces, and the base64 text, which holds none, goes as argv[2].
        using (var python = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", "- \"" + file + "\" " + png) { UseShellExecute = false, RedirectStandardInput = true })!)
        {
            python.StandardInput.Write(save);
            // Closing standard input ends the program text; waiting for exit comes before the file
            // is read back.
            python.StandardInput.Close();
            python.WaitForExit();
            Assert.Equal(0, python.ExitCode);
        }
        Assert.DoesNotContain("14.300000000000001", File.ReadAllText(file));

        // The changed copy has before[1] edited to 14.4, so opening it must tell exactly one
        // message about the conflict with the held values.
        var told = User.Answering(() => main.Open(file + ".changed.ipynb"));
        Assert.Contains("conflicts with the original held input values", Assert.Single(told));
        // The unchanged data, saved again sorted and indented with a plot output, must open
        // without any message.
        told = User.Answering(() => main.Open(file));
        Assert.True(told.Count == 0, string.Join("\n", told));
        var entry = main.MdiChildren.OfType<frmReportWebView>().Single().Entries.Single();
        // The expected src has no trailing newline after the base64, although the Python step
        // appended "\n", so the reader must drop it.
        Assert.Contains("<img src=\"data:image/png;base64," + png + "\" alt=\"Saved notebook R output\">", entry.Html);
        main.Close();
        File.Delete(file);
        File.Delete(file + ".changed.ipynb");
    }

    [Fact]
    public void ChangedWorksheetValueRefusesTheExportAndAnotherKernelRefusesTheImport()
    {
        // Past 5000 values a run holds no copy of them, so the export reads the worksheet again.
        var x = new object[2502];
        // 2502 rows are a header plus 2501 values in each column, 5002 values in all, just past
        // the 5000 limit.
        var y = new object[2502];
        (x[0], y[0]) = ("x", "y");
        // y is 1.5i + i mod 7, so at i = 10 it is 15 + 3 = 18.
        for (var i = 1; i < x.Length; i++) (x[i], y[i]) = ((double)i, i * 1.5 + i % 7);
        var file = Path.Combine(Path.GetTempPath(), "changed-" + Guid.NewGuid().ToString("N") + ".ipynb");
        using var main = new frmMain([]);
        main.Show();
        var grid = User.Worksheet(main, [x, y]);
        // The report window is opened first, so the run below reports into this window.
        var report = main.OpenReportWindow();
        var told = User.Answering(() =>
        {
            SdApplication.SoleInstance.Run(TemplateFactory.Operations["TPaired"], grid);
            // Cell [10,1] is y at i = 10 (18), set to 0 after the run. The export reads the sheet
            // again, finds the difference and refuses, so Save returns false and tells one
            // message.
            grid.Workbook.Worksheets[0].Cells[10, 1].Value = 0.0;
            Assert.False(report.Save(file));
        });
        Assert.Contains("differs from the values used by the original analysis", Assert.Single(told));

        // A minimal nbformat 4 notebook with a python3 kernelspec and no cells; only its kernel
        // should cause the refusal.
        File.WriteAllText(file, "{\"nbformat\":4,\"metadata\":{\"kernelspec\":{\"name\":\"python3\",\"language\":\"python\"}},\"cells\":[]}");
        told = User.Answering(() => main.Open(file));
        Assert.Contains("only R AlriMex notebooks can be opened", Assert.Single(told));
        main.Close();
        File.Delete(file);
    }
}
