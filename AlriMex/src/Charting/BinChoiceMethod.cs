namespace AlriMex.Charting;

/// <summary>
/// The bin choice method.
/// </summary>
public enum BinChoiceMethod
{
    /// <summary>
    /// Not set.
    /// </summary>
    NotSet,
    /// <summary>
    /// Doane.
    /// </summary>
    Doane,
    /// <summary>
    /// Freedman-Diaconis.
    /// </summary>
    FreedmanDiaconis,
    /// <summary>
    /// Stata.
    /// </summary>
    Stata,
    /// <summary>
    /// Sturges.
    /// </summary>
    Sturges,
    /// <summary>
    /// Shimazaki.
    /// </summary>
    Shimazaki,
    /// <summary>
    /// The method of earlier AlriMex versions.
    /// </summary>
    OldAlriMex
}
