namespace AlriMex.Charting;

/// <summary>
/// The legend position.
/// </summary>
public enum LegendPosition
{
    /// <summary>
    /// Not set.
    /// </summary>
    NotSet,

    /// <summary>
    /// Left.
    /// </summary>
    Left,

    /// <summary>
    /// Bottom.
    /// </summary>
    Bottom
}
