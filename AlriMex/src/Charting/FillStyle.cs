namespace AlriMex.Charting;

/// <summary>
/// Fill styles.
/// </summary>
public enum FillStyle
{
    /// <summary>
    /// None.
    /// </summary>
    None,

    /// <summary>
    /// Solid fill.
    /// </summary>
    Solid,

    /// <summary>
    /// Forward Diagonal hatched fill.
    /// </summary>
    ForwardDiagonal,

    /// <summary>
    /// Backward Diagonal hatched fill.
    /// </summary>
    BackwardDiagonal,

    /// <summary>
    /// Cross hatched fill.
    /// </summary>
    Crosshatch
}
