namespace AlriMex.Charting;

/// <summary>
/// Cox Plot modes.
/// </summary>
public enum CoxPlotMode
{
    /// <summary>
    /// Survival
    /// </summary>
    Survival = 1,

    /// <summary>
    /// Hazard
    /// </summary>
    Hazard
}
