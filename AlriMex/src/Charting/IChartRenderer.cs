using System;
using AlriMex.Templates;

namespace AlriMex.Charting;

/// <summary>
/// An interface for rendering charts.
/// </summary>
public interface IChartRenderer : IDisposable
{
    /// <summary>
    /// Gets the canvas.
    /// </summary>
    /// <value>The canvas.</value>
    IAlriMexCanvas Canvas { get; }

    /// <summary>
    /// Applies the values passed from the host.
    /// </summary>
    /// <param name="host">The host.</param>
    /// <param name="isForReturnedParametersOnly">Indicate whether this is only for returning parameters only.</param>
    /// <returns>The returned parameters.</returns>
    ParameterBag Plot(ITemplateHost host, bool isForReturnedParametersOnly);

    /// <summary>
    /// Gets a string representation of the chart canvas.
    /// </summary>
    /// <returns>A string representation.</returns>
    string GetAscii();

    /// <summary>
    /// Gets the chart scale parameters.
    /// </summary>
    /// <returns>The scale parameters.</returns>
    ScaleParameters GetScaleParameters();
}
