namespace AlriMex.Charting;

/// <summary>
/// The dash style.
/// </summary>
public enum DashStyleDescriptor
{
    /// <summary>
    /// A solid line.
    /// </summary>
    Solid = 0,

    /// <summary>
    /// A dashed line.
    /// </summary>
    Dash,

    /// <summary>
    /// A doted line.
    /// </summary>
    Dot,

    /// <summary>
    /// A dash dot line.
    /// </summary>
    DashDot,

    /// <summary>
    /// A dash dot dot line.
    /// </summary>
    DashDotDot
}
