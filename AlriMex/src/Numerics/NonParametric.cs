/*
 * Two-sample rank tests. MannWhitneyUTest ranks the pooled sample through ExFortran.Rank and
 * standardizes U for a normal approximation; WilcoxonMannWhitneyLowerTailProbability builds an
 * exact lower-tail distribution of the smaller sample's score sum. Both read their data from index
 * 1.
 */
namespace AlriMex.Numerics
{
    public static class NonParametric
    {
        public static void MannWhitneyUTest(double[] x, int nsum, int n1, int n2, out double[] ranks, out double u, out double z, out double xf, out double r1, out bool fault)
        {
            fault = false;
            // Needs at least two values and a first group of 1..nsum-1 entries; otherwise outputs
            // become MinValue or null and fault is set.
            if ((nsum < 2) || (n1 >= nsum) || (n1 < 1))
            {
                u = z = xf = r1 = double.MinValue;
                ranks = null;
                fault = true;
                return;
            }
            ranks = new double[x.Length];
            ExFortran.Rank(x, ranks, 1, nsum, 1, out xf);
            r1 = 0;
            // The first group occupies positions 1..n1, the second n1+1..nsum.
            for (int i = 1; i <= n1; i++)
                r1 += ranks[i];
            double r2 = 0;
            for (int i = n1 + 1; i <= nsum; i++)
                r2 += ranks[i];
            double em = nsum;
            double en = n2;
            double en1 = n1 * en;
            // n1 = n2 = 2 with second-group ranks 3 and 4 gives r2 = 7 and u = 4 + 3 - 7 = 0.
            u = en1 + en * (en + 1) * 0.5 - r2;
            double sd;
            // A nonzero xf lowers the variance through the N^3 - N - 12*xf term.
            if (xf != 0)
            {
                sd = en1 / (12 * em * (em - 1));
                sd = System.Math.Sqrt(sd * (System.Math.Pow(em, 3) - em - xf * 12));
            }
            else
            {
                sd = System.Math.Sqrt(en1 * (em + 1) / (double)12);
            }
            // In the example above with xf = 0, sd = sqrt(20/12) ≈ 1.291 and z ≈ -1.549.
            z = (u - 0.5 * en1) / sd;
        }

        public static double WilcoxonMannWhitneyLowerTailProbability(int n1, int n2, int[] ranks, int iv)
        {
            int n, m;
            bool reversal;
            // n is the smaller sample; equal sizes take the reversal branch.
            if (n1 < n2)
            {
                n = n1;
                m = n2;
                reversal = false;
            }
            else
            {
                n = n2;
                m = n1;
                reversal = true;
            }
            int nm = n1 + n2;
            // ranks doubles as workspace: past the nm scores, the jw region holds per-size value
            // widths and the jm region offsets into link, so it needs at least nm + 2n + 3
            // entries.
            int jw = nm;
            int jm = nm + n + 1;
            int jr1s = 0;
            int jr2s = 0;
            int lxj = 0;
            ranks[jw + 1] = 0;
            ranks[jm + 1] = 0;
            for (int i = 1; i <= n; i++)
            {
                ranks[jw + i + 1] = 0;
                ranks[jm + i + 1] = lxj + 1;
                jr1s = jr1s + ranks[i];
                jr2s = jr2s + ranks[nm + 1 - i];
                // The first i entries and the last i entries bound the size-i sum; lx counts
                // values between them and lxj stacks the offsets.
                int lx = jr2s - jr1s + 1;
                lxj = lxj + lx;
            }
            int maxu;
            if (reversal)
                maxu = nm * (nm + 1) - jr1s;
            else
                maxu = jr2s;
            if (iv == maxu - n1 * (n1 + 1))
                return 1;

            int dim = System.Math.Min(n1, n2);
            double[] link = new double[dim + dim * (dim + 1) * nm - (int)System.Math.Floor(dim * (dim + 1) * (2 * dim + 1) / (double)3) + 1 + 1];
            for (int i = 0; i <= lxj; i++)
                link[i + 1] = 1;
            for (int i = 1; i <= nm; i++)
            {
                // j runs downward so size j-1 still holds the previous item's values; weight j/i
                // includes item i, shifting by jl.
                for (int j = System.Math.Min(i, n); j >= 1; j--)
                {
                    int jl = ranks[i] - ranks[j];
                    ranks[jw + j + 1] = ranks[jw + j] + jl;
                    double den = System.Convert.ToDouble(j) / System.Convert.ToDouble(i);
                    for (int k = 0; k <= ranks[jw + j + 1]; k++)
                    {
                        int l2 = ranks[jm + j + 1] + k;
                        link[l2 + 1] = (1 - den) * link[l2 + 1];
                        if (jl <= k)
                            link[l2 + 1] = link[l2 + 1] + den * link[ranks[jm + j] + k - jl + 1];
                    }
                }
            }
            if (!reversal)
            {
                int m1 = jr1s - (n * (n + 1));
                if (iv < m1)
                    return 0;
                return link[ranks[jm + n + 1] + iv - m1 + 1];
            }
            int m2 = nm * (nm + 1) - jr2s - m * (m + 1);
            if (iv < m2)
                return 0;
            return 1 - link[ranks[jm + n + 1] + ranks[jw + n + 1] - iv + m2];
        }
    }
}
