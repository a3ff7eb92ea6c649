using System.Reflection;
using AlriMex.Templates;
using AlriMex.UI;
using Xunit;

namespace AlriMex.Tests;

/// <summary>
/// The analyses, run as a user runs them: values in a worksheet, the columns selected, the
/// Analyse menu's item clicked and its dialog answered; the numbers are R's on the same data.
/// </summary>
public class AnalysisTests
{
    public AnalysisTests() => Licensed.Trial();

    internal static readonly object[] Before = ["before", 12.1, 14.3, 11.8, 15.2, 13.9, 12.7, 16.1, 14.8];
    internal static readonly object[] After = ["after", 11.4, 13.9, 12.2, 14.1, 13.1, 12.9, 15.0, 13.6];

    private sealed record Outcome(string Html, List<string> Told, int Entries);

    /// <summary>
    /// Puts the columns from A1, selects them as far as the longest, clicks the menu item of the
    /// operation and answers its dialog (after <paramref name="answer"/> changes it); message boxes
    /// are read and closed. With <paramref name="search"/>, the analyse button's search finds
    /// the item by its name instead.
    /// </summary>
    private static Outcome Run(string label, object[][] columns, Action<Form>? answer = null, bool search = false)
    {
        using var main = new frmMain([]);
        main.Show();
        User.Worksheet(main, columns);
        var told = User.Answering(() =>
        {
            if (search)
            {
                var toolbar = main.Controls.OfType<ToolStrip>().Single(t => t is not MenuStrip);
                toolbar.Items["analyseToolStripButton"]!.PerformClick();
                var picker = (WorksheetCommandPicker)typeof(frmMain).GetField("picker", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(main)!;
                var panel = ((ToolStripControlHost)picker.Items[0]).Control;
                Assert.Equal(new Point(picker.Padding.Left, picker.Padding.Top), panel.Location);
                panel.Controls.Find("worksheetCommandSearch", true).Single().Text = label;
                typeof(WorksheetCommandPicker).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(picker, [new Message(), Keys.Enter]);
            }
            else
            {
                var item = main.MainMenuStrip!.Items.Cast<ToolStripMenuItem>().Single(i => i.Text == "&Analyse").DropDownItems.Cast<ToolStripMenuItem>()
                .SelectMany(group => group.DropDownItems.Cast<ToolStripMenuItem>()).Single(i => i.Text == label);
                Assert.True(item.Enabled);
                item.PerformClick();
            }
        }, answer);
        var report = main.SelectedReportWindow as frmReportWebView;
        var outcome = new Outcome(report?.Entries.LastOrDefault()?.Html ?? "", told, report?.Entries.Count ?? 0);
        main.Close();
        return outcome;
    }

    private static void Level(Form dialog, decimal percent) => dialog.Controls.Find("confidence", true).OfType<NumericUpDown>().Single().Value = percent;

    private static void Holds(string html, params string[] values) => Assert.All(values, value => Assert.Contains(value, html));

    [Fact]
    public void PairedTTestFoundByTheAnalyseSearchAtTheAskedLevelWithTheLimitsOfAgreement()
    {
        var outcome = Run("Paired t test", [Before, After], dialog =>
        {
            Level(dialog, 90);
            dialog.Controls.Find("doAgreement", true).OfType<CheckBox>().Single().Checked = true;
        }, search: true);
        // t.test(x, y, paired = TRUE, conf.level = 0.9): 0.5875, t 2.7325, df 7, p 0.0292, CI 0.1802 to 0.9948;
        // mean(d) -/+ 1.96 * sd(d): -0.6044 to 1.7794
        Holds(outcome.Html, "0.5875", "2.7325", ">7<", "0.0292", "90% confidence interval", "0.1802 to 0.9948", "-0.6044 to 1.7794");
    }

    [Fact]
    public void WindowChosenFromTheWindowMenuGetsTheCommandsAndTheNextResult()
    {
        using var main = new frmMain([]);
        main.Show();
        var grid = User.Worksheet(main, [Before, After]);
        User.Answering(() => SdApplication.SoleInstance.Run(TemplateFactory.Operations["TPaired"], grid));
        var first = (frmReportWebView)main.SelectedReportWindow!;
        var second = main.OpenReportWindow();
        // Mono activates a window chosen from the Window menu (as a click on its title bar) without MdiChildActivate.
        ToolStripItem Window(Form form) => main.MainMenuStrip!.MdiWindowListItem!.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text.EndsWith(" " + form.Text));
        Window(first).PerformClick();
        Window(grid).PerformClick();
        var item = main.MainMenuStrip!.Items.Cast<ToolStripMenuItem>().Single(i => i.Text == "&Analyse").DropDownItems.Cast<ToolStripMenuItem>()
            .SelectMany(group => group.DropDownItems.Cast<ToolStripMenuItem>()).Single(i => i.Text == "Spearman's rank correlation");
        Assert.True(item.Enabled);
        User.Answering(item.PerformClick);
        Assert.Equal(["Paired t test", "Spearman's rank correlation"], first.Entries.Select(e => e.Title));
        Assert.Empty(second.Entries);
        main.Close();
    }

    [Fact]
    public void SearchHelpLinkOpensTheHelpIndexOnTheTypedWords()
    {
        using var main = new frmMain([]);
        main.Show();
        var grid = User.Worksheet(main, [Before, After]);
        main.Controls.OfType<ToolStrip>().Single(t => t is not MenuStrip).Items["analyseToolStripButton"]!.PerformClick();
        var picker = (WorksheetCommandPicker)typeof(frmMain).GetField("picker", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(main)!;
        var panel = ((ToolStripControlHost)picker.Items[0]).Control;
        panel.Controls.Find("worksheetCommandSearch", true).Single().Text = "wilcox";
        var link = panel.Controls.OfType<LinkLabel>().Single();
        Assert.True(link.Visible);
        // A click on the link's right end, where its right-aligned text is drawn.
        var click = new MouseEventArgs(MouseButtons.Left, 1, link.Width - 5, link.Height / 2, 0);
        typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(link, [click]);
        typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(link, [click]);
        Assert.False(picker.Visible);
        var index = (ToolStripDropDown)typeof(frmMain).GetField("helpIndex", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(main)!;
        Assert.True(index.Visible);
        Assert.Equal(["Wilcoxon"], ((ToolStripControlHost)index.Items[0]).Control.Controls.OfType<ListBox>().Single().Items.Cast<object>().Select(i => i.ToString()));
        index.Close();
        Assert.False(User.KeysHeld);
        Assert.True(grid.View.Focused);
        main.Close();
    }

    [Fact]
    public void SummaryStatisticsOfOneColumn()
    {
        // mean, var, sd, sd/sqrt(n), quantile(x, c(.25, .5, .75)), t.test(x)$conf.int of x
        Holds(Run("Summary statistics", [Before]).Html, "13.8625", "2.3684", "1.5390", "0.5441", "12.5500", "14.1000", "14.9000", "12.5759 to 15.1491");
    }

    [Fact]
    public void QuickSummaryIsToldAsText()
    {
        var outcome = Run("Quick summary", [Before, After]);
        Assert.Equal(0, outcome.Entries);
        Assert.Contains("before: n = 8, mean = 13.8625, SD = 1.5390, median = 14.1000, min = 11.8000, max = 16.1000", Assert.Single(outcome.Told));
    }

    [Fact]
    public void UnpairedTTestWithEqualVariancesAndWelch()
    {
        // t.test(x, y, var.equal = TRUE): t 0.8694, df 14, p 0.3993, CI -0.8619 to 2.0369
        // t.test(x, y): t 0.8694, df 12.8684, p 0.4006, CI -0.8739 to 2.0489
        Holds(Run("Unpaired t test", [Before, After]).Html, "0.8694, 14, 0.3993", "-0.8619 to 2.0369", "0.8694, 12.8684, 0.4006", "-0.8739 to 2.0489");
    }

    [Fact]
    public void ShapiroWilkBelowAndAboveTwelveValues()
    {
        // shapiro.test(x): W 0.9519, p 0.7306
        Holds(Run("Shapiro–Wilk normality test", [Before]).Html, "0.9519", "0.7306");
        // shapiro.test(c(3.1, 4.7, 2.2, 5.9, 6.3, 1.8, 7.4, 4.1, 5.5, 2.9, 6.8, 3.6)): W 0.9573, p 0.7446
        Holds(Run("Shapiro–Wilk normality test", [["a", 3.1, 4.7, 2.2, 5.9, 6.3, 1.8, 7.4, 4.1, 5.5, 2.9, 6.8, 3.6]]).Html, "0.9573", "0.7446");
    }

    [Fact]
    public void WilcoxonExactAndWithTiesAndZeros()
    {
        // wilcox.test(x, y, paired = TRUE): V 33, p 0.0391 (exact)
        Holds(Run("Wilcoxon signed rank test", [Before, After]).Html, "33.0000", "0.0391", "exact");
        // wilcox.test(1:8, c(2, 2, 1, 1, 1, 3, 4, 4), paired = TRUE): V 27, p 0.0330 (normal approximation, corrected)
        var ties = Run("Wilcoxon signed rank test", [["x", 1.0, 2.0, 3.0, 4.0, 5.0, 6.0, 7.0, 8.0], ["y", 2.0, 2.0, 1.0, 1.0, 1.0, 3.0, 4.0, 4.0]]);
        Holds(ties.Html, "27.0000", "0.0330", "normal approximation");
        Assert.Contains("normal approximation", Assert.Single(ties.Told));
    }

    [Fact]
    public void SpearmanExactEdgeworthAndWithTies()
    {
        object[] a = ["a", 3.1, 4.7, 2.2, 5.9, 6.3, 1.8, 7.4, 4.1, 5.5, 2.9, 6.8, 3.6];
        // cor.test(x, y, method = "spearman"): rho 0.9524, p 0.0011 (exact)
        Holds(Run("Spearman's rank correlation", [Before, After]).Html, "0.9524", "0.0011", "exact");
        // cor.test(a, c(5.0, 3.1, 2.8, 6.9, 4.7, 4.1, 5.2, 1.3, 6.0, 3.4, 2.9, 4.4), method = "spearman"): rho 0.3636, p 0.2463
        Holds(Run("Spearman's rank correlation", [a, ["b", 5.0, 3.1, 2.8, 6.9, 4.7, 4.1, 5.2, 1.3, 6.0, 3.4, 2.9, 4.4]]).Html, "0.3636", "0.2463", "Edgeworth");
        // the same with 2.8 twice: rho 0.3328, p 0.2906 (t approximation)
        Holds(Run("Spearman's rank correlation", [a, ["b", 5.0, 3.1, 2.8, 6.9, 4.7, 4.1, 5.2, 1.3, 6.0, 3.4, 2.8, 4.4]]).Html, "0.3328", "0.2906", "t approximation");
    }

    [Fact]
    public void AgreementGivesTheBiasAndItsLimits()
    {
        // t.test(x - y): 0.5875, CI 0.0791 to 1.0959; sd(x - y) 0.6081; limits -0.6044 to 1.7794
        Holds(Run("Agreement (Bland–Altman)", [Before, After]).Html, "0.5875", "0.0791 to 1.0959", "0.6081", "-0.6044 to 1.7794");
    }

    private static void Design(Form dialog, int index) => dialog.Controls.Find("study_type", true).OfType<ComboBox>().Single().SelectedIndex = index;

    [Fact]
    public void ChiSquareOfATableWithTheEffectItsDesignCallsFor()
    {
        object[][] table = [[12.0, 7.0], [5.0, 15.0]];
        // chisq.test(matrix(c(12, 7, 5, 15), 2), correct = FALSE): 5.7696, p 0.0163; with Yates: 4.3221, p 0.0376;
        // odds ratio 12 * 15 / (5 * 7) with exp(log(OR) -/+ qnorm(.975) * sqrt(1/12 + 1/5 + 1/7 + 1/15))
        var caseControl = Run("Chi-square test (2×2)", table, dialog => Design(dialog, 0)).Html;
        Holds(caseControl, "5.7696", "0.0163", "4.3221", "0.0376", "5.1429", "1.2991 to 20.3601");
        Assert.DoesNotContain("Relative risk", caseControl);
        // relative risk (12/17) / (7/22) with exp(log(RR) -/+ qnorm(.975) * sqrt(1/12 - 1/17 + 1/7 - 1/22))
        Holds(Run("Chi-square test (2×2)", table, dialog => Design(dialog, 1)).Html, "2.2185", "1.1191 to 4.3981");
    }

    [Fact]
    public void FisherExactTestOfATable()
    {
        // fisher.test(matrix(c(12, 7, 5, 15), 2)): p 0.0248; alternative "less" 0.9971, "greater" 0.0182
        Holds(Run("Fisher's exact test", [[12.0, 7.0], [5.0, 15.0]], dialog => Design(dialog, 2)).Html, "0.0248", "0.9971", "0.0182");
    }

    [Fact]
    public void MistakesInTheSelectionAreToldAndNothingIsReported()
    {
        var one = Run("Paired t test", [Before]);
        Assert.Contains("Select 2 columns", Assert.Single(one.Told));
        var wide = Run("Chi-square test (2×2)", [[12.0, 7.0, 3.0], [5.0, 15.0, 4.0]]);
        Assert.Contains("2×2 table", Assert.Single(wide.Told));
        var text = Run("Paired t test", [["before", 1.0, "n/a", 3.0], After]);
        Assert.Contains("holds text in cell A3", Assert.Single(text.Told));
        var constant = Run("Paired t test", [["x", 1.0, 2.0, 3.0], ["y", 0.0, 1.0, 2.0]]);
        Assert.Contains("differences are all the same", Assert.Single(constant.Told));
        Assert.All([one, wide, text, constant], outcome => Assert.Equal(0, outcome.Entries));
    }
}
