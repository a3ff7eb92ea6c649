/*
 * Declares every operation in a static table built from Create when the class is first used and
 * keyed by operation name. Each operation pairs the questions it asks, the step it invokes under a
 * builtin wrapper and an HTML report template. The template's {name} placeholders are filled from
 * the run's values. The small factory methods build fresh Parameter objects on each call, so no
 * instance is shared between operations. Common pieces, such as the interval label and the effect
 * rows, are spliced into several templates.
 */
namespace AlriMex.Templates;

using System.Collections.Generic;
using System.Linq;
using AlriMex.Builtins;
using AlriMex.Data;

/// <summary>
/// The operations the program runs, by name: their questions, the step each invokes (wrapped as
/// the builtin registry wraps it) and the report template its results fill.
/// </summary>
public static class TemplateFactory
{
    /// <summary>
    /// Create is enumerated once here; a duplicate name would make ToDictionary throw during type
    /// initialization.
    /// </summary>
    public static IReadOnlyDictionary<string, Operation> Operations { get; } = Create().ToDictionary(operation => operation.Name);

    /// <summary>
    /// Exactly two columns under the name "data"; the default mode keeps missing cells, which makes
    /// the frame report PreserveRowAlignment.
    /// </summary>
    private static Parameter Pair(DataAcquisitionMode mode = DataAcquisitionMode.NumericKeepMissing) =>
        new FrameParameter("data", "Two columns", 2, 2) { DataAcquisitionMode = mode };

    /// <summary>
    /// Exactly one column, with the frame's default acquisition mode.
    /// </summary>
    private static Parameter One() => new FrameParameter("data", "One column", 1, 1);

    /// <summary>
    /// Defaults to 0.95 through ConfidenceIntervalParameter.
    /// </summary>
    private static Parameter Confidence() => new ConfidenceIntervalParameter("confidence", "Confidence level");

    /// <summary>
    /// Named "table", so its cells are table_a to table_d; the study design defaults to "neither".
    /// </summary>
    private static Parameter[] Table() =>
    [
        new Double2By2Parameter("table", "2×2 table of counts")
        {
            RowsPrompt = "Exposure (yes/no):", TopRowPrompt = "Exposed", BottomRowPrompt = "Not exposed",
            ColumnsPrompt = "Outcome (yes/no):", LeftColumnPrompt = "Outcome", RightColumnPrompt = "No outcome",
        },
        new OptionParameter("study_type", "Study design", [("casecontrol", "Case-control"), ("cohort", "Cohort"), ("neither", "Neither")], "neither"),
        Confidence(),
    ];

    /// <summary>
    /// The section after # is kept when the help catalog resolves the page.
    /// </summary>
    private static HelpContext Help(string section) => new("analyses.htm#" + section, 0);

    /// <summary>A report table: each pair is a label and its value (placeholders as HtmlRenderer reads them).</summary>
    private static string Rows(params string[] cells) =>
        "<table class=\"alrimex-table\">\n" + string.Join("\n", Enumerable.Range(0, cells.Length / 2).Select(i => "<tr><td>" + cells[2 * i] + "</td><td>" + cells[2 * i + 1] + "</td></tr>")) + "\n</table>";

    /// <summary>
    /// Each use may append its own qualifier, as in " of the mean" or " (Welch)".
    /// </summary>
    private const string Interval = "{confidence_percent:t}% confidence interval";

    /// <summary>
    /// A property, so each use yields a new array; the chi-square and Fisher reports append these
    /// rows after their own.
    /// </summary>
    private static string[] Effect =>
    [
        "Odds ratio", "{odds_ratio}", Interval, "{or_lower} to {or_upper}",
        "Relative risk", "{relative_risk}", Interval, "{rr_lower} to {rr_upper}",
    ];

    /// <summary>
    /// Each entry gives name, title, help page, questions, steps and report template.
    /// </summary>
    private static IEnumerable<Operation> Create()
    {
        // Rows pairs cells in order, so each label must be followed by its value; with an odd
        // count the integer division drops the last cell.
        yield return new("TPaired", "Paired t test", Help("tpaired"),
            [Pair(), Confidence(), new BooleanParameter("doAgreement", "Also show the limits of agreement")],
            [new PureBuiltin("rptTPaired", Parametric.RptTPaired)],
            Rows("Columns", "{x_title:t} − {y_title:t}", "Pairs", "{n:n}", "Mean of {x_title:t}", "{mean_x}", "Mean of {y_title:t}", "{mean_y}",
                "Mean difference", "{mean_difference}", "SD of differences", "{sd_difference}", "Standard error", "{se_difference}",
                Interval, "{ci_lower} to {ci_upper}", "t", "{t}", "Degrees of freedom", "{df:n}", "Two-sided p", "{p:p}",
                "Bias", "{bias}", "Limits of agreement (bias ± 1.96 SD)", "{loa_lower} to {loa_upper}"));
        yield return new("UnivariateSummary", "Summary statistics", Help("univariatesummary"),
            [One(), Confidence()],
            [new PureBuiltin("rptUnivariateSummary", Describe.RptUnivariateSummary)],
            Rows("Column", "{x_title:t}", "Values", "{n:n}", "Mean", "{mean}", Interval + " of the mean", "{ci_lower} to {ci_upper}",
                "Variance", "{variance}", "Standard deviation", "{sd}", "Standard error of the mean", "{se}", "Median", "{median}",
                "Lower quartile", "{q1}", "Upper quartile", "{q3}", "Minimum", "{minimum}", "Maximum", "{maximum}", "Range", "{range}"));
        // Both table tests take their questions from Table; the template cells are a collection
        // expression so Effect can be spread into the params array.
        yield return new("Chi2by2", "Chi-square test (2×2)", Help("chi2by2"), Table(),
            [new SafeBuiltin("rptChi2by2", Chi.RptChi2By2)],
            Rows(["Total", "{n:n}", "Chi-square", "{chi2}", "Degrees of freedom", "{df:n}", "p", "{p:p}",
                "Chi-square with Yates's correction", "{chi2_yates}", "p (Yates)", "{p_yates:p}", "Smallest expected count", "{minimum_expected}", "Note", "{note:t}", .. Effect]));
        yield return new("ExactFisher", "Fisher's exact test", Help("exactfisher"), Table(),
            [new PureBuiltin("rptExactFisher", Exact.RptExactFisher)],
            Rows(["Total", "{n:n}", "Two-sided p", "{p:p}", "One-sided p (fewer in the top left)", "{p_less:p}", "One-sided p (more in the top left)", "{p_greater:p}", .. Effect]));
        // No confidence question, and no interval row in its template.
        yield return new("Wilcoxon", "Wilcoxon signed rank test", Help("wilcoxon"),
            [Pair()],
            [new Builtin("rptWilcoxon", Nonparametric.RptWilcoxon)],
            Rows("Columns", "{x_title:t} − {y_title:t}", "Nonzero differences", "{n:n}", "Median difference", "{median_difference}",
                "Sum of positive ranks (V)", "{v}", "Two-sided p", "{p:p}", "p value from", "{method:t}"));
        // The two columns are acquired skipping missing cells, and the template reports each
        // column's count as n_x and n_y.
        yield return new("TUnpaired", "Unpaired t test", Help("tunpaired"),
            [Pair(DataAcquisitionMode.NumericSkipMissing), Confidence()],
            [new PureBuiltin("rptTUnpaired", Parametric.RptTUnpaired)],
            Rows("Values", "{x_title:t}: {n_x:n}, {y_title:t}: {n_y:n}", "Means", "{mean_x}, {mean_y}", "Standard deviations", "{sd_x}, {sd_y}",
                "Difference of means", "{mean_difference}", Interval + " (equal variances)", "{ci_lower} to {ci_upper}",
                "t, degrees of freedom, two-sided p (equal variances)", "{t}, {df:n}, {p:p}",
                Interval + " (Welch)", "{ci_welch_lower} to {ci_welch_upper}", "t, degrees of freedom, two-sided p (Welch)", "{t_welch}, {df_welch}, {p_welch:p}"));
        yield return new("Spearman", "Spearman's rank correlation", Help("spearman"),
            [Pair()],
            [new PureBuiltin("rptSpearman", Nonparametric.RptSpearman)],
            Rows("Columns", "{x_title:t}, {y_title:t}", "Pairs", "{n:n}", "Spearman's rho", "{rho}", "Two-sided p", "{p:p}", "p value from", "{method:t}"));
        // Keeps missing cells, so the two columns are acquired with their rows aligned.
        yield return new("Agreement", "Agreement (Bland–Altman)", Help("agreement"),
            [Pair(), Confidence()],
            [new SafeBuiltin("rptAgreement", Anova.RptAgreement)],
            Rows("Columns", "{x_title:t} − {y_title:t}", "Pairs", "{n:n}", "Bias (mean difference)", "{bias}", Interval + " of the bias", "{bias_lower} to {bias_upper}",
                "SD of differences", "{sd_bias}", "Limits of agreement (bias ± 1.96 SD)", "{loa_lower} to {loa_upper}"));
        yield return new("Normality", "Shapiro–Wilk normality test", Help("normality"),
            [One()],
            [new SafeBuiltin("rptNormality", Parametric.RptNormality)],
            Rows("Column", "{x_title:t}", "Values", "{n:n}", "W", "{w}", "p", "{p:p}"));
        // Takes from one to 256 columns and passes null where the others give a report table.
        yield return new("QuickSummary", "Quick summary", Help("quicksummary"),
            [new FrameParameter("data", "Columns", 1, 256)],
            [new Builtin("quickSummary", Describe.QuickSummary)],
            null);
    }
}
