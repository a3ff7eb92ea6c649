/*
 * Runs the licence gate as a first start and checks its outcomes: the trial offered once and then
 * remembered, cancel, a fourth wrong key, an email asked again, an expired trial in a German
 * culture, plus the main window's toolbar and a file handed over by a second start. Pass takes a
 * delegate that asks the user for a triple (null meaning cancel) and one that receives messages.
 * The constructor and Dispose both call FirstStart, so each test starts, and leaves, with an empty
 * store and zero attempts.
 */
using AlriMex.UI;
using Xunit;

namespace AlriMex.Tests;

public class StartTests : IDisposable
{
    public StartTests() => Licensed.FirstStart();

    public void Dispose() => Licensed.FirstStart();

    [Fact]
    public void FirstStartOffersTheTrialAndTheNextStartPassesWithoutAsking()
    {
        var asked = 0;
        // An answer with an empty third field starts the trial, and the delegate counts how often
        // the gate asks.
        Assert.True(frmLicence.Pass(() => { asked++; return ("tester@example.org", "", ""); }, message => Assert.Fail(message)));
        Assert.Equal(1, asked);
        // The second start must pass without asking; if it did ask, the null answer would cancel
        // and fail the assertion.
        Assert.True(frmLicence.Pass(() => { asked++; return null; }, message => Assert.Fail(message)));
        Assert.Equal(1, asked);
    }

    [Fact]
    public void CancelEndsTheProgram()
    {
        var told = new List<string>();
        // A null answer is a cancel: Pass returns false and tells nothing.
        Assert.False(frmLicence.Pass(() => null, told.Add));
        Assert.Empty(told);
    }

    [Fact]
    public void FourthWrongKeyIsARefusal()
    {
        var told = new List<string>();
        // The same wrong key comes back on every ask, so the gate tells four messages and the
        // fourth is the refusal.
        Assert.False(frmLicence.Pass(() => ("tester@example.org", "", "1234567"), told.Add));
        Assert.Equal(4, told.Count);
        Assert.Contains("four times", told[3]);
    }

    [Fact]
    public void ShortEmailIsAskedAgain()
    {
        // "a@b" is refused, and the second ask gets null and ends the gate; a third ask would
        // empty the queue and throw.
        var answers = new Queue<(string, string, string)?>([("a@b", "", ""), null]);
        var told = new List<string>();
        Assert.False(frmLicence.Pass(() => answers.Dequeue(), told.Add));
        Assert.Contains("valid email", Assert.Single(told));
    }

    [Fact]
    public void ExpiredTrialEndsTheProgramAndStaysLockedInAnyCulture()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        // de-DE writes dates as dd.MM.yyyy, so the culture must not change how the saved date is
        // read.
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            Licensed.Trial();
            // Ten days on from a start eleven days ago: the trial is over.
            typeof(frmLicence).Assembly.GetType("AlriMex.UI.License")!
                .GetMethod("ObfuscateAndSaveValue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
                .Invoke(null, ["2m3n49xjsud0", DateTime.Today.AddDays(-1).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)]);
            // Two starts in a row prove the lock holds after the first refusal.
            for (var start = 0; start < 2; start++)
            {
                var told = new List<string>();
                Assert.False(frmLicence.Pass(() => ("tester@example.org", "", ""), told.Add));
                Assert.Contains("expired", Assert.Single(told));
            }
        }
        finally
        {
            // The thread's culture is restored even when an assertion fails.
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void MainWindowHoldsTheSixteenToolbarButtons()
    {
        Licensed.Trial();
        using var main = new frmMain([]);
        // MenuStrip derives from ToolStrip, so the menu bar has to be excluded to find the
        // toolbar.
        var toolbar = main.Controls.OfType<ToolStrip>().Single(t => t is not MenuStrip);
        var names = toolbar.Items.OfType<ToolStripButton>().Select(b => b.Name.Replace("ToolStripButton", "")).ToArray();
        // Names are compared in order, with the "ToolStripButton" suffix removed.
        Assert.Equal(["new", "open", "save", "print", "undo", "redo", "cut", "copy", "paste", "find", "run", "analyse", "r", "rPlus", "ai", "help"], names);
        Assert.IsType<SharpToolbarRenderer>(toolbar.Renderer);
    }

    [Fact]
    public void FileHandedOverBySecondStartOpensInTheRunningWindow()
    {
        Licensed.Trial();
        var csv = Path.Combine(Path.GetTempPath(), "handed-" + Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(csv, "a\n1\n");
        using var main = new frmMain([]);
        main.Show();
        // The program's own sender plays the second start, asking this window to open the CSV.
        Assert.True(IpcSender.TryToTellAnotherAlriMexToOpen(csv));
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // DoEvents lets the window handle the hand-over while the test polls every 20 ms for up to
        // 10 seconds.
        while (main.MdiChildren.Length == 0 && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        // The opened file's window is titled with its file name.
        Assert.Equal(Path.GetFileName(csv), Assert.Single(main.MdiChildren).Text);
        main.Close();
        File.Delete(csv);
    }
}
