namespace AlriMex.Charting;

/// <summary>
/// The axis mode.
/// </summary>
[System.Flags]
public enum AxisMode
{
    /// <summary>
    /// None
    /// </summary>
    None = 0,

    /// <summary>
    /// Line
    /// </summary>
    Line = 1 << 0,

    /// <summary>
    /// Line Only
    /// </summary>
    LineOnly = Line,

    /// <summary>
    /// Reverse
    /// </summary>
    Reverse = 1 << 1,

    /// <summary>
    /// Tics
    /// </summary>
    Tics = 1 << 2,

    /// <summary>
    /// Labels
    /// </summary>
    Labels = 1 << 3,

    /// <summary>
    /// Axis is Numeric
    /// </summary>
    AxisIsNumeric = 1 << 4,

    /// <summary>
    /// Axis is Date
    /// </summary>
    AxisIsDate = 1 << 5,

    /// <summary>
    /// Axis is Series
    /// </summary>
    AxisIsSeries = AxisIsNumeric | AxisIsDate,

    /// <summary>
    /// Scale
    /// </summary>
    Scale = Line | Tics | Labels | AxisIsNumeric,

    /// <summary>
    /// Scale without Labels
    /// </summary>
    ScaleWithoutLabels = Line | Tics | AxisIsNumeric,

    /// <summary>
    /// Reverse Scale
    /// </summary>
    ReverseScale = Line | Reverse | Tics | Labels | AxisIsNumeric,

    /// <summary>
    /// Series
    /// </summary>
    Series = Line | Tics | Labels | AxisIsNumeric | AxisIsDate
}
