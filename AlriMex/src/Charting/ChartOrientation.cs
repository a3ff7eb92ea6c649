namespace AlriMex.Charting;

/// <summary>
/// The orientation of the graph.
/// </summary>
public enum ChartOrientation
{
    /// <summary>
    /// Horizontal.
    /// </summary>
    Horizontal,

    /// <summary>
    /// Vertical.
    /// </summary>
    Vertical
}
