/*
 * Each analysis reads its frame and confidence level here and gets its values through Column or
 * Pairs, both of which refuse too few values. Named results go through Output, which adds them to
 * a StepOutput in the order given. The arithmetic helpers in between rely on those minimum sizes:
 * Mean of no values is 0/0, and Variance of one value divides by zero.
 */
namespace AlriMex.Builtins;

using System;
using System.Collections.Generic;
using System.Linq;
using AlriMex.Data;
using AlriMex.Templates;
using MathNet.Numerics.Distributions;

/// <summary>What the analyses share: reading their columns, the usual summaries, ranks and the t distribution.</summary>
internal static class Samples
{
    internal static DataFrame Frame(ParameterBag parameters) => parameters["data"].AsDataFrame;

    /// <summary>
    /// A confidence parameter that is absent or holds no data falls back to 0.95.
    /// </summary>
    internal static double Level(ParameterBag parameters) =>
        parameters.TryGetValue("confidence", out var level) && level.HasData ? level.AsDouble : .95;

    /// <summary>The values of a column that are present; fewer than <paramref name="least"/> is a refusal.</summary>
    internal static double[] Column(DataFrame frame, int index, int least)
    {
        var values = frame.Column(index).Present;
        if (values.Length < least)
            throw new OperationException(frame.Column(index).Title + " needs at least " + least + " values; it has " + values.Length + ".");
        return values;
    }

    /// <summary>The rows where both columns hold a value, as two arrays.</summary>
    internal static (double[] X, double[] Y) Pairs(DataFrame frame, int least)
    {
        var x = frame.Column(0).Values;
        var y = frame.Column(1).Values;
        // Only as many rows as the shorter column has are compared. A row missing a cell on either
        // side is dropped, so the returned x and y stay aligned row by row.
        var rows = Enumerable.Range(0, Math.Min(x.Length, y.Length)).Where(i => !RunRecord.Missing(x[i]) && !RunRecord.Missing(y[i])).ToArray();
        if (rows.Length < least)
            throw new OperationException("This analysis needs at least " + least + " rows with values in both columns; there are " + rows.Length + ".");
        return (rows.Select(i => x[i]).ToArray(), rows.Select(i => y[i]).ToArray());
    }

    internal static double Mean(IReadOnlyCollection<double> values) => values.Sum() / values.Count;

    internal static double Variance(IReadOnlyCollection<double> values)
    {
        var mean = Mean(values);
        // Dividing by n − 1 gives the sample variance.
        return values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1);
    }

    /// <summary>The quantile that interpolates between order statistics at (n − 1)p.</summary>
    internal static double Quantile(double[] values, double p)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        // Example: four values with p = 0.5 give h = 1.5, halfway between the 2nd and 3rd sorted
        // values. p = 1 lands on the last value, which has no right neighbour.
        var h = (sorted.Length - 1) * p;
        var low = (int)Math.Floor(h);
        return low + 1 < sorted.Length ? sorted[low] + (h - low) * (sorted[low + 1] - sorted[low]) : sorted[low];
    }

    /// <summary>Ranks from 1, ties sharing their mean rank; <paramref name="ties"/> sums t³ − t over tied groups.</summary>
    internal static double[] Ranks(double[] values, out double ties)
    {
        var order = Enumerable.Range(0, values.Length).OrderBy(i => values[i]).ToArray();
        var ranks = new double[values.Length];
        ties = 0;
        for (int start = 0, end; start < order.Length; start = end)
        {
            for (end = start + 1; end < order.Length && values[order[end]] == values[order[start]]; end++) { }
            // Positions start to end − 1 hold the 1-based ranks start + 1 to end, so the shared
            // rank is their mean. Example: 3, 1, 3 sorts to 1, 3, 3, so both 3s get 2.5 and add 2³
            // − 2 = 6 to ties; a value with no tie adds 0.
            for (var i = start; i < end; i++) ranks[order[i]] = (start + end + 1) / 2.0;
            double t = end - start;
            ties += t * t * t - t;
        }
        return ranks;
    }

    internal static double Correlation(double[] x, double[] y)
    {
        double mx = Mean(x), my = Mean(y), sxy = 0, sxx = 0, syy = 0;
        for (var i = 0; i < x.Length; i++)
        {
            sxy += (x[i] - mx) * (y[i] - my);
            sxx += (x[i] - mx) * (x[i] - mx);
            syy += (y[i] - my) * (y[i] - my);
        }
        // No spread in either input gives 0/0, which is why RptSpearman refuses constant rank
        // columns before calling this.
        return sxy / Math.Sqrt(sxx * syy);
    }

    /// <summary>
    /// This is twice the lower tail at −|t|, so the sign of t doesn't change the result.
    /// </summary>
    internal static double TwoSidedT(double t, double df) => 2 * StudentT.CDF(0, 1, df, -Math.Abs(t));

    /// <summary>
    /// This is the upper quantile at (1 + level)/2, for example 0.975 for a 0.95 level, as a
    /// two-sided interval needs.
    /// </summary>
    internal static double TQuantile(double level, double df) => StudentT.InvCDF(0, 1, df, (1 + level) / 2);

    internal static double ZQuantile(double level) => Normal.InvCDF(0, 1, (1 + level) / 2);

    internal static StepOutput Output(IEnumerable<(string Name, object? Value)> values)
    {
        var output = new StepOutput();
        foreach (var (name, value) in values) output.Parameters.AddOutput(name, value);
        return output;
    }

    /// <summary>A mean's estimate and its confidence interval from the t distribution.</summary>
    internal static IEnumerable<(string, object?)> MeanInterval(string prefix, double mean, double se, double df, double level)
    {
        // The interval is symmetric, mean ± half, so a larger level or df gives a wider or
        // narrower half through the t quantile.
        var half = TQuantile(level, df) * se;
        return [(prefix + "_lower", mean - half), (prefix + "_upper", mean + half), ("confidence_percent", level * 100)];
    }
}
