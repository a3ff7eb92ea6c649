namespace AlriMex.Charting;

/// <summary>
/// Public interface for calculating chart sizes.
/// </summary>
public interface IChartSizableVisitor
{
    /// <summary>
    /// Visits the specified legend.
    /// </summary>
    /// <param name="sizable">The legend.</param>
    void Visit(Legend sizable);
}
