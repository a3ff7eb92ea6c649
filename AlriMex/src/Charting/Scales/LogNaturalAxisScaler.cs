/*
 * Builds a Log2AxisScale for a positive data range, bounding the axis by whole powers of two below
 * the minimum and above the maximum.
 */
using System;
using AlriMex.Templates;

namespace AlriMex.Charting.Scales;

public class LogNaturalAxisScaler : IAxisScaler
{
    public IAxisScale QAxis(double a, 
                               double minimumDataValueGreaterThanZero, 
                               double maximumDataValue, 
                               bool isYAxis, 
                               bool useDataValuesAsScaleValues)
    {
        if (minimumDataValueGreaterThanZero <= 0)
        {
            throw new Exception("Cannot create a log axis with a minimum value less than or equal to zero");
        }
        // Multiplying a natural log by 1/ln 2 gives the base-2 log.
        double l2 = 1 / Math.Log(2);
        // Rounds down, so a minimum of 3 (log2 about 1.58) gives order 1, that is 2.
        var minXOrder = (int)Math.Floor(Math.Log(minimumDataValueGreaterThanZero) * l2);
        // Rounds up, so a maximum of 10 gives order 4, that is 16; a non-positive maximum gives
        // Int32.MinValue instead.
        var maxXOrder = maximumDataValue <= 0 ? Int32.MinValue : (int) Math.Ceiling(Math.Log(Math.Max(maximumDataValue, minimumDataValueGreaterThanZero)) * l2);
        return new Log2AxisScale(minimumDataValueGreaterThanZero, maximumDataValue, minXOrder, maxXOrder);
    }
}
