namespace AlriMex.Charting;

using System.IO;

/// <summary>
/// An interface for rendering chart images.
/// </summary>
public interface IImageRenderer
{
    /// <summary>
    /// Renders the specified input image.
    /// </summary>
    /// <param name="inputImage">The input image.</param>
    /// <param name="width">The width of the rendered image.</param>
    /// <param name="height">The height of the rendered image.</param>
    /// <returns>A rendered image.</returns>
    object Render(Stream inputImage, int width, int height);
}
