namespace AlriMex.Charting;

/// <summary>
/// The data min and max.
/// </summary>
public enum DataMinMax
{
    /// <summary>
    /// Data X and Y min and max calculated.
    /// </summary>
    XCalc_YCalc = 0,

    /// <summary>
    /// Data X min and max calculated, Y preset.
    /// </summary>
    XCalc_YPreset = 1,

    /// <summary>
    /// Both X and Y are preset.
    /// </summary>
    XPreset_YPreset = -99,

    /// <summary>
    /// Both X and Y are preset from scale parameters provided.
    /// </summary>
    XUseScaleParameters_YUseScaleParameters = -98,

    /// <summary>
    /// Data X and Y min and max calculated together.
    /// </summary>
    XY_CalcTogether = -97
}
