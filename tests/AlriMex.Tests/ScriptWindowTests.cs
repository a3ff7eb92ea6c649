/*
 * Drives the R script window, with the test acting as its page: it raises the page's web messages
 * and reads the messages the window posts back. Post stamps each action with the session id and
 * generation from the latest "session" message, so a test must wait until a session has been
 * announced. The first test goes from ready to a submitted script, its output and plot, then a
 * chart window that saves SVG and PNG and copies. The second saves a script whose worksheet data
 * file is copied beside it.
 */
using System.Text.Json;
using AlriMex.UI;
using AlriMex.UI.Scripting;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace AlriMex.Tests;

/// <summary>The R script window, with this test doing the page's part through the WebView2 stand-in.</summary>
public class ScriptWindowTests
{
    public ScriptWindowTests() => Licensed.Trial();

    /// <summary>
    /// A host under .invalid, a name reserved so that it never resolves.
    /// </summary>
    private const string Page = "https://rconsole.alrimex.invalid/index.html";

    /// <summary>Waits for a task that continues on the window's thread.</summary>
    private static void Finish(Task task)
    {
        User.Until(() => task.IsCompleted);
        // After completion, GetResult rethrows any exception the task ended with, not wrapped in
        // an AggregateException.
        task.GetAwaiter().GetResult();
    }

    private static void Post(CoreWebView2 page, string action, object? fields = null)
    {
        // Last throws if the window has posted no session message yet.
        var session = page.PostedMessages.Select(m => JsonDocument.Parse(m).RootElement).Last(m => m.GetProperty("type").GetString() == "session");
        var message = new Dictionary<string, object?>
        {
            ["channel"] = "alrimex-r-console", ["action"] = action,
            ["sessionId"] = session.GetProperty("sessionId").GetString(), ["generation"] = session.GetProperty("generation").GetInt64(),
        };
        // Each property of the anonymous object becomes a field of the message, under its own
        // name.
        foreach (var property in fields?.GetType().GetProperties() ?? []) message[property.Name] = property.GetValue(fields);
        page.RaiseWebMessageReceived(JsonSerializer.Serialize(message), Page);
    }

    [Fact]
    public void ScriptRunsShowsOutputAndPlotsAndOpensAChart()
    {
        using var main = new frmMain([]);
        main.Show();
        var window = new frmScript(null);
        main.ShowDocument(window);
        var page = window.View.Browser.CoreWebView2!;
        Assert.Equal(Page, page.Source!.AbsoluteUri);
        // The ready message carries no session fields, since none has been posted yet.
        page.RaiseWebMessageReceived("{\"channel\":\"alrimex-r-console\",\"action\":\"ready\"}", Page);
        User.Until(() => window.View.NativeState == "ready" && window.View.Session != null);

        // mean(c(2, 4, 9)) is 15 / 3 = 5, printed as "[1] 5".
        Post(page, "submit", new { source = "x <- c(2, 4, 9); mean(x); plot(x)", origin = "script" });
        // The finished event marks the end of the output, so the posted messages are complete when
        // read.
        User.Until(() => page.PostedMessages.Any(m => m.Contains("\"commandFinished\"")));
        var events = page.PostedMessages.Select(m => JsonDocument.Parse(m).RootElement).ToList();
        Assert.Contains("[1] 5", string.Concat(events.Where(e => e.GetProperty("type").GetString() == "output").Select(e => e.GetProperty("text").GetString())));
        var plot = events.Single(e => e.GetProperty("type").GetString() == "plot");
        Assert.True(File.Exists(plot.GetProperty("path").GetString()));
        // The page marks each chart as the view's copy script looks for it.
        Assert.Contains("figure.className = 'plot'", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "RConsole", "index.html")));

        // Plot id and revision name the picture to open in a chart window.
        Post(page, "openPlot", new { plotId = plot.GetProperty("plotId").GetString(), revision = plot.GetProperty("revision").GetInt64() });
        User.Until(() => Application.OpenForms.OfType<RChartWindow>().Any());
        var chart = Application.OpenForms.OfType<RChartWindow>().Single();
        User.Until(() => chart.Browser.CoreWebView2?.Source != null);
        var chartPage = chart.Browser.CoreWebView2!;
        chartPage.Navigate("https://example.org/"); // a link inside the chart, cancelled
        // The chart page reports ready at zoom 1 before any save or copy.
        chartPage.RaiseWebMessageReceived("{\"type\":\"ready\",\"zoom\":1}", chartPage.Source!.AbsoluteUri);
        var saved = Path.Combine(Path.GetTempPath(), "chart-" + Guid.NewGuid().ToString("N"));
        Finish(chart.SaveChartAsync("svg", saved + ".svg"));
        Assert.StartsWith("<svg", File.ReadAllText(saved + ".svg").TrimStart());
        // The page draws the chart as PNG; here the test gives the picture it would.
        using (var bitmap = new Bitmap(4, 3))
        using (var stream = new MemoryStream())
        {
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            // Answers a script call containing "renderPng" with a JSON result holding a PNG data
            // URL, and every other call with "null".
            chartPage.ScriptAnswer = parameters => parameters.Contains("renderPng")
                ? JsonSerializer.Serialize(new { result = new { value = "data:image/png;base64," + Convert.ToBase64String(stream.ToArray()) } }) : "null";
        }
        Finish(chart.SaveChartAsync("png", saved + ".png"));
        // The saved file has the given picture's 4 by 3 size.
        using (var image = Image.FromFile(saved + ".png")) Assert.Equal(new Size(4, 3), image.Size);
        Finish(chart.CopyChartAsync());
        Assert.True(Clipboard.GetDataObject()!.GetDataPresent("image/svg+xml"));
        window.Close();
    }

    [Fact]
    public void SavedScriptKeepsItsWorksheetDataBesideIt()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alrimex-script-" + Guid.NewGuid().ToString("N"))).FullName;
        var data = Path.Combine(folder, "import", "worksheet-data.csv");
        Directory.CreateDirectory(Path.GetDirectoryName(data)!);
        File.WriteAllText(data, "a\n1\n");
        // The script reads the CSV through the operand that WorksheetRImport builds for that path.
        var script = "worksheet_data <- " + WorksheetRImport.ReaderOperand(data) + "\nsummary(worksheet_data)\n";
        // The data path passed with the script ties the CSV to the window, so Save copies it.
        using (var window = new frmScript(null, script, data))
            Assert.True(window.Save(Path.Combine(folder, "analysis.r")));

        var saved = File.ReadAllText(Path.Combine(folder, "analysis.r"));
        var copy = Path.Combine(folder, "analysis.csv");
        // The saved script starts with a marker line naming the copy beside it, analysis.csv.
        Assert.StartsWith(WorksheetRImport.DataFileMarker + "analysis.csv\n", saved);
        Assert.True(WorksheetRImport.ReadsAsImport(saved, copy));
        Assert.Equal("a\n1\n", File.ReadAllText(copy));

        using var reopened = new frmScript(Path.Combine(folder, "analysis.r"));
        // On reopening, the view shows the script without its marker line.
        Assert.Equal(WorksheetRImport.Unmarked(saved), reopened.View.Script);
        Assert.True(reopened.Save(Path.Combine(folder, "moved.r")));
        // Saving under a new name writes a new copy named after it, moved.csv.
        Assert.True(WorksheetRImport.ReadsAsImport(File.ReadAllText(Path.Combine(folder, "moved.r")), Path.Combine(folder, "moved.csv")));
        Directory.Delete(folder, true);
        var told = new List<string>();
        reopened.View.Notice += told.Add;
        // With the folder deleted, saving to moved.r fails, and the one notice names that file.
        Assert.False(reopened.SaveContents());
        Assert.Contains("moved.r", Assert.Single(told));
    }
}
