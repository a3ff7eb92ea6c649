using System;
using AlriMex.Templates;

namespace AlriMex.Charting.Scales;

/// <summary>
/// Creates Log-Base-10 axis scales  ({@link Log10AxisScale}).
/// </summary>
public class Log10AxisScaler : IAxisScaler
{
    /// <summary>
    /// Creates Log-Base-10 axes.
    /// </summary>
    /// <param name="a">Unused at present.</param>
    /// <param name="minimumDataValueGreaterThanZero">Minimum data value. The axis will include this point.</param>
    /// <param name="maximumDataValue">Maximum data value. The axis will include this point.</param>
    /// <param name="isYAxis">Y axes allow minor divisions over up to five orders of 10, other axes up to three.</param>
    /// <param name="useDataValuesAsScaleValues">Unused at present.</param>
    public IAxisScale QAxis(double a, 
                               double minimumDataValueGreaterThanZero, 
                               double maximumDataValue, 
                               bool isYAxis, 
                               bool useDataValuesAsScaleValues)
    {
        // A log axis needs a positive minimum, because zero or a negative value has no logarithm.
        if (minimumDataValueGreaterThanZero <= 0)
        {
            throw new Exception("Cannot create a log axis with a minimum value less than or equal to zero");
        }
        // Whole power of ten at or below the minimum: 0.03 gives log10 -1.52, so order -2.
        var minXOrder = (int)Math.Floor(Math.Log10(minimumDataValueGreaterThanZero));
        // A maximum at or below zero becomes Int32.MinValue. Otherwise 450 gives order 3, and the
        // order is never below the minimum's.
        var maxXOrder = maximumDataValue <= 0 ? Int32.MinValue : (int) Math.Ceiling(Math.Log10(Math.Max(minimumDataValueGreaterThanZero, maximumDataValue)));
        int minMinor = 1, maxMinor = 10;
        int orderDiff = maxXOrder - minXOrder;
        int[] minorDivs;
        // A span of 3 - (-2) = 5 keeps minor ticks on a Y axis only.
        int limit = isYAxis ? 5 : 3;
        if (orderDiff <= limit)
        {
            minorDivs = [2, 5];
            foreach (int divisor in minorDivs)
            {
                // Keeps the largest divisor still at or below the minimum: 0.02 fits 0.03 but 0.05
                // does not, so 2.
                if(Math.Pow(10, minXOrder) * divisor <= minimumDataValueGreaterThanZero)
                {
                    minMinor = divisor;
                }
            }
            foreach (int divisor in minorDivs)
            {
                // The first divisor reaching the maximum wins: 200 < 450 but 500 >= 450, so 5. If
                // none reaches it, 10 stays.
                if (Math.Pow(10, maxXOrder - 1) * divisor >= maximumDataValue)
                {
                    maxMinor = divisor;
                    break;
                }
            }
        }
        else
        {
            minorDivs = new int[0];
        }
        return new Log10AxisScale(minimumDataValueGreaterThanZero, maximumDataValue, minXOrder, minMinor, maxXOrder, maxMinor, minorDivs);
    }
}
