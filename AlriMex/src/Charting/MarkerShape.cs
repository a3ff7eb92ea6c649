namespace AlriMex.Charting;

/// <summary>
/// The marker shape.
/// </summary>
public enum MarkerShape
{
    /// <summary>
    /// Not set - marker appropriate for data set.
    /// </summary>
    NotSet,

    /// <summary>
    /// A circle.
    /// </summary>
    Circle,

    /// <summary>
    /// A square.
    /// </summary>
    Square,

    /// <summary>
    /// A triangle.
    /// </summary>
    Triangle,

    /// <summary>
    /// A plus sign.
    /// </summary>
    Plus,

    /// <summary>
    /// A cross sign.
    /// </summary>
    Cross,

    /// <summary>
    /// A circle with line.
    /// </summary>
    CircleLine,

    /// <summary>
    /// A square with line.
    /// </summary>
    SquareLine,

    /// <summary>
    /// A square with cross inside.
    /// </summary>
    SquareCross,

    /// <summary>
    /// A diamond.
    /// </summary>
    Diamond,

    /// <summary>
    /// A survival tic.
    /// </summary>
    SurvivalTic
}
