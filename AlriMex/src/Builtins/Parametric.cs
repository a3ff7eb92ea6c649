/*
 * Runs t tests on two columns and the Shapiro–Wilk normality test on one. The paired test works on
 * row-wise differences taken from rows complete in both columns, and it can add the Bland–Altman
 * limits from Anova. The unpaired test reads each column's present values separately and reports
 * both the pooled and the Welch results. The normality test sorts the values, gets the weights
 * from Coefficients, forms W, and turns W into a p value with ShapiroP; Poly evaluates the
 * polynomials that both of these use.
 */
namespace AlriMex.Builtins;

using System;
using System.Collections.Generic;
using System.Linq;
using AlriMex.Templates;
using MathNet.Numerics.Distributions;

/// <summary>t tests and the test of normality.</summary>
public static class Parametric
{
    /// <summary>Paired t test of the first column minus the second, with the limits of agreement when asked.</summary>
    public static StepOutput RptTPaired(ParameterBag parameters)
    {
        var frame = Samples.Frame(parameters);
        // Only rows where both cells hold a value are kept, and fewer than two such rows are
        // refused.
        var (x, y) = Samples.Pairs(frame, 2);
        var d = x.Zip(y, (a, b) => a - b).ToArray();
        double n = d.Length, mean = Samples.Mean(d), sd = Math.Sqrt(Samples.Variance(d)), se = sd / Math.Sqrt(n);
        // Identical differences give se = 0 and an undefined t, so the test stops here.
        if (sd == 0) throw new OperationException("The differences are all the same; a t test needs them to vary.");
        var level = Samples.Level(parameters);
        var values = new List<(string, object?)>
        {
            ("x_title", frame.Column(0).Title), ("y_title", frame.Column(1).Title), ("n", n), ("mean_x", Samples.Mean(x)), ("mean_y", Samples.Mean(y)),
            ("mean_difference", mean), ("sd_difference", sd), ("se_difference", se), ("t", mean / se), ("df", n - 1), ("p", Samples.TwoSidedT(mean / se, n - 1)),
        };
        values.AddRange(Samples.MeanInterval("ci", mean, se, n - 1, level));
        // The limits of agreement are added only when doAgreement is present and true.
        if (parameters.TryGetValue("doAgreement", out var agreement) && agreement.AsBoolean) values.AddRange(Anova.Agreement(d));
        return Samples.Output(values);
    }

    /// <summary>Unpaired t test of two independent samples, with equal variances and with Welch's correction.</summary>
    public static StepOutput RptTUnpaired(ParameterBag parameters)
    {
        var frame = Samples.Frame(parameters);
        double[] x = Samples.Column(frame, 0, 2), y = Samples.Column(frame, 1, 2);
        double n1 = x.Length, n2 = y.Length, v1 = Samples.Variance(x), v2 = Samples.Variance(y), difference = Samples.Mean(x) - Samples.Mean(y);
        if (v1 == 0 && v2 == 0) throw new OperationException("Both samples are constant; a t test needs them to vary.");
        var level = Samples.Level(parameters);
        // The pooled variance weights each sample's variance by its degrees of freedom. Example:
        // n1 = n2 = 5, v1 = 4 and v2 = 6 give a pooled variance of 5 and se = √(5·0.4) ≈ 1.41 on 8
        // df.
        double df = n1 + n2 - 2, se = Math.Sqrt(((n1 - 1) * v1 + (n2 - 1) * v2) / df * (1 / n1 + 1 / n2));
        // These are the Welch–Satterthwaite degrees of freedom. With the numbers above, welchSe =
        // √(0.8 + 1.2) ≈ 1.41 and df = 4 / (0.64/4 + 1.44/4) ≈ 7.69.
        double welchSe = Math.Sqrt(v1 / n1 + v2 / n2), welchDf = Math.Pow(welchSe, 4) / (Math.Pow(v1 / n1, 2) / (n1 - 1) + Math.Pow(v2 / n2, 2) / (n2 - 1));
        var values = new List<(string, object?)>
        {
            ("x_title", frame.Column(0).Title), ("y_title", frame.Column(1).Title), ("n_x", n1), ("n_y", n2),
            ("mean_x", Samples.Mean(x)), ("mean_y", Samples.Mean(y)), ("sd_x", Math.Sqrt(v1)), ("sd_y", Math.Sqrt(v2)), ("mean_difference", difference),
            ("t", difference / se), ("df", df), ("p", Samples.TwoSidedT(difference / se, df)),
            ("t_welch", difference / welchSe), ("df_welch", welchDf), ("p_welch", Samples.TwoSidedT(difference / welchSe, welchDf)),
        };
        values.AddRange(Samples.MeanInterval("ci", difference, se, df, level));
        values.AddRange(Samples.MeanInterval("ci_welch", difference, welchSe, welchDf, level));
        return Samples.Output(values);
    }

    /// <summary>Shapiro–Wilk W and its p value (Royston's approximation, 3 to 5000 values).</summary>
    public static StepOutput RptNormality(IPreferencesAndProgressBar host, ParameterBag parameters)
    {
        var frame = Samples.Frame(parameters);
        // Fewer than three values are refused. Sorting gives the order statistics that W pairs off
        // from both ends.
        var x = Samples.Column(frame, 0, 3).OrderBy(v => v).ToArray();
        int n = x.Length;
        if (n > 5000) throw new OperationException("The Shapiro–Wilk test takes at most 5000 values.");
        if (x[n - 1] - x[0] == 0) throw new OperationException("All the values are the same; normality can't be tested.");
        var a = Coefficients(n);
        double mean = Samples.Mean(x), ssq = x.Sum(v => (v - mean) * (v - mean)), sum = 0;
        // The i-th smallest value is paired with the i-th largest. With an odd n the middle value
        // falls outside the loop.
        for (var i = 0; i < n / 2; i++) sum += a[i] * (x[n - 1 - i] - x[i]);
        // Rounding can push the ratio just past 1, so it is capped there.
        var w = Math.Min(1, sum * sum / ssq);
        return Samples.Output([("x_title", frame.Column(0).Title), ("n", (double)n), ("w", w), ("p", ShapiroP(w, n))]);
    }

    /// <summary>
    /// This is Horner's rule, with c[0] as the constant term, so Poly([a, b], x) = a + b·x.
    /// </summary>
    private static double Poly(double[] c, double x)
    {
        var result = 0.0;
        for (var i = c.Length - 1; i >= 0; i--) result = result * x + c[i];
        return result;
    }

    /// <summary>The Shapiro–Wilk coefficients for the largest half of the order statistics, largest first.</summary>
    private static double[] Coefficients(int n)
    {
        var a = new double[n / 2];
        // With three values the single weight is exactly √½.
        if (n == 3) return [Math.Sqrt(.5)];
        // These approximate the expected normal order statistics from the plotting positions (i −
        // 3/8)/(n + 1/4). The minus sign makes the largest come first.
        var m = Enumerable.Range(1, n / 2).Select(i => -Normal.InvCDF(0, 1, (i - .375) / (n + .25))).ToArray();
        double summ2 = 2 * m.Sum(v => v * v), ssumm2 = Math.Sqrt(summ2), rsn = 1 / Math.Sqrt(n);
        // The largest weight, and for n > 5 the second as well, gets a polynomial correction in
        // 1/√n. fac rescales the remaining weights so that the squared weights over both halves
        // sum to 1.
        var a1 = Poly([0, .221157, -.147981, -2.07119, 4.434685, -2.706056], rsn) + m[0] / ssumm2;
        int first;
        double fac;
        if (n > 5)
        {
            var a2 = m[1] / ssumm2 + Poly([0, .042981, -.293762, -1.752461, 5.682633, -3.582633], rsn);
            fac = Math.Sqrt((summ2 - 2 * m[0] * m[0] - 2 * m[1] * m[1]) / (1 - 2 * a1 * a1 - 2 * a2 * a2));
            a[1] = a2;
            first = 2;
        }
        else
        {
            fac = Math.Sqrt((summ2 - 2 * m[0] * m[0]) / (1 - 2 * a1 * a1));
            first = 1;
        }
        a[0] = a1;
        for (var i = first; i < n / 2; i++) a[i] = m[i] / fac;
        return a;
    }

    private static double ShapiroP(double w, int n)
    {
        // For three values, p = 6/π·(asin √W − π/3), floored at 0.
        if (n == 3) return Math.Max(0, 6 / Math.PI * (Math.Asin(Math.Sqrt(w)) - Math.PI / 3));
        double y = Math.Log(1 - w), mean, sd;
        // Up to 11 values, y = log(1 − W) is transformed again by −log(γ − y), with γ linear in n.
        // Larger samples use a mean and SD that are polynomials in log n. Either way, p is the
        // upper normal tail at y.
        if (n <= 11)
        {
            var gamma = Poly([-2.273, .459], n);
            // When y reaches γ the logarithm is undefined, and the p value returned is 1e-99.
            if (y >= gamma) return 1e-99;
            y = -Math.Log(gamma - y);
            mean = Poly([.544, -.39978, .025054, -6.714e-4], n);
            sd = Math.Exp(Poly([1.3822, -.77857, .062767, -.0020322], n));
        }
        else
        {
            var ln = Math.Log(n);
            mean = Poly([-1.5861, -.31082, -.083751, .0038915], ln);
            sd = Math.Exp(Poly([-.4803, -.082676, .0030302], ln));
        }
        return 1 - Normal.CDF(mean, sd, y);
    }
}
