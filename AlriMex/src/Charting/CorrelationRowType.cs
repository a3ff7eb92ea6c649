namespace AlriMex.Charting;

/// <summary>
/// Forest plot correlation row types.
/// </summary>
public enum CorrelationRowType
{
    /// <summary>
    /// Pooled result.
    /// </summary>
    Pooled = -1,

    /// <summary>
    /// Study level results.
    /// </summary>
    Study = 0,

    /// <summary>
    /// Sub-group results.
    /// </summary>
    Subgroup = 1
}
