/*
 * Summarises the columns of a frame in two ways. RptUnivariateSummary describes one column in
 * full, with its mean's confidence interval, as named outputs. QuickSummary writes one line of
 * text per column and hands it to the host. Both drop missing cells before computing anything.
 */
namespace AlriMex.Builtins;

using System;
using System.Linq;
using System.Text;
using AlriMex.Templates;

/// <summary>Summary statistics.</summary>
public static class Describe
{
    /// <summary>The summary of one column: size, mean and its interval, spread, median and quartiles.</summary>
    public static StepOutput RptUnivariateSummary(ParameterBag parameters)
    {
        var frame = Samples.Frame(parameters);
        // This refuses a column with fewer than two present values, because the sample variance
        // divides by n − 1.
        var x = Samples.Column(frame, 0, 2);
        double n = x.Length, mean = Samples.Mean(x), variance = Samples.Variance(x), se = Math.Sqrt(variance / n);
        return Samples.Output(new (string, object?)[]
        {
            ("x_title", frame.Column(0).Title), ("n", n), ("mean", mean), ("variance", variance), ("sd", Math.Sqrt(variance)), ("se", se),
            ("median", Samples.Quantile(x, .5)), ("q1", Samples.Quantile(x, .25)), ("q3", Samples.Quantile(x, .75)),
            ("minimum", x.Min()), ("maximum", x.Max()), ("range", x.Max() - x.Min()),
        }.Concat(Samples.MeanInterval("ci", mean, se, n - 1, Samples.Level(parameters))));
    }

    /// <summary>A line of summaries for each column, handed to the host as text.</summary>
    public static StepOutput QuickSummary(ITemplateHost host, ParameterBag parameters)
    {
        var frame = Samples.Frame(parameters);
        var text = new StringBuilder();
        for (var i = 0; i < frame.Variables.Count; i++)
        {
            // A column with no present values still prints n = 0 and nothing more. SD is added
            // only from two values up, where n − 1 is nonzero.
            var x = frame.Column(i).Present;
            text.Append(frame.Column(i).Title).Append(": n = ").Append(x.Length);
            if (x.Length > 0)
                text.Append(", mean = ").Append(host.RoundU(Samples.Mean(x)))
                    .Append(x.Length > 1 ? ", SD = " + host.RoundU(Math.Sqrt(Samples.Variance(x))) : "")
                    .Append(", median = ").Append(host.RoundU(Samples.Quantile(x, .5)))
                    .Append(", min = ").Append(host.RoundU(x.Min())).Append(", max = ").Append(host.RoundU(x.Max()));
            text.AppendLine();
        }
        // The text reaches the host only through Amend, and the returned StepOutput carries no
        // values.
        host.Amend(new SummaryStatisticsOptions { Text = text.ToString() }, parameters);
        return new StepOutput();
    }
}
