/*
 * Builds the two TRPS report graphs from a result provider: measured voltage ratio per tap
 * position, and error per tap position. Both methods put the winding with more taps on the x-axis
 * and draw one series per remaining tap and phase. When neither side has more than one tap, they
 * draw one category per phase instead. A local helper looks up each tap/phase result, turns it
 * into a point and widens the y range, so the range is read only after all points and limits are
 * in. Cancellation is checked inside the loops.
 */
using Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;
using Peldetix.MeasurementMethod.TurnsRatioPst.Dtos;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.TurnsRatioPst.Report;

/// <summary>
/// Static class to create graph data for the TRPS report.
/// </summary>
internal static class TrpsGraph
{
    /// <summary>
    /// Creates the TRPS-GraphVoltageRatioAbsolute graph data.
    /// </summary>
    public static GraphData CreateAbsoluteGraphData(
        TurnsRatioResultProviderBase resultProvider,
        bool forThermalPrint = false,
        CancellationToken cancellationToken = default)
    {
        // All tap, winding and phase data comes from the provider's method info; measured values
        // come from its TapResults dictionary.
        TransformerMethodInfo methodInfo = resultProvider.TransformerMethodInfo;
        // A side counts as tapped only with more than one tap; e.g. 1 H-side tap and 1 X-side tap
        // gives false and a phase-per-category graph.
        var hasTaps = (methodInfo.HSideTapCount > 1) || (methodInfo.XSideTapCount > 1);
        var phases = methodInfo.AvailablePhases;

        var hSideTaps = methodInfo.HSideWinding.Taps;
        var xSideTaps = methodInfo.XSideWinding.Taps;

        var hSideLabel = FormatHelpers.WindingIndexToShortString(methodInfo.HSideWindingIndex);
        var xSideLabel = FormatHelpers.WindingIndexToShortString(methodInfo.XSideWindingIndex);
        // By default H-side taps form the x-axis and X-side taps form the series.
        var xAxisTaps = hSideTaps;
        // in the view, x-axis label dependend on taps count, here it need to be same as used in print
        var xAxisLabel = hSideLabel;
        var xLegendWindingName = FormatHelpers.WindingIndexToLongString(methodInfo.HSideWindingIndex);
        var yAxisTaps = xSideTaps;
        var yAxisHSideWindingLabel = xSideLabel;
        var isHSideWindingXAxis = true;

        // Swaps roles when the X side has more taps, e.g. H 1 tap and X 17 taps puts the 17 X-side
        // taps on the x-axis; on equal counts H stays on the x-axis. isHSideWindingXAxis records
        // the choice for mapping back to H/X tap indexes.
        if (methodInfo.HSideTapCount < methodInfo.XSideTapCount)
        {
            xAxisTaps = xSideTaps;
            xAxisLabel = xSideLabel;
            xLegendWindingName = FormatHelpers.WindingIndexToLongString(methodInfo.XSideWindingIndex);
            yAxisTaps = hSideTaps;
            yAxisHSideWindingLabel = hSideLabel;
            isHSideWindingXAxis = false;
        }

        var graphData = new GraphData
        {
            Title = "Voltage Ratio",
            GraphType = resultProvider.GraphVoltageRatioAbsolute,
        };

        graphData.XAxis.Label = xLegendWindingName;
        graphData.XAxis.ValueType = AxisValueType.Category;
        // Categories are tap labels prefixed with the winding short name when taps exist,
        // otherwise phases; thermal print uses the bare phase name instead of the "Ph " prefix.
        graphData.XAxis.Values =
            forThermalPrint ?
            (hasTaps ? xAxisTaps.Select(x => xAxisLabel + " " + x.Label).ToList() : phases.ToList()) :
            (hasTaps ? xAxisTaps.Select(x => xAxisLabel + " " + x.Label).ToList() : phases.Select(x => "Ph " + x).ToList());
        // Category ranges depend only on the number of categories, so they can be set before any
        // series exists.
        graphData.XAxis.Range = AxisRange.GetPaddedCategoryAxisRange(graphData.XAxis.Values.Count);
        graphData.XAxis.FullRange = AxisRange.GetFullCategoryAxisRange(graphData.XAxis.Values.Count);

        graphData.YAxis.Label = "Actual VR";
        graphData.YAxis.ValueType = AxisValueType.Scaling;

        // we display always at least empty range 0 - 10
        var yAxisRange = new AxisRange
        {
            Description = "Ratio",
            EmptyRange = new ValueRange(0.0f, 10.0f),
            MinimalRangeValue = 0.01f,
        };

        // Adds one limit value: with taps, one point at the tap position; without taps, a
        // horizontal segment from the first to the last phase category, or a ±0.05 stub around a
        // single category so it still forms a line. NaN limits add nothing.
        void AddLimit(GraphSerie limitSerie, int x, float limit)
        {
            if (float.IsNaN(limit))
            {
                return;
            }

            if (hasTaps)
            {
                limitSerie.Points.Add(new GraphPoint(x, limit));
            }
            else
            {
                if (phases.Length > 1)
                {
                    limitSerie.Points.Add(new GraphPoint(0, limit));
                    limitSerie.Points.Add(new GraphPoint(phases.Length - 1, limit));
                }
                else
                {
                    limitSerie.Points.Add(new GraphPoint(-0.05f, limit));
                    limitSerie.Points.Add(new GraphPoint(0.05f, limit));
                }
            }
        }

        // Looks up the result for a tap pair and phase; a missing result or a missing/NaN ratio
        // returns null, leaving a gap in the series, while a real value also widens the y range.
        float? GetAndUpdatePoint(int hSideTapIndex, int xSideTapIndex, string phase)
        {
            var key = TrpsResult.CreateTapsAndPhaseKey(hSideTapIndex, xSideTapIndex, phase);
            if (resultProvider.TapResults.TryGetValue(key, out var result))
            {
                var voltageRatio = (float)(result.VoltageRatio ?? double.NaN);
                if (!float.IsNaN(voltageRatio))
                {
                    yAxisRange.UpdateMinMax(voltageRatio);
                    return voltageRatio;
                }
            }

            return null;
        }

        // Each y-axis tap and phase pair becomes a series whose points run over the x-axis taps;
        // e.g. 3 y-axis taps and 3 phases give 9 series, colored by consecutive palette indexes.
        if (hasTaps)
        {
            // add series for each phase for y taps and create series points
            var i = 0;
            for (var yAxisTapIndex = 0; yAxisTapIndex < yAxisTaps.Length; yAxisTapIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The tap label is left out of series names when the y axis has only one tap.
                var yAxisTapLabel = yAxisTaps.Length > 1 ? " " + yAxisTaps[yAxisTapIndex].Label : string.Empty;
                foreach (var phase in phases)
                {
                    var serie = new GraphSerie($"{(forThermalPrint ? $"{yAxisHSideWindingLabel} {phase}" : $"{yAxisHSideWindingLabel}{yAxisTapLabel} Ph {phase}")}", GraphColors.GetPaletteColor(i++));
                    serie.Parameters["phase"] = phase;
                    graphData.Series.Add(serie);

                    for (var xAxisTapIndex = 0; xAxisTapIndex < xAxisTaps.Length; xAxisTapIndex++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Maps axis positions back to H-side and X-side tap indexes, because
                        // result keys are built in H, X order whichever winding is on the x-axis.
                        var hSideTaptIndex = isHSideWindingXAxis ? xAxisTapIndex : yAxisTapIndex;
                        var xSideTaptIndex = isHSideWindingXAxis ? yAxisTapIndex : xAxisTapIndex;
                        var value = GetAndUpdatePoint(hSideTaptIndex, xSideTaptIndex, phase);
                        var point = new GraphPoint(xAxisTapIndex, value);
                        serie.Points.Add(point);
                    }
                }
            }
        }
        else
        {
            // Each phase gets its own series, colored by phase, with a point at every phase
            // category but a value only at its own index.
            for (var phaseIndex = 0; phaseIndex < phases.Length; phaseIndex++)
            {
                var phase = phases[phaseIndex];
                var serie = new GraphSerie($"{(forThermalPrint ? $"{yAxisHSideWindingLabel} {phase}" : $"{yAxisHSideWindingLabel} Ph {phase}")}", GraphColors.PhaseColors[phase]);
                serie.Parameters["phase"] = phase;
                graphData.Series.Add(serie);
                serie.Points = Enumerable.Range(0, phases.Length).Select(x => new GraphPoint(x)).ToList();
                // Tap indexes 0/0 address the single tap on each side.
                serie.Points[phaseIndex].Y = GetAndUpdatePoint(0, 0, phase);
            }
        }

        // lets say just limit for first YAxis tap
        if (yAxisTaps.Length <= 1)
        {
            // MaxError is applied as a fraction of the rated ratio, giving ratio × (1 ± MaxError).
            var maxError = resultProvider.MethodSettings.MaxError;
            // Correction factor from the transformer combination for the vector group; it scales
            // the rated voltage ratio before the limits are derived.
            var vectorGroupCorrection = methodInfo.TrafoCombination.Korr_VR_2_TR(methodInfo.VectorGroup, 'A');

            var limitMaxSerie = new GraphSerie("Limit High", "#FF0000");
            var limitMinSerie = new GraphSerie("Limit Low", "#FF0000");
            // With at most one y-axis tap, its rated voltage is shared by all limit points; a
            // missing rating becomes NaN and suppresses the limits.
            var ratedYAxisVoltage = yAxisTaps[0].RatedVoltage ?? double.NaN;
            for (var i = 0; i < xAxisTaps.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var ratedXAxisVoltage = xAxisTaps[i].RatedVoltage ?? double.NaN;
                // The rated ratio is H-side voltage over X-side voltage whichever axis holds it;
                // e.g. 110 over 20 with correction 1 and MaxError 0.005 gives 5.5, limits 5.5275
                // and 5.4725.
                var ratedVoltageRatio = (isHSideWindingXAxis ? ratedXAxisVoltage / ratedYAxisVoltage : ratedYAxisVoltage / ratedXAxisVoltage) * vectorGroupCorrection;
                var maxY = (float)(ratedVoltageRatio * (1.0 + maxError));
                var minY = (float)(ratedVoltageRatio * (1.0 - maxError));
                // Limit values also widen the y range so the limit lines stay inside the plotted
                // area.
                if (!double.IsNaN(minY))
                {
                    AddLimit(limitMinSerie, i, minY);
                    yAxisRange.UpdateMin(minY);
                }

                if (!double.IsNaN(maxY))
                {
                    AddLimit(limitMaxSerie, i, maxY);
                    yAxisRange.UpdateMax(maxY);
                }
            }

            // A limit series is added only if it has points; a single point gets a point marker
            // because it cannot form a line.
            if (limitMaxSerie.PointsCount > 0)
            {
                limitMaxSerie.Marker = limitMaxSerie.PointsCount > 1 ? SerieMarker.None : SerieMarker.Point;
                graphData.Limits.Add(limitMaxSerie);
            }

            if (limitMaxSerie.PointsCount > 0)
            {
                limitMinSerie.Marker = limitMinSerie.PointsCount > 1 ? SerieMarker.None : SerieMarker.Point;
                graphData.Limits.Add(limitMinSerie);
            }
        }

        // The y range is read last, after every measured value and limit has been fed into it.
        graphData.YAxis.Range = yAxisRange.GetOptimalAxisRange();
        graphData.YAxis.FullRange = yAxisRange.GetFullAxisRange();

        return graphData;
    }

    /// <summary>
    /// Creates the TRPS-GraphVoltageRatioRelative graph data.
    /// </summary>
    public static GraphData CreateRelativeGraphData(
        TurnsRatioResultProviderBase resultProvider,
        bool forThermalPrint = false,
        CancellationToken cancellationToken = default)
    {
        // Axis and tap-swap setup matches the absolute graph.
        TransformerMethodInfo methodInfo = resultProvider.TransformerMethodInfo;
        var hasTaps = (methodInfo.HSideTapCount > 1) || (methodInfo.XSideTapCount > 1);
        var phases = methodInfo.AvailablePhases;

        var hSideTaps = methodInfo.HSideWinding.Taps;
        var xSideTaps = methodInfo.XSideWinding.Taps;

        var hSideLabel = FormatHelpers.WindingIndexToShortString(methodInfo.HSideWindingIndex);
        var xSideLabel = FormatHelpers.WindingIndexToShortString(methodInfo.XSideWindingIndex);
        var xAxisTaps = hSideTaps;
        var xAxisLabel = hSideLabel;
        var xLegendWindingName = FormatHelpers.WindingIndexToLongString(methodInfo.HSideWindingIndex);
        var yAxisTaps = xSideTaps;
        var yAxisHSideWindingLabel = xSideLabel;
        var isHSideWindingXAxis = true;

        if (methodInfo.HSideTapCount < methodInfo.XSideTapCount)
        {
            xAxisTaps = xSideTaps;
            xAxisLabel = xSideLabel;
            xLegendWindingName = FormatHelpers.WindingIndexToLongString(methodInfo.XSideWindingIndex);
            yAxisTaps = hSideTaps;
            yAxisHSideWindingLabel = hSideLabel;
            isHSideWindingXAxis = false;
        }

        // The y range is padded 10% beyond the allowed error, e.g. MaxError 0.005 gives ±0.0055.
        var maxError = (float)resultProvider.MethodSettings.MaxError;
        var maxErrorRange = maxError * 1.1f;

        var graphData = new GraphData
        {
            Title = "Error",
            GraphType = resultProvider.GraphVoltageRatioRelative,
        };

        graphData.XAxis.Label = xLegendWindingName;
        graphData.XAxis.ValueType = AxisValueType.Category;
        graphData.XAxis.Values =
            forThermalPrint ?
            (hasTaps ? xAxisTaps.Select(x => xAxisLabel + " " + x.Label).ToList() : phases.ToList()) :
            (hasTaps ? xAxisTaps.Select(x => xAxisLabel + " " + x.Label).ToList() : phases.Select(x => "Ph " + x).ToList());
        graphData.XAxis.Range = AxisRange.GetPaddedCategoryAxisRange(graphData.XAxis.Values.Count);
        graphData.XAxis.FullRange = AxisRange.GetFullCategoryAxisRange(graphData.XAxis.Values.Count);

        graphData.YAxis.Label = "Error [%]";
        graphData.YAxis.ValueType = AxisValueType.Percent;

        // Without values the axis shows the symmetric ±maxErrorRange band.
        var yAxisRange = new AxisRange
        {
            Description = "Percentage",
            EmptyRange = new ValueRange(-maxErrorRange, maxErrorRange),
            MinimalRangeValue = 0.005f,
        };

        if (hasTaps)
        {
            // add series for each phase for y taps and create series points
            var i = 0;
            for (var yAxisTapIndex = 0; yAxisTapIndex < yAxisTaps.Length; yAxisTapIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var yAxisTapLabel = yAxisTaps.Length > 1 ? " " + yAxisTaps[yAxisTapIndex].Label : string.Empty;
                foreach (var phase in phases)
                {
                    var serie = new GraphSerie($"{(forThermalPrint ? $"{yAxisHSideWindingLabel} {phase}" : $"{yAxisHSideWindingLabel}{yAxisTapLabel} Ph {phase}")}", GraphColors.GetPaletteColor(i++));
                    serie.Parameters["phase"] = phase;
                    graphData.Series.Add(serie);

                    for (var xAxisTapIndex = 0; xAxisTapIndex < xAxisTaps.Length; xAxisTapIndex++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var hSideTaptIndex = isHSideWindingXAxis ? xAxisTapIndex : yAxisTapIndex;
                        var xSideTaptIndex = isHSideWindingXAxis ? yAxisTapIndex : xAxisTapIndex;
                        // Resolves to this method's own local GetAndUpdatePoint, which returns the
                        // error rather than the ratio.
                        var value = GetAndUpdatePoint(hSideTaptIndex, xSideTaptIndex, phase);
                        var point = new GraphPoint(xAxisTapIndex, value);
                        serie.Points.Add(point);
                    }
                }
            }
        }
        else
        {
            for (var phaseIndex = 0; phaseIndex < phases.Length; phaseIndex++)
            {
                var phase = phases[phaseIndex];
                var serie = new GraphSerie($"{(forThermalPrint ? $"{yAxisHSideWindingLabel} {phase}" : $"{yAxisHSideWindingLabel} Ph {phase}")}", GraphColors.PhaseColors[phase]);
                serie.Parameters["phase"] = phase;
                graphData.Series.Add(serie);
                serie.Points = Enumerable.Range(0, phases.Length).Select(x => new GraphPoint(x)).ToList();
                serie.Points[phaseIndex].Y = GetAndUpdatePoint(0, 0, phase);
            }
        }

        // add Limits
        var serieHighLimit = new GraphSerie("Limit High", "#FF0000");
        var serieLowLimit = new GraphSerie("Limit Low", "#FF0000");

        // x-values 0/1 - length-1
        var limitCount = hasTaps ? xAxisTaps.Length : phases.Length;
        // Limits are constant ±MaxError, so two endpoints suffice: categories 0 to limitCount−1
        // (e.g. 5 taps gives x 0 and 4), or a ±0.05 stub around a single category.
        if (limitCount > 1)
        {
            serieHighLimit.Points.Add(new GraphPoint(0, maxError));
            serieHighLimit.Points.Add(new GraphPoint(limitCount - 1, maxError));
            serieLowLimit.Points.Add(new GraphPoint(0, -maxError));
            serieLowLimit.Points.Add(new GraphPoint(limitCount - 1, -maxError));
        }
        else
        {
            serieHighLimit.Points.Add(new GraphPoint(-0.05f, maxError));
            serieHighLimit.Points.Add(new GraphPoint(0.05f, maxError));
            serieLowLimit.Points.Add(new GraphPoint(-0.05f, -maxError));
            serieLowLimit.Points.Add(new GraphPoint(0.05f, -maxError));
        }

        // Both limit series are always added here, whatever the tap layout.
        graphData.Limits.Add(serieHighLimit);
        graphData.Limits.Add(serieLowLimit);

        // Forces the range to include ±maxErrorRange so the limit lines stay visible even when all
        // errors are small.
        yAxisRange.UpdateMin(-maxErrorRange);
        yAxisRange.UpdateMax(maxErrorRange);

        graphData.YAxis.Range = yAxisRange.GetOptimalAxisRange();
        graphData.YAxis.FullRange = yAxisRange.GetFullAxisRange();

        return graphData;

        // Declared after the return but callable above it. It needs both a measured result and a
        // rated ratio from the provider. It returns the TrpsHelpers.GetError value, or null (a
        // gap) when either input is missing or the error is NaN.
        float? GetAndUpdatePoint(int hSideTapIndex, int xSideTapIndex, string phase)
        {
            var key = TrpsResult.CreateTapsAndPhaseKey(hSideTapIndex, xSideTapIndex, phase);
            if (resultProvider.TapResults.TryGetValue(key, out var result))
            {
                var ratedVoltageRatio = resultProvider.GetRatedVoltageRatio(hSideTapIndex, xSideTapIndex);
                if (ratedVoltageRatio is not null)
                {
                    var error = (float?)TrpsHelpers.GetError(result.VoltageRatio, ratedVoltageRatio);
                    if (error is not null && !float.IsNaN(error.Value))
                    {
                        yAxisRange.UpdateMinMax(error.Value);
                        return error;
                    }
                }
            }

            return null;
        }
    }
}
