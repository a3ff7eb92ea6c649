/*
 * Plays the Learning page's side against the host. It opens the view from the ai button, records
 * every script the host runs in the page, posts the page's messages back stamped with the view's
 * generation, and reads answers out of the learningNative calls. The tests check three things: the
 * tutor runs an analysis into the report with the Analyse command's numbers, it refuses a table
 * with a fraction, and it quotes an imported course PDF.
 */
using System.Text.Json;
using AlriMex.Templates;
using AlriMex.UI;
using AlriMex.UI.Learning;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace AlriMex.Tests;

/// <summary>The Learning window, with this test doing its page's part, over the tutor's stand-in app server.</summary>
public class LearningTests
{
    public LearningTests()
    {
        Licensed.Trial();
        // xUnit constructs the class for each test, so every test sets the app server path before
        // it opens a window.
        Environment.SetEnvironmentVariable("ALRIMEX_TUTOR_APP_SERVER", Path.Combine(AppContext.BaseDirectory, "TutorServer.exe"));
    }


    /// <summary>The page of the Learning window the ai button opens over the active worksheet, loaded, with the tutor signed in.</summary>
    private static (LearningView View, CoreWebView2 Page, List<string> Calls) Open(frmMain main, frmSpreadsheetGear grid)
    {
        // Activating the grid first makes it the active worksheet that the ai button opens
        // Learning over.
        grid.Activate();
        main.Controls.OfType<ToolStrip>().Single(t => t is not MenuStrip).Items["aiToolStripButton"]!.PerformClick();
        var view = main.MdiChildren.OfType<LearningView>().Single();
        User.Until(() => view.Browser.CoreWebView2?.Source != null);
        var page = view.Browser.CoreWebView2!;
        var calls = new List<string>();
        // Each script the host runs in the page is recorded and answered with JSON null.
        page.ScriptAnswer = script => { calls.Add(script); return "null"; };
        Post(view, new { type = "loaded" });
        // The host answers the loaded message with a state call; waiting for that call finishes
        // the page handshake before signing in.
        User.Until(() => calls.Any(c => c.StartsWith("learningNative(\"state\"")));
        var tutor = main.Learning.Tutor;
        User.Wait(tutor.SignInAsync());
        User.Until(() => tutor.Email != null);
        return (view, page, calls);
    }

    private static void Post(LearningView view, object message)
    {
        var fields = JsonSerializer.SerializeToNode(message)!.AsObject();
        // Every posted message carries the view's current Generation.
        fields["viewGeneration"] = view.Generation;
        view.Browser.CoreWebView2!.RaiseWebMessageReceived(fields.ToJsonString(), LearningView.Page);
    }

    /// <summary>The value of a call of the page's learningNative(action, value).</summary>
    private static JsonElement Value(string call) => JsonDocument.Parse(call.Substring(call.IndexOf(',') + 1).TrimEnd(')')).RootElement;

    /// <summary>Asks a question as the page does; the text of the reply or notice the host gives back.</summary>
    private static string Ask(LearningView view, List<string> calls, string question, bool share = true)
    {
        var before = calls.Count;
        // The id is reply- plus the number of calls so far, for example reply-5 when five calls
        // have been recorded.
        Post(view, new { type = "ask", id = "reply-" + before, text = question, lessonId = "", shareWorkbooks = share });
        User.Until(() => calls.Skip(before).Any(c => c.StartsWith("learningNative(\"reply\"") || c.StartsWith("learningNative(\"notice\"")));
        // Partial calls are skipped, and the last other call is the answer: a bare string is
        // returned as it is, an object by its text property.
        var answer = Value(calls.Skip(before).Last(c => !c.StartsWith("learningNative(\"partial\"")));
        return answer.ValueKind == JsonValueKind.String ? answer.GetString()! : answer.GetProperty("text").GetString()!;
    }

    [Fact]
    public void TutorRunsThePairedTTestIntoTheReportWithTheAnalyseCommandsNumbers()
    {
        using var main = new frmMain([]);
        main.Show();
        var grid = User.Worksheet(main, [AnalysisTests.Before, AnalysisTests.After]);
        var report = main.OpenReportWindow();
        // The Analyse command runs once first, so entry 0 is its result and the tutor's run must
        // add entry 1 with the same HTML.
        User.Answering(() => SdApplication.SoleInstance.Run(TemplateFactory.Operations["TPaired"], grid));
        var (view, _, calls) = Open(main, grid);

        var reply = Ask(view, calls, "Please run a paired t test on my worksheet.");
        Assert.Contains("AlriMex ran TPaired", reply);
        Assert.Equal(2, report.Entries.Count);
        Assert.Equal(report.Entries[0].Html, report.Entries[1].Html);
        Assert.Contains("2.7325", report.Entries[1].Html);
        Assert.Equal("TPaired", JsonDocument.Parse(report.Entries[1].Record!).RootElement.GetProperty("operation").GetString());
        main.Close();
    }

    [Fact]
    public void TableWithAFractionIsRefusedWithTheCalculationsMessage()
    {
        using var main = new frmMain([]);
        main.Show();
        // The 2.5 cell is not a whole count, so the chi-square request is refused with the
        // calculation's own message.
        var grid = User.Worksheet(main, [[3.0, 2.5], [0.0, 1.0]]);
        main.OpenReportWindow();
        var (view, _, calls) = Open(main, grid);
        Assert.Contains("A contingency table requires nonnegative whole counts, no missing cells, and a positive total.", Ask(view, calls, "Is there an association? Use a chi-square test."));
        main.Close();
    }

    [Fact]
    public void CoursePackExcerptReachesTheTutor()
    {
        var pdf = Path.Combine(Path.GetTempPath(), "course-" + Guid.NewGuid().ToString("N") + ".pdf");
        var builder = new UglyToad.PdfPig.Writer.PdfDocumentBuilder();
        var font = builder.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
        builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText("Paired differences measure change within each subject.", 12, new UglyToad.PdfPig.Core.PdfPoint(40, 700), font);
        // Writes a one-page A4 PDF with PdfPig, holding a single line of text.
        File.WriteAllBytes(pdf, builder.Build());
        using var main = new frmMain([]);
        main.Show();
        var grid = User.Worksheet(main, [AnalysisTests.Before, AnalysisTests.After]);
        var (view, page, calls) = Open(main, grid);
        // An outside link on the course page is cancelled there, and Learning goes on.
        page.Navigate("http://example.org/");
        // Navigating to an outside address must not leave the view needing recovery.
        Assert.False(view.NeedsRecovery);

        User.Wait(main.Learning.ImportPackAsync(view, [pdf]).ContinueWith(_ => 0));
        // The last call the host made passes the imported pack, whose document is titled by file
        // name and page.
        var pack = Value(calls.Last());
        Assert.Equal(Path.GetFileName(pdf) + " · page 1", pack.GetProperty("documents")[0].GetProperty("title").GetString());
        // The pack is saved in the page state with an empty conversation, and the next question,
        // which shares no workbooks, is answered from it.
        Post(view, new { type = "save", state = new { conversation = Array.Empty<object>(), packs = new[] { pack } } });
        var reply = Ask(view, calls, "What do paired differences measure?", share: false);
        Assert.Contains("From your course, " + Path.GetFileName(pdf) + " · page 1: Paired differences measure change within each subject.", reply);
        main.Close();
        File.Delete(pdf);
    }
}
