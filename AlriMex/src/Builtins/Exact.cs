namespace AlriMex.Builtins;

using System;
using System.Linq;
using AlriMex.Templates;
using MathNet.Numerics;

/// <summary>Fisher's exact test of a 2×2 table.</summary>
public static class Exact
{
    /// <summary>
    /// P values of the top-left count given the margins (hypergeometric): two-sided as the sum of
    /// the tables no more probable than the one seen, and each one-sided tail.
    /// </summary>
    public static StepOutput RptExactFisher(ParameterBag parameters)
    {
        var t = Chi.Counts(parameters);
        int a = (int)t[0], row1 = (int)(t[0] + t[1]), row2 = (int)(t[2] + t[3]), column1 = (int)(t[0] + t[2]);
        int low = Math.Max(0, column1 - row2), high = Math.Min(row1, column1);
        double LogChoose(int n, int k) => SpecialFunctions.FactorialLn(n) - SpecialFunctions.FactorialLn(k) - SpecialFunctions.FactorialLn(n - k);
        var probability = Enumerable.Range(low, high - low + 1)
            .Select(x => Math.Exp(LogChoose(row1, x) + LogChoose(row2, column1 - x) - LogChoose(row1 + row2, column1))).ToArray();
        var seen = probability[a - low];
        return Samples.Output(new (string, object?)[]
        {
            ("n", t.Sum()), ("p", Math.Min(1, probability.Where(p => p <= seen * (1 + 1e-7)).Sum())),
            ("p_less", Math.Min(1, probability.Take(a - low + 1).Sum())), ("p_greater", Math.Min(1, probability.Skip(a - low).Sum())),
        }.Concat(Chi.Effect(t, parameters)));
    }
}
