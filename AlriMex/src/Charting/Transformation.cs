namespace AlriMex.Charting;

/// <summary>
/// Data series transformation types.
/// </summary>
public enum Transformation
{
    /// <summary>
    /// No transformation.
    /// </summary>
    None,

    /// <summary>
    /// Logarithmic.
    /// </summary>
    Log,

    /// <summary>
    /// Z scores.
    /// </summary>
    Z
}
