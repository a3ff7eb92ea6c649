namespace AlriMex.Charting;

/// <summary>
/// The cap style.
/// </summary>
public enum CapStyle
{
    /// <summary>
    /// Butt
    /// </summary>
    Butt,

    /// <summary>
    /// Round
    /// </summary>
    Round,

    /// <summary>
    /// Square
    /// </summary>
    Square
}
