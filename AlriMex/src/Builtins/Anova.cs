namespace AlriMex.Builtins;

using System;
using System.Collections.Generic;
using System.Linq;
using AlriMex.Templates;

/// <summary>Agreement of two methods measuring the same thing.</summary>
public static class Anova
{
    /// <summary>Bland–Altman: the mean difference (bias) and the limits of agreement, bias ± 1.96 SD.</summary>
    internal static IEnumerable<(string, object?)> Agreement(double[] differences)
    {
        double bias = Samples.Mean(differences), sd = Math.Sqrt(Samples.Variance(differences));
        return [("bias", bias), ("sd_bias", sd), ("loa_lower", bias - 1.96 * sd), ("loa_upper", bias + 1.96 * sd)];
    }

    /// <summary>Agreement of the first column with the second, with the confidence interval of the bias.</summary>
    public static StepOutput RptAgreement(IPreferencesAndProgressBar host, ParameterBag parameters)
    {
        var frame = Samples.Frame(parameters);
        var (x, y) = Samples.Pairs(frame, 2);
        var d = x.Zip(y, (a, b) => a - b).ToArray();
        var values = new List<(string, object?)> { ("x_title", frame.Column(0).Title), ("y_title", frame.Column(1).Title), ("n", (double)d.Length) };
        values.AddRange(Agreement(d));
        values.AddRange(Samples.MeanInterval("bias", Samples.Mean(d), Math.Sqrt(Samples.Variance(d) / d.Length), d.Length - 1, Samples.Level(parameters)));
        return Samples.Output(values);
    }
}
