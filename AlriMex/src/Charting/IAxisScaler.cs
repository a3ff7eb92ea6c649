using AlriMex.Templates;

namespace AlriMex.Charting;

/// <summary>
/// The axis scaler.
/// </summary>
public interface IAxisScaler
{
    /// <summary>
    /// Computes the Q axis (quantile axis) parameters.
    /// </summary>
    /// <param name="minimumDataValue">The minimum data value to be used for calculation of the axis scale.</param>
    /// <param name="minimumDataValueGreaterThanZero">The minimum data value greater than 0 to be used for calculation of the axis scale (only required if useDataValuesAsScaleValues is false).</param>
    /// <param name="maximumDataValue">The maximum data value to be used for calculation of the axis scale.</param>
    /// <param name="isYAxis">Pass true if this is for the y axis.</param>
    /// <param name="useDataValuesAsScaleValues">Pass true to use the data values themselves as the scale parameters.</param>
    /// <returns>The scale parameters.</returns>
    IAxisScale QAxis(double minimumDataValue, double minimumDataValueGreaterThanZero, double maximumDataValue,
                     bool isYAxis, bool useDataValuesAsScaleValues);
}
