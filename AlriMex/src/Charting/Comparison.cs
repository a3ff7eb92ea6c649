namespace AlriMex.Charting;

/// <summary>
/// Defines the forest comparison operator.
/// </summary>
public enum Comparison
{
    /// <summary>
    /// Greater than or equal to.
    /// </summary>
    GreaterEqual = 1,

    /// <summary>
    /// Greater than.
    /// </summary>
    GreaterThan = 2,

    /// <summary>
    /// Less than or equal to.
    /// </summary>
    LessEqual = 3,

    /// <summary>
    /// Less than.
    /// </summary>
    LessThan = 4
}
