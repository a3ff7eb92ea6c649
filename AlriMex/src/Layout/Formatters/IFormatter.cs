namespace Layout.Formatters;

using System;
using System.Collections.Generic;

/// <summary>
/// An interface for formatting axis labels.
/// </summary>
internal interface IFormatter
{
    /// <summary>
    /// Formats the candidate axes with the given formats and returns the best scoring axis.
    /// </summary>
    /// <param name="list">The candidate axes.</param>
    /// <param name="formats">The formats to try.</param>
    /// <param name="options">The labeler options.</param>
    /// <param name="scoreAxis">The function used to score an axis.</param>
    /// <param name="bestScore">The best score found so far.</param>
    /// <returns>The best axis.</returns>
    Axis Format(List<Axis> list, List<Format> formats, Layout.AxisLabelers.AxisLabeler.Options options,
                Func<Axis, double> scoreAxis, double bestScore = double.NegativeInfinity);
}
