namespace AlriMex.Charting;
/// <summary>
/// A canvas factory for creating canvas surfaces of indicate dimensions.
/// </summary>
public interface ICanvasFactory
{
    /// <summary>
    /// Creates a canvas surface of the given dimensions.
    /// </summary>
    /// <param name="width">The width of the canvas.</param>
    /// <param name="height">The height of the canvas.</param>
    /// <returns>An instance of an <see cref="IAlriMexCanvas"/> for the given dimensions.</returns>
    IAlriMexCanvas Create(int width, int height);
}
