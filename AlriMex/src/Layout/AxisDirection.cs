namespace Layout;

/// <summary>
/// The direction of an axis.
/// </summary>
public enum AxisDirection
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
