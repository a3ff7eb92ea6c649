using System;
using System.Drawing;
using AlriMex.Templates;

namespace AlriMex.Charting.Scales;

/// <summary>
/// Creates Talbot-Lin-Hanrahan axis scales ({@link TalbotLinHanrahanAxisScale}).
/// </summary>
internal class TalbotLinHanrahanAxisScaler : IAxisScaler
{
    /// <summary>
    /// Creates Talbot-Lin-Hanrahan axes (as {@link TalbotLinHanrahanAxisScale}).
    /// </summary>
    /// <param name="minimumDataValue">The minimum data value. The axis is guaranteed to include this value if it can.</param>
    /// <param name="minimumDataValueGreaterThanZero">Unused here.</param>
    /// <param name="maximumDataValue">The maximum data value. The axis is guaranteed to include this value if it can.</param>
    /// <param name="useDataValuesAsScaleValues">Unused at present.</param>
    public IAxisScale QAxis(double minimumDataValue, 
                               double minimumDataValueGreaterThanZero, 
                               double maximumDataValue, 
                               bool isYAxis, 
                               bool useDataValuesAsScaleValues)
    {
        // The same range serves as both ranges passed to the layout.
        Layout.Range range = new Layout.Range(minimumDataValue, maximumDataValue);
        var boundingBox = new RectangleF(0,0,1100,800);
        // Every label is measured as a 0.1 square at -pos, whatever its text, inside a fixed 1100
        // by 800 box.
        var layout = new Layout.AxisLayout(isYAxis, range, range, 
            (label, pos, axis) => new RectangleF(0, (float)-pos, 0.1F, 0.1F), boundingBox);
        // The 1x1 bitmap exists only to supply a Graphics for the layout.
        using var bitmap = new Bitmap(1, 1);
        using Graphics graphics = Graphics.FromImage(bitmap);
        var axis1 = layout.LayoutAxis(graphics);
        // Null means the layout found no axis. Equal bounds get their own message.
        if (axis1 == null)
        {
            throw new Exception(maximumDataValue == minimumDataValue
                                    ? "Cannot draw an axis for a range of zero: the values are all equal, or there is only one"
                                    : "Cannot create a suitable axis based on the specified data or scale values");
        }
        return new TalbotLinHanrahanAxisScale(axis1, minimumDataValue, maximumDataValue);
    }
}
