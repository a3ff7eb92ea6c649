namespace AlriMex.Builtins;

using System;
using System.Linq;
using AlriMex.Templates;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;

/// <summary>Rank tests: Wilcoxon's signed rank test and Spearman's rank correlation.</summary>
public static class Nonparametric
{
    /// <summary>
    /// Signed rank test of the first column minus the second. Zero differences are dropped; the
    /// p value is exact below 50 pairs without ties or zeros, else from the normal approximation
    /// with continuity and tie corrections, which the host is warned of.
    /// </summary>
    public static StepOutput RptWilcoxon(ITemplateHost host, ParameterBag parameters)
    {
        var frame = Samples.Frame(parameters);
        var (x, y) = Samples.Pairs(frame, 1);
        var all = x.Zip(y, (a, b) => a - b).ToArray();
        var d = all.Where(v => v != 0).ToArray();
        if (d.Length == 0) throw new OperationException("Every pair is equal; the signed rank test needs a difference.");
        var ranks = Samples.Ranks(d.Select(Math.Abs).ToArray(), out var ties);
        int n = d.Length;
        var v = Enumerable.Range(0, n).Where(i => d[i] > 0).Sum(i => ranks[i]);
        double p;
        string method;
        if (n < 50 && ties == 0 && d.Length == all.Length)
        {
            // Counts of the ways each rank sum arises, ranks 1..n each in or out.
            var ways = new double[n * (n + 1) / 2 + 1];
            ways[0] = 1;
            for (var rank = 1; rank <= n; rank++)
                for (var s = ways.Length - 1; s >= rank; s--) ways[s] += ways[s - rank];
            var total = Math.Pow(2, n);
            double Lower(int q) => ways.Take(q + 1).Sum() / total;
            p = Math.Min(1, 2 * (v > n * (n + 1) / 4.0 ? 1 - Lower((int)v - 1) : Lower((int)v)));
            method = "exact";
        }
        else
        {
            var z = v - n * (n + 1) / 4.0;
            var sigma = Math.Sqrt(n * (n + 1) * (2 * n + 1) / 24.0 - ties / 48);
            z = (z - Math.Sign(z) * .5) / sigma;
            p = 2 * Math.Min(Normal.CDF(0, 1, z), Normal.CDF(0, 1, -z));
            method = "normal approximation";
            host.Warning("Ties or zero differences: the p value comes from the normal approximation.", "Wilcoxon signed rank test");
        }
        return Samples.Output([
            ("x_title", frame.Column(0).Title), ("y_title", frame.Column(1).Title), ("n", (double)n), ("v", v), ("p", p), ("method", method),
            ("median_difference", Samples.Quantile(all, .5)),
        ]);
    }

    /// <summary>
    /// Spearman's rho and its two-sided p value: without ties, the exact distribution of the
    /// rank statistic S up to 9 pairs and its Edgeworth series above (AS 89); with ties, the t
    /// approximation.
    /// </summary>
    public static StepOutput RptSpearman(ParameterBag parameters)
    {
        var frame = Samples.Frame(parameters);
        var (x, y) = Samples.Pairs(frame, 3);
        double tiesX, tiesY;
        double[] rx = Samples.Ranks(x, out tiesX), ry = Samples.Ranks(y, out tiesY);
        if (rx.Distinct().Count() == 1 || ry.Distinct().Count() == 1) throw new OperationException("A column is constant; its rank correlation is undefined.");
        int n = x.Length;
        var rho = Samples.Correlation(rx, ry);
        double p;
        string method;
        if (tiesX + tiesY > 0 || n >= 1290)
        {
            var t = rho / Math.Sqrt((1 - rho * rho) / (n - 2));
            p = Math.Min(1, Samples.TwoSidedT(t, n - 2));
            method = "t approximation";
        }
        else
        {
            var s = Math.Round((Math.Pow(n, 3) - n) * (1 - rho) / 6);
            p = Math.Min(1, 2 * (s > (Math.Pow(n, 3) - n) / 6 ? Upper(n, s) : 1 - Upper(n, s + 2)));
            method = n <= 9 ? "exact" : "Edgeworth series";
        }
        return Samples.Output([("x_title", frame.Column(0).Title), ("y_title", frame.Column(1).Title), ("n", (double)n), ("rho", rho), ("p", p), ("method", method)]);
    }

    /// <summary>P(S ≥ s) for n pairs without ties.</summary>
    private static double Upper(int n, double s)
    {
        if (s <= 0) return 1;
        if (s > (Math.Pow(n, 3) - n) / 3) return 0;
        if (n <= 9)
        {
            var permutation = Enumerable.Range(1, n).ToArray();
            long count = 0, all = 0;
            void Permute(int k)
            {
                if (k == n)
                {
                    all++;
                    if (permutation.Select((r, i) => (double)(r - i - 1) * (r - i - 1)).Sum() >= s) count++;
                    return;
                }
                for (var i = k; i < n; i++)
                {
                    (permutation[k], permutation[i]) = (permutation[i], permutation[k]);
                    Permute(k + 1);
                    (permutation[k], permutation[i]) = (permutation[i], permutation[k]);
                }
            }
            Permute(0);
            return (double)count / all;
        }
        double b = 1.0 / n, x = (6 * (s - 1) * b / (n * (double)n - 1) - 1) * Math.Sqrt(1 / b - 1), y = x * x;
        var u = x * b * (.2274 + b * (.2531 + .1745 * b) + y * (-.0758 + b * (.1033 + .3932 * b) - y * b * (.0879 + .0151 * b - y * (.0072 - .0831 * b + y * b * (.0131 - 4.6e-4 * y)))));
        return Math.Max(0, Math.Min(1, u / Math.Exp(y / 2) + 1 - Normal.CDF(0, 1, x)));
    }
}
