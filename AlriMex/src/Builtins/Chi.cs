/*
 * Reads a 2×2 table of counts from the parameters and runs Pearson's chi-square on it, with and
 * without Yates's correction. Counts refuses tables that are not whole, non-negative counts.
 * RptChi2By2 builds the expected counts from the margins, then appends the odds ratio or relative
 * risk that Effect chooses from the study design. The exact test reads its table through Counts
 * too and also uses Effect.
 */
namespace AlriMex.Builtins;

using System;
using System.Collections.Generic;
using System.Linq;
using AlriMex.Templates;
using MathNet.Numerics.Distributions;

/// <summary>Chi-square test of a 2×2 table.</summary>
public static class Chi
{
    /// <summary>The four counts of the table parameter, row by row; anything but whole counts with a positive total is refused.</summary>
    internal static double[] Counts(ParameterBag parameters)
    {
        var counts = new[] { "table_a", "table_b", "table_c", "table_d" }.Select(name => parameters[name].AsDouble).ToArray();
        // c != Math.Floor(c) rejects fractions such as 2.5, and a zero total would make every
        // expected count 0/0 later on.
        if (counts.Any(c => c < 0 || c != Math.Floor(c)) || counts.Sum() <= 0)
            throw new OperationException("A 2×2 table needs four whole counts of zero or more, with a positive total.");
        return counts;
    }

    /// <summary>
    /// The effect the study design calls for, with its confidence interval: the odds ratio for a
    /// case-control study, the relative risk (exposed row over unexposed row) for a cohort.
    /// </summary>
    internal static IEnumerable<(string, object?)> Effect(double[] t, ParameterBag parameters)
    {
        // A missing study_type becomes "neither", which matches no branch, so only
        // confidence_percent comes back.
        var design = parameters.TryGetValue("study_type", out var type) ? type.AsString : "neither";
        double a = t[0], b = t[1], c = t[2], d = t[3], z = Samples.ZQuantile(Samples.Level(parameters));
        var values = new List<(string, object?)> { ("confidence_percent", Samples.Level(parameters) * 100) };
        if (design == "casecontrol" && b * c > 0)
        {
            // se is the standard error of the log odds ratio, and a zero in a or d gives ratio 0
            // with no interval. Example: 10, 5, 5, 10 gives ratio 4 and se = √0.6 ≈ 0.775, so at
            // 95% the interval is about 0.88 to 18.3.
            double ratio = a * d / (b * c), se = a * d > 0 ? Math.Sqrt(1 / a + 1 / b + 1 / c + 1 / d) : double.NaN;
            values.Add(("odds_ratio", ratio));
            if (!double.IsNaN(se)) values.AddRange([("or_lower", ratio * Math.Exp(-z * se)), ("or_upper", ratio * Math.Exp(z * se))]);
        }
        else if (design == "cohort" && a + b > 0 && c > 0)
        {
            // This divides the risk in the exposed row, a/(a+b), by the risk in the unexposed row,
            // c/(c+d). se is the standard error of the log risk ratio, and a = 0 gives ratio 0
            // with no interval.
            double ratio = a / (a + b) / (c / (c + d)), se = a > 0 ? Math.Sqrt(1 / a - 1 / (a + b) + 1 / c - 1 / (c + d)) : double.NaN;
            values.Add(("relative_risk", ratio));
            if (!double.IsNaN(se)) values.AddRange([("rr_lower", ratio * Math.Exp(-z * se)), ("rr_upper", ratio * Math.Exp(z * se))]);
        }
        return values;
    }

    /// <summary>Pearson's chi-square, uncorrected and with Yates's continuity correction.</summary>
    public static StepOutput RptChi2By2(IPreferencesAndProgressBar host, ParameterBag parameters)
    {
        var t = Counts(parameters);
        double n = t.Sum();
        double[] rows = [t[0] + t[1], t[2] + t[3]], columns = [t[0] + t[2], t[1] + t[3]];
        if (rows.Contains(0) || columns.Contains(0)) throw new OperationException("Each row and column of the table needs a count; a chi-square test can't be made with an empty one.");
        // Cell i expects its row total times its column total over n. i/2 picks the row and i%2
        // the column, so indices 0 to 3 follow a, b, c, d.
        var expected = Enumerable.Range(0, 4).Select(i => rows[i / 2] * columns[i % 2] / n).ToArray();
        // In a 2×2 table every cell deviates from its expected count by the same amount, so the
        // top-left deviation serves for all four. Example: 10, 5, 5, 10 expects 7.5 in each cell,
        // so the deviation is 2.5 and chi2 = 4·2.5²/7.5 ≈ 3.33.
        var deviation = Math.Abs(t[0] - expected[0]);
        // Capping the correction at the deviation keeps deviation − yates at zero or above. In the
        // example the correction is 0.5, so the corrected statistic is 4·2²/7.5 ≈ 2.13.
        var yates = Math.Min(.5, deviation);
        double chi2 = expected.Sum(e => deviation * deviation / e), corrected = expected.Sum(e => (deviation - yates) * (deviation - yates) / e);
        var values = new List<(string, object?)>
        {
            ("n", n), ("chi2", chi2), ("df", 1.0), ("p", 1 - ChiSquared.CDF(1, chi2)), ("chi2_yates", corrected), ("p_yates", 1 - ChiSquared.CDF(1, corrected)),
            ("minimum_expected", expected.Min()),
        };
        if (expected.Min() < 5) values.Add(("note", "An expected count is below 5: Fisher's exact test suits this table better."));
        values.AddRange(Effect(t, parameters));
        return Samples.Output(values);
    }
}
