/*
 * Flattens a resolved chart definition into a keyed parameter bag for the R chart bridge. Keys
 * shared by every chart come first, then font and axis settings when the options are generic. Next
 * comes one marker bag per plotted series, with forced fill settings written over those bags
 * afterwards. Last, a switch adds the keys for the specific options type, and some of those cases
 * also rewrite fields in the marker bags built earlier. Axis, font and marker sub-bags come from
 * private helpers, and any setting that is absent or not finite is left out rather than sent as a
 * placeholder.
 */
using AlriMex.Charting;
using AlriMex.Data;
using AlriMex.Templates;

namespace AlriMex.R;

/// <summary>
/// The R chart bridge's settings payload, built directly from the resolved <see cref="ChartDefinition"/>.
/// </summary>
internal static class ChartRunSettings
{
    /// <summary>Convert a resolved chart definition into an input bag.</summary>
    public static ParameterBag Capture(ChartDefinition definition)
    {
        var options = definition.ChartOptions;
        var result = new ParameterBag();
        // Every top-level key goes through this helper into the single result bag. Later steps
        // read that same bag back by key, so the order in which keys are added matters.
        void Put(string key, object? value) => result.AddInput(key, value);

        Put("type", definition.ChartType.ToString());
        Put("title", options.Title ?? "");
        // The X series titles come first, then the Y series titles, in one flat array. A null
        // series still takes a slot, with an empty title, so positions stay aligned with the
        // series.
        Put("dataTitles", definition.XSeries.Concat(definition.YSeries).Select(series => series?.Title ?? "").ToArray());
        Put("xTitle", options.XAxisTitle ?? "");
        Put("yTitle", options.YAxisTitle ?? "");
        Put("lineWidth", (double)options.AxisLineThickness);
        Put("showLegend", options.ShowLegend);
        Put("useColour", options.UseColour);
        Put("x", Axis(definition.ScaleParameters.X));
        Put("y", Axis(definition.ScaleParameters.Y));

        if (options is GenericOptions generic)
        {
            Put("seriesTitles", generic.SeriesTitles ?? []);
            Put("horizontal", generic.Orientation == ChartOrientation.Horizontal);
            // Scatter and error-bar charts always get the preference default here, whatever their
            // own ShouldBoxAxes value says.
            Put("boxAxes", options is ScatterXYOptions or ErrorBarOptions ? ChartPreferences.DefaultBoxAxes : generic.ShouldBoxAxes);
            Put("autoScale", generic.ShouldAutoscale);
            // The stored descriptor is preferred over the preference default. If both are null,
            // Font adds none of the three keys.
            Font(result, "titleFont", generic.TitleFontDescriptor ?? ChartPreferences.DefaultTitleFont);
            Font(result, "axisTitleFont", generic.AxisTitleFontDescriptor ?? ChartPreferences.DefaultAxisTitleFont);
            Font(result, "axisLabelFont", generic.AxisLabelFontDescriptor ?? ChartPreferences.DefaultAxisLabelFont);
            Font(result, "legendFont", generic.LegendFontDescriptor ?? ChartPreferences.DefaultLegendFont);
        }

        // One marker description per plotted series, cycled from the configured marker list.
        var seriesCount = Math.Max(1, Math.Max(definition.XSeries.Count, definition.YSeries.Count));
        var markers = options.MarkerTypes;
        // A rotated stacked bar chart has one marker per series title instead of one per data
        // series. For example, four titles give four markers taken from the preference list, and
        // any configured markers are ignored.
        if (options is BarOptions stackedBar && stackedBar.Stacked && stackedBar.RotateWhenStacked)
        {
            seriesCount = Math.Max(1, stackedBar.SeriesTitles?.Length ?? seriesCount);
            markers = null;
        }
        // A non-empty configured marker list gives exactly one bag per configured marker.
        // Otherwise seriesCount bags are built from the preference list, mapped through
        // SeriesNumberToMarkerNumber. For example, with one X series, three Y series and no
        // configured markers, you get three bags for series numbers 0, 1 and 2.
        Put("markers", Enumerable.Range(0, markers?.Count > 0 ? markers.Count : seriesCount).Select(i => Marker(markers?.Count > 0 ? markers[i] : ChartPreferences.MarkerTypes[ChartOptions.SeriesNumberToMarkerNumber(i)], options.UseColour)).ToList());

        // This must run after "markers" is added, because it overwrites the "filled" value in each
        // of those bags. Error-bar options are skipped even when forcing is on.
        if (options is GenericOptions { ShouldForceIsFilled: true } forcedFilled
            && options is not ErrorBarOptions)
            foreach (var marker in (IList<ParameterBag>)result["markers"].AsObject)
                marker["filled"] = FilledParameterFactory.Input(forcedFilled.ForcedIsFilled);
        // Unlike the filled override above, this fill-style override also applies to error-bar
        // options.
        if (options is GenericOptions { ShouldForceFillStyle: true } forcedFill)
            foreach (var marker in (IList<ParameterBag>)result["markers"].AsObject)
                marker["fillStyle"] = FilledParameterFactory.Input((int)forcedFill.ForcedFillStyle);

        // Only the first case whose type matches adds its keys. Forest and ROC both write
        // "confidence", but they are separate cases, so the key is never added twice.
        switch (options)
        {
            case BarOptions bar:
                // Horizontal bars get solid lines on every marker, replacing each marker's own
                // dash style.
                if (bar.Orientation == ChartOrientation.Horizontal)
                    foreach (var marker in (IList<ParameterBag>)result["markers"].AsObject)
                        marker["dashStyle"] = FilledParameterFactory.Input((int)DashStyle.Solid);
                Put("stacked", bar.Stacked);
                Put("rotateWhenStacked", bar.RotateWhenStacked);
                Put("stacked100Percent", bar.Stacked100Percent);
                Put("maxBarWidth", bar.MaxBarWidth);
                break;

            case NormalOptions normal:
                Put("method", (int)normal.Method);
                Put("scaleZ", normal.ShouldScaleZ);
                break;

            case HistogramOptions histogram:
                // The histogram's single line width replaces the per-marker widths set in Marker.
                foreach (var marker in (IList<ParameterBag>)result["markers"].AsObject)
                    marker["width"] = FilledParameterFactory.Input((double)histogram.LineWidth);
                Put("overlayNormalCurve", histogram.OverlayNormalCurve);
                Put("poolVariablesForBins", histogram.PoolVariablesForBins);
                Put("relativeFrequencies", histogram.ShowRelativeFrequencies);
                Put("binChoiceMethod", (int)histogram.BinChoiceMethod);
                // A null series-option list sends an empty list, so the "histograms" key is always
                // present for histograms.
                Put("histograms", (histogram.HistoSeriesOptions ?? []).Select(series =>
                {
                    var bag = new ParameterBag();
                    bag.AddInput("title", series.ChartTitle ?? "");
                    bag.AddInput("xTitle", series.XAxisTitle ?? "");
                    bag.AddInput("yTitle", series.YAxisTitle ?? "");
                    // Pre-binned descriptors are real data carried by the chart object and must cross the
                    // bridge; absent ones stay absent.
                    if (series.BinsDescriptor is { } bins)
                    {
                        bag.AddInput("edges", bins.Edges.ToList());
                        // Bin counts are converted to doubles, so edges and counts cross the
                        // bridge as numeric lists of the same type.
                        bag.AddInput("counts", bins.Counts.Select(c => (double)c).ToList());
                    }
                    return bag;
                }).ToList());
                break;

            case ScatterXYOptions scatter:
                Put("plotMarkers", scatter.PlotMarkers);
                Put("joinMarkersWithLines", scatter.JoinMarkersWithLines);
                break;

            case ErrorBarOptions errorBars:
                Put("plotMarkers", errorBars.PlotMarkers);
                Put("joinMarkersWithLines", errorBars.JoinMarkersWithLines);
                Put("checkForOffsets", errorBars.ShouldCheckForOffsets);
                break;

            case PyramidOptions pyramid:
                Put("scaleMaximum", pyramid.ScaleMaximum);
                // The first entry is always the male title and the second the female title. A
                // missing frame or a frame with no variables gives an empty string.
                Put("pyramidTitles", new[]
                {
                    pyramid.MaleFrame?.Variables.FirstOrDefault()?.Title ?? "",
                    pyramid.FemaleFrame?.Variables.FirstOrDefault()?.Title ?? "",
                });
                break;

            case ControlOptions control:
                Put("useMean", control.UseMean);
                Put("use1SD", control.Use1SD);
                Put("use2SD", control.Use2SD);
                Put("use3SD", control.Use3SD);
                Put("hasUserSpecifiedMeanAndSD", control.HasUserSpecifiedMeanAndSD);
                Put("userSpecifiedMean", control.UserSpecifiedMean);
                Put("userSpecifiedSD", control.UserSpecifiedSD);
                Put("hasUserSpecifiedLimits", control.HasUserSpecifiedLimits);
                Put("lowerWarningLimit", control.LowerWarningLimit);
                Put("upperWarningLimit", control.UpperWarningLimit);
                Put("lowerControlLimit", control.LowerControlLimit);
                Put("upperControlLimit", control.UpperControlLimit);
                Put("observationsToUse", control.ObservationsToUse);
                Put("rightHandDecimalPlaces", control.RightHandDecimalPlaces);
                break;

            case SurvivalOptions survival:
                Put("showCensorshipTics", survival.ShowCensorshipTics);
                Put("showEventMarkers", survival.ShowEventMarkers);
                Put("useSeriesColourForConfidenceIntervals", survival.UseSeriesColourForConfidenceIntervals);
                // Curves are inlined only while the total number of values stays at or below 5000;
                // otherwise this key is absent.
                Put("curveShapes", survival.Series.Select(series =>
                {
                    var bag = new ParameterBag();
                    bag.AddInput("length", series.XDat?.Length ?? 0);
                    bag.AddInput("hasLower", series.YDatL is not null);
                    bag.AddInput("hasUpper", series.YDatU is not null);
                    bag.AddInput("hasEvent", series.CDat is not null);
                    return bag;
                }).ToList());
                // The sum is taken as a long, so large arrays cannot overflow an int. For example,
                // one series with x, y, lower and upper of 1200 values each totals 4800 and is
                // inlined. Two series with x, y and lower of 1000 each total 6000 and are not.
                if (survival.Series.Sum(series => (long)(series.XDat?.Length ?? 0) + (series.YDat?.Length ?? 0)
                    + (series.YDatL?.Length ?? 0) + (series.YDatU?.Length ?? 0) + (series.CDat?.Length ?? 0)) <= 5000)
                    Put("curves", survival.Series.Select(series =>
                    {
                        var bag = new ParameterBag();
                        bag.AddInput("x", (series.XDat ?? []).ToList());
                        bag.AddInput("y", (series.YDat ?? []).ToList());
                        if (series.YDatL is not null)
                            bag.AddInput("lower", series.YDatL.ToList());
                        if (series.YDatU is not null)
                            bag.AddInput("upper", series.YDatU.ToList());
                        if (series.CDat is not null)
                            bag.AddInput("event", series.CDat.Select(value => (double)value).ToList());
                        return bag;
                    }).ToList());
                break;

            case ForestOptions forest:
                Put("forestTitles", (forest.Titles ?? []).ToArray());
                Put("effectDecimals", forest.EffectSizeAndIntervalDecimalPlaces);
                Put("confidence", forest.cco);
                Put("markCentres", forest.MarkCentres);
                break;

            case ROCOptions roc:
                Put("comparison", (int)roc.Comparison);
                Put("confidence", roc.GAMMA);
                Put("weight", roc.Weight);
                Put("showOptimumCutOff", roc.ShowOptimumCutOff);
                break;
        }
        return result;
    }

    /// <summary>
    /// Builds one axis sub-bag. Scale type, grid, grid style and label direction are always
    /// present. The marker, range and tick keys appear only when their values pass the checks
    /// below.
    /// </summary>
    private static ParameterBag Axis(AxisScaleParameters axis)
    {
        var bag = new ParameterBag();
        bag.AddInput("scale", (int)axis.ScaleType);
        bag.AddInput("grid", axis.HasGridLines);
        bag.AddInput("gridStyle", (int)axis.GridLineDashStyle);
        bag.AddInput("labelDirection", (int)axis.LabelDirection);
        // Optional settings are left out when absent or non-finite.
        if (axis.MarkerLineValue is { } marker && (!double.IsNaN(marker) && !double.IsInfinity(marker)))
            bag.AddInput("marker", marker);
        // Minimum and maximum are sent together or not at all. A range of 0 to 0 fails the strict
        // less-than test, which also drops the interval keys nested inside it.
        if (axis.AxisScale is { } scale && (!double.IsNaN(scale.MinimumScaleValue) && !double.IsInfinity(scale.MinimumScaleValue)) && (!double.IsNaN(scale.MaximumScaleValue) && !double.IsInfinity(scale.MaximumScaleValue)) && scale.MinimumScaleValue < scale.MaximumScaleValue)
        {
            bag.AddInput("minimum", scale.MinimumScaleValue);
            bag.AddInput("maximum", scale.MaximumScaleValue);
            // Interval and first tick are added only for linear scales with a finite, positive
            // interval. A scale that is not linear gets the range alone.
            if (scale is ILinearAxisScale linear && (!double.IsNaN(linear.Interval) && !double.IsInfinity(linear.Interval)) && linear.Interval > 0)
            {
                bag.AddInput("interval", linear.Interval);
                bag.AddInput("firstTick", linear.FirstMajorTicValue);
            }
        }
        return bag;
    }

    /// <summary>
    /// A null descriptor adds nothing, so the R side sees none of the three prefixed keys for that
    /// font. For example, the prefix "titleFont" gives titleFontFamily, titleFontSize and
    /// titleFontStyle.
    /// </summary>
    private static void Font(ParameterBag bag, string prefix, FontDescriptor? font)
    {
        if (font is null)
            return;
        bag.AddInput(prefix + "Family", font.FontFamily ?? "Arial");
        bag.AddInput(prefix + "Size", (double)font.SizeInPoints);
        bag.AddInput(prefix + "Style", font.Style);
    }

    private static ParameterBag Marker(MarkerType marker, bool colour)
    {
        var bag = new ParameterBag();
        bag.AddInput("shape", (int)marker.MarkerShape);
        bag.AddInput("filled", marker.IsMarkerFilled);
        // Greyscale charts use black while still cycling the marker shapes.
        bag.AddInput("color", colour ? Hex(marker.MarkerColor) : "#000000");
        bag.AddInput("lineColor", colour ? Hex(marker.LineColor) : "#000000");
        bag.AddInput("width", (double)marker.Width);
        bag.AddInput("size", marker.MarkerSize);
        bag.AddInput("dashStyle", (int)marker.LineDashStyle);
        bag.AddInput("fillStyle", (int)marker.MarkerFillStyle);
        return bag;
    }

    /// <summary>
    /// Each channel is written as two uppercase hex digits, so R=255, G=128, B=0 gives "#FF8000". A
    /// null colour falls back to black.
    /// </summary>
    private static string Hex(ColorDescriptor? color) => color is null ? "#000000" : $"#{color.R:X2}{color.G:X2}{color.B:X2}";
}
