namespace AlriMex.Charting;

/// <summary>
/// The chart area shape.
/// </summary>
public enum ChartAreaShape
{
    /// <summary>
    /// Default
    /// </summary>
    Default,

    /// <summary>
    /// Square
    /// </summary>
    Square
}
