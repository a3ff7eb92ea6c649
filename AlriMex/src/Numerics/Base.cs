/*
 * Static numeric helpers: sign transfer, rounding, clamped exp and sqrt, Chebyshev series
 * evaluation, and accurate log(1+x) and exp(x)-1. log1p evaluates its coefficient table through
 * cheby, and expm1 refines its estimate with a Newton step that calls log1p.
 */
using System;

namespace AlriMex.Numerics
{
    public static class Base
    {
        public static int DefaultSeed()
        {
            return Environment.TickCount;
        }

        public static double dsign(double a, double b)
        {
            // Gives |a| with b's sign; b of zero, including -0.0, gives +|a|.
            return b < 0 ? -System.Math.Abs(a) : System.Math.Abs(a);
        }

        public static double dnint(double a)
        {
            // Rounds half away from zero by truncating through int: 2.5 gives 3, -2.5 gives -3.
            return a > 0 ? (int)(a + 0.5) : (int)(a - 0.5);
        }

        public static double SafeExp(double x)
        {
            // The cutoff is about ln(double.MaxValue); above it Math.Exp would overflow to
            // infinity, so the result is clamped.
            return (x > 709.782712893384) ? double.MaxValue : System.Math.Exp(x);
        }

        public static double SafeSqrt(double x)
        {
            // Zero as well as negative input yields double.MinValue, not 0.
            return x > 0 ? System.Math.Sqrt(x) : double.MinValue;
        }

        /// <summary>
        /// Returns the index where the running sum of |cs|, taken from the top index down, first
        /// exceeds eta, else 0: cs = {1, 0.1, 0.001}, eta = 0.01 sums 0.001, then 0.101 at index 1,
        /// returning 1.
        /// </summary>
        public static int chebyinit(double[] cs, int n, double eta)
        {
            if (n < 1)
                return 0;

            double sum = 0;
            int ii = 0;
            for (int i = 1; i <= n; i++)
            {
                ii = n - i;
                sum += System.Math.Abs(cs[ii]);
                if (sum > eta)
                    return ii;
            }
            return ii;
        }

        /// <summary>
        /// Clenshaw recurrence with b2 the newest term and b0 two steps back; (b2 - b0)/2 halves
        /// the leading coefficient. For n = 2, b2 ends as 2x*a[1] + a[0] and b0 as 0, giving a[0]/2
        /// + x*a[1].
        /// </summary>
        public static double cheby(double x, double[] a, int n)
        {
            if (n < 1 || n > 1000)
                return double.NaN;
            if (x < -1.1 || x > 1.1)
                return double.NaN;

            double x2 = x * 2;
            double b0 = 0;
            double b1 = 0;
            double b2 = 0;
            for (int i = 1; i <= n; i++)
            {
                b0 = b1;
                b1 = b2;
                b2 = x2 * b1 - b0 + a[n - i];
            }
            return (b2 - b0) * 0.5;

        }

        public static double log1p(double x)
        {
            // Chebyshev expansion for log(1+x) - x, for (-0.375 <= x < 0.375).
            double[] alnrcs =  {
	            1.037869356274377,       -0.13364301504908918,
	            0.019408249135520562,    -0.0030107551127535777,  0.0004869461479715485,
	            -8.105488189317536e-05,  1.3778847799559525e-05,  -2.380221089435897e-06,
	            4.1640416213865184e-07,  -7.359582837807599e-08,  1.3117611876241675e-08,
	            -2.3546709317742423e-09, 4.2522773276035e-10,     -7.71908941348408e-11,
	            1.407574648135907e-11,   -2.5769072058024682e-12, 4.734240666629442e-13,
	            -8.724901267474264e-14,  1.612461490274055e-14,   -2.9875652015665774e-15,
	            5.548070120908289e-16,   -1.0324619158271569e-16, 1.9250239203049852e-17,
	            -3.595507346526515e-18,  6.726454253787686e-19,   -1.260262416873522e-19,
	            2.364488440860621e-20,   -4.4419377050807936e-21, 8.354659446403425e-22,
	            -1.5731559416479563e-22, 2.9653128740247425e-23,  -5.594958348181595e-24,
	            1.056635426883568e-24,   -1.9972483680670205e-25, 3.778297781883936e-26,
	            -7.153158688908174e-27,  1.3552488463674214e-27,  -2.5694673048487566e-28,
	            4.8747756066216946e-29,  -9.254211253084972e-30,  1.757859784176024e-30,
	            -3.341002667773101e-31,  6.353393618023618e-32
            };
            if (x == 0.0) return 0; /* speed */
            if (x == -1) return double.NegativeInfinity;
            if (x < -1) return double.NaN;

            if (System.Math.Abs(x) <= .375)
            {
                // Below 2^-53 the x^2/2 term is lost in rounding; just above, x - x^2/2 suffices.
                if (System.Math.Abs(x) < .5 * System.Math.Pow(2, -52))
                    return x;
                else if (0 < x && x < 1e-8 || -1e-9 < x && x < 0)
                    return x * (1 - .5 * x);
                // x/.375 maps the range onto [-1, 1]; cheby over 22 coefficients supplies (x -
                // log(1+x))/x^2.
                return x * (1 - x * cheby(x / .375, alnrcs, 22));

            }
            return System.Math.Log(1 + x);
        }

        public static double expm1(double x)
        {
            double expm1x;
            double ax = System.Math.Abs(x);
            if (ax < System.Math.Pow(2, -52))
                return x;
            else if (ax > .697)
                return System.Math.Exp(x) - 1;
            else if (ax > 1e-8)
                expm1x = System.Math.Exp(x) - 1;
            else
                expm1x = (x / 2 + 1) * x;
            // One Newton step on log1p(y) = x, whose derivative is 1/(1+y); it corrects the
            // cancellation in Exp(x) - 1 or the error of the two-term start.
            expm1x = expm1x - (1 + expm1x) * (log1p(expm1x) - x);
            return expm1x;
        }
    }
}
