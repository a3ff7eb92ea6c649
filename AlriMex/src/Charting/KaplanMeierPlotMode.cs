namespace AlriMex.Charting;

/// <summary>
/// Kaplan-Meier plot modes.
/// </summary>
public enum KaplanMeierPlotMode
{
    /// <summary>
    /// Survival
    /// </summary>
    Survival = 1,

    /// <summary>
    /// Hazard
    /// </summary>
    Hazard,

    /// <summary>
    /// Log Hazard
    /// </summary>
    LogHazard,

    /// <summary>
    /// Lognormal Survival
    /// </summary>
    LognormalSurvival,

    /// <summary>
    /// Hazard Rate
    /// </summary>
    HazardRate
}
