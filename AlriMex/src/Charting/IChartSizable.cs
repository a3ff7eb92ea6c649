namespace AlriMex.Charting;
/// <summary>
/// A chart sizable facility.
/// </summary>
public interface IChartSizable
{
    /// <summary>
    /// Accepts the specified visitor.
    /// </summary>
    /// <param name="visitor">The visitor.</param>
    void Accept(IChartSizableVisitor visitor);
}
