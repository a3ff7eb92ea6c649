namespace AlriMex.Builtins;

/// <summary>
/// Chart Explorer distribution types.
/// </summary>
public enum ChartExplorerChartType
{
    /// <summary>
    /// Box whisker plot
    /// </summary>
    BoxWhisker,
    /// <summary>
    /// Histogram
    /// </summary>
    Histogram
}
