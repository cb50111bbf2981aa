/*
 * Builds the chart models for dynamic resistance tests: single-transition views, all transitions
 * of one phase, one transition across phases, a time-stitched "stairs" view and a motor current
 * view, plus a point reduction routine for long curves. Every builder follows the same order:
 * create a GraphData with title and graph type, set axis labels, create AxisRange collectors
 * seeded with empty and minimal ranges, walk the results from DrmResultProvider while loading
 * cached point series, feed each series into the collectors, then read the final axis ranges.
 * Ranges must be read only after every series has been fed in, because each UpdateMinMax call
 * widens the collectors. The decimation region is separate and works on spans of GraphPoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;
using Peldetix.TestObject.DbModels;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Report;

/// <summary>
/// Stateless holder of graph builders; every method builds a fresh GraphData and shares nothing
/// between calls.
/// </summary>
internal static class DrmGraph
{
    /// <summary>
    /// Builds the graph for one tap transition in either the DRM view (test current plus optional
    /// resistance, fast time base in ms) or the Motor view (motor current, slow time base in s);
    /// views other than Drm or Motor throw ArgumentOutOfRangeException at the emptyXRange switch,
    /// before any graph data exists.
    /// </summary>
    public static GraphData CreateMeasurementGraph(DrmResultProvider resultProvider, DrmView view, string phase,
        DrmAttachment? drmAttachment)
    {
        // Without an attachment the labels fall back to winding 0 and taps 0 -> 1, so an empty
        // graph still gets a title.
        var winding = drmAttachment?.WindingIndex ?? 0;
        var tap1 = resultProvider.GetTapLabel(winding, drmAttachment?.FromTapIndex ?? 0);
        var tap2 = resultProvider.GetTapLabel(winding, drmAttachment?.ToTapIndex ?? 1);
        var viewOptions = view switch
        {
            DrmView.Drm => "DRM",
            DrmView.Motor => "Motor",
            _ => string.Empty
        };

        var settings = resultProvider.MeasurementMethod.Settings;
        var (preTimeSlow, postTimeSlow) = DrmHelpers.GetSlowPrePostTime(settings);
        var (preTimeFast, postTimeFast) = DrmHelpers.GetFastPrePostTime(settings);
        // The default X span runs from minus the pre-trigger time to the post-trigger time, e.g.
        // preTimeFast 0.05 and postTimeFast 0.3 give -0.05 to 0.3; the DRM view uses the fast
        // times and the Motor view the slow ones.
        var emptyXRange = view switch
        {
            DrmView.Drm => new ValueRange(-preTimeFast, postTimeFast),
            DrmView.Motor => new ValueRange(-preTimeSlow, postTimeSlow),
            _ => throw new ArgumentOutOfRangeException(nameof(view), view, null)
        };

        // Shared by both branches; every loaded series widens it, and its fixed range is read only
        // at the end of the method.
        var xRange = new AxisRange
        {
            Description = "Time",
            EmptyRange = emptyXRange,
            MinimalRangeValue = 0.010f,
            PaddingPercentage = 0, // no padding
        };

        var graphData = new GraphData { GraphType = "DRM-GraphMeasurementView" };
        // tap 1 -> 2
        if (view == DrmView.Drm)
        {
            graphData.Title = $"DRM: Tap {(object?)tap1} -> {tap2}";
            graphData.XAxis.Label = "Time [ms]";
            graphData.XAxis.Unit = "ms";
            graphData.XAxis.ValueType = AxisValueType.Decimal;
            graphData.YAxis.Label = "Current [A]";
            graphData.YAxis.Unit = "A";
            graphData.YAxis.ValueType = AxisValueType.Float;

            // With no points loaded, the current axis spans 0 up to the configured test current
            // from the settings.
            var yRangeCurrent = new AxisRange
            {
                Description = "Current [A]",
                EmptyRange = new ValueRange(0f, (float)settings.TestCurrent),
                MinimalRangeValue = 0.005f,
                MinimumRange = new ValueRange(0, 0),
            };

            var seriesCurrent = new GraphSerie("Current", "#229954");
            graphData.Series.Add(seriesCurrent);

            // The resistance series and its range are always built, but they reach the graph only
            // when the condition below holds.
            var seriesResistance = new GraphSerie("Resistance", "#3366ff", true);
            var yRangeResistance = new AxisRange
            {
                Description = "Resistance [Ω]",
                EmptyRange = new ValueRange(0f, 10f),
                MinimalRangeValue = 0.000002f,
            };
            // The second axis and the resistance series appear when resistance measurement is
            // enabled in the settings or the attachment already holds resistance data, so a result
            // measured with resistance still shows it after the setting is turned off.
            if (settings.MeasureResistance || drmAttachment?.Resistance != null)
            {
                graphData.YAxis2 = new GraphAxis { Label = "Resistance [Ω]", Unit = "Ω", ValueType = AxisValueType.Float };
                graphData.Series.Add(seriesResistance);
            }

            // Series stay in the graph without points when their data is absent; only the ranges
            // keep their empty defaults then.
            if (drmAttachment is not null)
            {
                if (drmAttachment.Drm is not null)
                {
                    seriesCurrent.Points =
                        resultProvider.GetOrCreateCachedSerie(DrmDataType.DrmFast, drmAttachment);
                    xRange.UpdateMinMax(seriesCurrent.Points.Select(point => point.X));
                    // Null Y values become NaN before they reach UpdateMinMax.
                    yRangeCurrent.UpdateMinMax(seriesCurrent.Points.Select(point => point.Y ?? float.NaN));
                }
                
                if (drmAttachment.Resistance is not null)
                {
                    seriesResistance.Points =
                        resultProvider.GetOrCreateCachedSerie(DrmDataType.Resistance, drmAttachment);
                    xRange.UpdateMinMax(seriesResistance.Points.Select(point => point.X));
                    yRangeResistance.UpdateMinMax(seriesResistance.Points.Select(point => point.Y ?? Single.NaN));
                }
            }
            
            // Read after all UpdateMinMax calls so the axis reflects every loaded point or, if
            // none loaded, the empty range.
            graphData.YAxis.Range = yRangeCurrent.GetOptimalAxisRange();
            graphData.YAxis.FullRange = yRangeCurrent.GetFullAxisRange();
            // YAxis2 is only set when the resistance condition above held, so the resistance range
            // is applied only then.
            if (graphData.YAxis2 is not null)
            {
                graphData.YAxis2.Range = yRangeResistance.GetOptimalAxisRange();
                graphData.YAxis2.FullRange = yRangeResistance.GetFullAxisRange();
            }
        }
        else
        {
            graphData.Title = $"Motor: Tap {(object?)tap1} -> {tap2}";

            // This switch can only meet Motor here, since any other view already threw above; the
            // empty current range is 0 to TcCurrentRange from the settings.
            var yRangeMotor = view switch
            {
                DrmView.Motor => new ValueRange(0, (float)settings.TcCurrentRange),
                _ => throw new ArgumentOutOfRangeException(nameof(view), view, null)
            };

            graphData.YAxis.Label = "Current [A]";
            graphData.YAxis.Unit = "A";
            graphData.YAxis.ValueType = AxisValueType.Float;
            var yRange = new AxisRange
            {
                Description = "Current [A]",
                EmptyRange = yRangeMotor,
                MinimalRangeValue = 0.005f,
                MinimumRange = new ValueRange(0, 0),
            };

            var seriesMotor = new GraphSerie("Motor", "#229954");
                        
            graphData.Series.Add(seriesMotor);
            graphData.XAxis.Label = "Time [s]";
            graphData.XAxis.Unit = "s";
            graphData.XAxis.ValueType = AxisValueType.Time;
            
            // Motor data is loaded only when the attachment exists and holds motor data; otherwise
            // the series stays in the graph without points.
            if (drmAttachment?.Motor is not null)
            {
                seriesMotor.Points = resultProvider.GetOrCreateCachedSerie(DrmDataType.Motor, drmAttachment);
                xRange.UpdateMinMax(seriesMotor.Points.Select(point => point.X));
                yRange.UpdateMinMax(seriesMotor.Points.Select(point => point.Y ?? float.NaN));
            }
            
            graphData.YAxis.Range = yRange.GetOptimalAxisRange();
            graphData.YAxis.FullRange = yRange.GetFullAxisRange();
        }

        // The X axis uses the fixed range and FullRange gets that same range.
        graphData.XAxis.Range = xRange.GetFixAxisRange();
        graphData.XAxis.FullRange = graphData.XAxis.Range;
        
        return graphData;
    }
    
    /// <summary>
    /// Overlays every tap transition of one phase as level curves on a percent axis; useSlowData
    /// switches to the slow recording (DrmSlow), the seconds axis, the slow pre/post times and a
    /// 0.100 minimal span instead of 0.010.
    /// </summary>
    public static GraphData CreateAllTapsGraphData(DrmResultProvider resultProvider, string phase,
        bool useSlowData = false,
        CancellationToken cancellationToken = default)
    {
        // The graph type string differs with useSlowData, e.g. "DRM-GraphAllSlowTaps" versus
        // "DRM-GraphAllTaps".
        var graphData = new GraphData
        {
            Title = "DRM " +
                    (useSlowData ? "Extended " : string.Empty) + "Phase " + phase,
            GraphType = useSlowData ? "DRM-GraphAllSlowTaps" : "DRM-GraphAllTaps"
        };
        var settings = resultProvider.MeasurementMethod.Settings;
        var (preTimeFast, postTimeFast) = DrmHelpers.GetFastPrePostTime(settings);

        graphData.XAxis.Label = "Time [ms]";
        graphData.XAxis.ValueType = AxisValueType.Decimal;
        var emptyXRange = new ValueRange(-preTimeFast, postTimeFast);
        var minimalXRange = 0.010f;

        if (useSlowData)
        {
            var (preTimeSlow, postTimeSlow) = DrmHelpers.GetSlowPrePostTime(settings);
            graphData.XAxis.Label = "Time [s]";
            graphData.XAxis.ValueType = AxisValueType.Time;
            emptyXRange = new ValueRange(-preTimeSlow, postTimeSlow);
            minimalXRange = 0.100f;
        }

        var xRange = new AxisRange
        {
            Description = "Time",
            EmptyRange = emptyXRange,
            MinimalRangeValue = minimalXRange,
            PaddingPercentage = 0, // no padding
        };       

        graphData.YAxis.Label = "Level [%]";
        graphData.YAxis.ValueType = AxisValueType.Percent;
        // Level values are fractions shown as percent; empty range 0..1, and the MaximumRange pair
        // (1.0, 1.2) is handed to AxisRange for the upper end.
        var yRange = new AxisRange
        {
            Description = "Level [%]",
            EmptyRange = new ValueRange(0f, 1f),
            MinimalRangeValue = 0.01F,
            MinimumRange = new ValueRange(0, 0),
            MaximumRange = new ValueRange(1.0f, 1.2f)
        };

        // Tap labels are looked up by FromTapIndex and ToTapIndex, so every index in the results
        // must lie inside this list.
        var taps = resultProvider.GetTaps();
        graphData.SerieSelectors = new List<GraphSerieSelector>();
        var colorCounter = 0;
        foreach (var result in resultProvider.EnumeratePhaseResults(phase, true))
        {
            // Checked once per result so a cancelled build stops before loading the next cached
            // series and throws OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();

            // Null entries from the enumeration are skipped and use no palette color.
            if (result is null) continue;

            var label = taps[result.FromTapIndex].Label + " -> " + taps[result.ToTapIndex].Label;
            // The selector is the index pair, e.g. from tap 3 to tap 4 gives "3-4"; series and
            // selector entries share it.
            var selector = $"{result.FromTapIndex}-{result.ToTapIndex}";
            // The palette index rises with each non-null result, so colors follow the enumeration
            // order.
            var serie = new GraphSerie(label, GraphColors.GetPaletteColor(colorCounter++));
            serie.Parameters["phase"] = phase;
            serie.Parameters["fromTapIndex"] = result.FromTapIndex;
            serie.Parameters["toTapIndex"] = result.ToTapIndex;
            serie.Selector = selector;
            graphData.Series.Add(serie);
            graphData.SerieSelectors.Add(new GraphSerieSelector(label, selector));

            var attachment = resultProvider.GetAttachment(result);
            if (attachment is not null)
            {
                var dataType = useSlowData ? DrmDataType.DrmSlow : DrmDataType.DrmFast;
                // Level curves are requested with level100Percent 1, the same upper value as the empty Y
                // range of this percent axis.
                serie.Points = resultProvider.GetOrCreateCachedSerie(dataType, attachment, level100Percent: 1);
                xRange.UpdateMinMax(serie.Points.Select(point => point.X));
                yRange.UpdateMinMax(serie.Points.Select(point => point.Y??float.NaN));
            }
        }

        // Ranges are read after the loop so they cover every transition that had data.
        graphData.XAxis.Range = xRange.GetFixAxisRange();
        graphData.XAxis.FullRange = graphData.XAxis.Range;
        graphData.YAxis.Range = yRange.GetOptimalAxisRange();
        graphData.YAxis.FullRange = yRange.GetFullAxisRange();
        return graphData;
    }

    /// <summary>
    /// Shows test current and resistance for every transition of one phase, on two Y axes with two
    /// fixed filters, "DRM" and "Resistance", plus one selector per transition.
    /// </summary>
    public static GraphData CreateDrmAndResistanceGraphData(DrmResultProvider resultProvider, string phase,
        CancellationToken cancellationToken = default)
    {
        var graphData = new GraphData { Title = "Resistance " + phase, GraphType = "DRM-GraphResistance" };
        var settings = resultProvider.MeasurementMethod.Settings;
        var (preTimeFast, postTimeFast) = DrmHelpers.GetFastPrePostTime(settings);

        graphData.XAxis.Label = "Time [ms]";
        graphData.XAxis.ValueType = AxisValueType.Decimal;
        var xRange = new AxisRange
        {
            Description = "Time",
            EmptyRange = new ValueRange(-preTimeFast, postTimeFast),
            MinimalRangeValue = 0.010f,
            PaddingPercentage = 0, // no padding
        };

        graphData.YAxis.Label = "Current [A]";
        graphData.YAxis.ValueType = AxisValueType.Float;
        // MinimumRange here starts at float.MinValue, unlike the (0, 0) used for the current axis
        // in the single measurement graph.
        var yRangeDrm = new AxisRange
        {
            Description = "Current [A]",
            EmptyRange = new ValueRange(0f, 10f), 
            MinimalRangeValue = 0.005f,
            MinimumRange = new ValueRange(float.MinValue, 0),
        };

        // YAxis2 is always created here, so the final range assignment needs no null check.
        graphData.YAxis2 = new GraphAxis { Label = "Resistance [Ω]", ValueType = AxisValueType.Float };
        var yRangeResistance = new AxisRange
        {
            Description = "Resistance [Ω]",
            EmptyRange = new ValueRange(0f, 10f),
            MinimalRangeValue = 0.000002f,
        };

        var taps = resultProvider.GetTaps();

        var colorDrm = GraphColors.HighlightColors[0];
        var colorResistance = GraphColors.HighlightColors[2];
        graphData.SerieSelectors = new List<GraphSerieSelector>();
        graphData.SerieFilters = new List<GraphSerieFilter>();
        // Both filters are added whether or not any series carries data; their colors match the
        // fixed series colors below.
        graphData.SerieFilters.Add(new GraphSerieFilter("I [A]", "DRM", colorDrm));
        graphData.SerieFilters.Add(new GraphSerieFilter("R [Ω]", "Resistance", colorResistance));

        foreach (var result in resultProvider.EnumeratePhaseResults(phase, true))
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (result is null) continue;

            var label = taps[result.FromTapIndex].Label + " -> " + taps[result.ToTapIndex].Label;
            var selector = $"{result.FromTapIndex}-{result.ToTapIndex}";
            // One selector per result; the DRM and resistance series of a transition carry the
            // same selector.
            graphData.SerieSelectors.Add(new GraphSerieSelector(label, selector));

            // The DRM series is added for every non-null result, even without an attachment.
            var seriesDrm = new GraphSerie(label, colorDrm);
            seriesDrm.Parameters["phase"] = phase;
            seriesDrm.Parameters["fromTapIndex"] = result.FromTapIndex;
            seriesDrm.Parameters["toTapIndex"] = result.ToTapIndex;
            seriesDrm.Selector = selector;
            seriesDrm.Filter = "DRM";
            graphData.Series.Add(seriesDrm);

            // A result without attachment gets no resistance series at all, only the empty DRM
            // series.
            var attachment = resultProvider.GetAttachment(result);
            if (attachment is not null)
            {
                if (attachment.Drm is not null)
                {
                    seriesDrm.Points = resultProvider.GetOrCreateCachedSerie(DrmDataType.DrmFast, attachment);
                    xRange.UpdateMinMax(seriesDrm.Points.Select(point => point.X));
                    yRangeDrm.UpdateMinMax(seriesDrm.Points.Select(point => point.Y ?? float.NaN));
                }

                // The resistance series has an empty label; the tap label sits on the DRM series
                // only.
                var seriesResistance = new GraphSerie(string.Empty, colorResistance, true);
                seriesResistance.Parameters["phase"] = phase;
                seriesResistance.Parameters["fromTapIndex"] = result.FromTapIndex;
                seriesResistance.Parameters["toTapIndex"] = result.ToTapIndex;
                seriesResistance.Selector = selector;
                seriesResistance.Filter = "Resistance";
                graphData.Series.Add(seriesResistance);
                
                if (attachment.Resistance is not null)
                {
                    seriesResistance.Points =
                        resultProvider.GetOrCreateCachedSerie(DrmDataType.Resistance, attachment);
                    xRange.UpdateMinMax(seriesResistance.Points.Select(point => point.X));
                    yRangeResistance.UpdateMinMax(seriesResistance.Points.Select(point => point.Y ?? Single.NaN));
                }
            }
        }

        // X covers both current and resistance points, since both fed the same xRange.
        graphData.XAxis.Range = xRange.GetFixAxisRange();
        graphData.XAxis.FullRange = graphData.XAxis.Range;
        graphData.YAxis.Range = yRangeDrm.GetOptimalAxisRange();
        graphData.YAxis.FullRange = yRangeDrm.GetFullAxisRange();
        graphData.YAxis2.Range = yRangeResistance.GetOptimalAxisRange();
        graphData.YAxis2.FullRange = yRangeResistance.GetFullAxisRange();
        return graphData;
    }
    
    /// <summary>
    /// Plots only resistance curves for all transitions of one phase, one palette color per
    /// transition, without selectors or filters.
    /// </summary>
    public static GraphData CreateResistanceGraphData(DrmResultProvider resultProvider, string phase,
        CancellationToken cancellationToken = default)
    {
        var graphData = new GraphData { Title = "Resistance " + phase, GraphType = "DRM-GraphResistance" };
        var settings = resultProvider.MeasurementMethod.Settings;
        var (preTimeFast, postTimeFast) = DrmHelpers.GetFastPrePostTime(settings);

        graphData.XAxis.Label = "Time [ms]";
        graphData.XAxis.ValueType = AxisValueType.Decimal;
        var xRange = new AxisRange
        {
            Description = "Time",
            EmptyRange = new ValueRange(-preTimeFast, postTimeFast),
            MinimalRangeValue = 0.010f,
            PaddingPercentage = 0, // no padding
        };

        graphData.YAxis.Label = "Resistance [Ω]";
        graphData.YAxis.ValueType = AxisValueType.Float;
        var yRange = new AxisRange
        {
            Description = "Resistance [Ω]",
            EmptyRange = new ValueRange(0f, 10f),
            MinimalRangeValue = 0.000002f,
        };

        var taps = resultProvider.GetTaps();

        var colorCounter = 0;
        // Palette colors advance per non-null result, as in the other per-phase builders.
        foreach (var result in resultProvider.EnumeratePhaseResults(phase, true))
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (result is null) continue;

            var name = taps[result.FromTapIndex].Label + " -> " + taps[result.ToTapIndex].Label;
            var serie = new GraphSerie(name, GraphColors.GetPaletteColor(colorCounter++), true);
            serie.Parameters["phase"] = phase;
            serie.Parameters["fromTapIndex"] = result.FromTapIndex;
            serie.Parameters["toTapIndex"] = result.ToTapIndex;
            graphData.Series.Add(serie);

            var attachment = resultProvider.GetAttachment(result);
            // The null-conditional covers both a missing attachment and missing resistance data.
            if (attachment?.Resistance is not null)
            {
                serie.Points = resultProvider.GetOrCreateCachedSerie(DrmDataType.Resistance, attachment);
                xRange.UpdateMinMax(serie.Points.Select(point => point.X));
                yRange.UpdateMinMax(serie.Points.Select(point => point.Y ?? Single.NaN));
            }
        }

        graphData.XAxis.Range = xRange.GetFixAxisRange();
        graphData.XAxis.FullRange = graphData.XAxis.Range;
        graphData.YAxis.Range = yRange.GetOptimalAxisRange();
        graphData.YAxis.FullRange = yRange.GetFullAxisRange();
        return graphData;
    }
    
    /// <summary>
    /// Overlays the DRM level curve of every transition of every phase; each series is colored by
    /// phase, filtered by phase and selected by tap pair, so one transition can be compared across
    /// phases.
    /// </summary>
    public static GraphData CreateDrmSingleTapsGraphData(DrmResultProvider resultProvider, CancellationToken cancellationToken = default)
    {
        var graphData = new GraphData { Title = "DRM Single Tap", GraphType = "DRM-GraphSingleTap"  };
        var settings = resultProvider.MeasurementMethod.Settings;
        var (preTimeFast, postTimeFast) = DrmHelpers.GetFastPrePostTime(settings);

        graphData.XAxis.Label = "Time [ms]";
        graphData.XAxis.ValueType = AxisValueType.Decimal;
        var xRange = new AxisRange
        {
            Description = "Time [ms]",
            EmptyRange = new ValueRange(-preTimeFast, postTimeFast),
            MinimalRangeValue = 0.010f,
            PaddingPercentage = 0, // no padding
        };

        graphData.YAxis.Label = "Level [%]";
        graphData.YAxis.ValueType = AxisValueType.Percent;
        var yRange = new AxisRange
        {
            Description = "Level [%]",
            EmptyRange = new ValueRange(0f, 1f),
            MinimalRangeValue = 0.01F,
            MinimumRange = new ValueRange(0, 0),
            MaximumRange = new ValueRange(1.0f, 1.2f)
        };

        var taps = resultProvider.GetTaps();
        graphData.SerieSelectors = new List<GraphSerieSelector>();
        graphData.SerieFilters = new List<GraphSerieFilter>();
        // This overload enumerates results of all phases, so the same tap pair can appear once per
        // phase.
        foreach (var result in resultProvider.EnumeratePhaseResults(true))
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (result is null) continue;

            // The phase name keys the color, the filter and the series label, e.g. phase "L1" with
            // taps 2 -> 3 gives the label "L1, 2 -> 3" under that tap list's labels.
            var phase = result.Phase;
            var label = taps[result.FromTapIndex].Label + " -> " + taps[result.ToTapIndex].Label;
            var selector = $"{result.FromTapIndex}-{result.ToTapIndex}";
            var serie = new GraphSerie(phase + ", " + label, GraphColors.PhaseColors[phase]);
            serie.Parameters["phase"] = phase;
            serie.Parameters["fromTapIndex"] = result.FromTapIndex;
            serie.Parameters["toTapIndex"] = result.ToTapIndex;
            serie.Selector = selector;
            serie.Filter = phase;
            graphData.Series.Add(serie);
            // Filters are deduplicated by phase; the first result of a phase creates its filter.
            if (graphData.SerieFilters.All(x => x.Filter != phase))
            {
                graphData.SerieFilters.Add(new GraphSerieFilter("Phase " + phase, phase,
                    GraphColors.PhaseColors[phase]));
            }

            // Selectors are deduplicated by tap pair, so "2-3" measured on three phases yields one
            // selector that covers all three series.
            if (graphData.SerieSelectors.All(x => x.Selector != selector))
            {
                graphData.SerieSelectors.Add(new GraphSerieSelector(label, selector));
            }

            var attachment = resultProvider.GetAttachment(result);
            if (attachment?.Drm is not null)
            {
                // Curves are capped with level100Percent 1 as in the all-taps graph.
                serie.Points = resultProvider.GetOrCreateCachedSerie(DrmDataType.DrmFast, attachment, level100Percent: 1);
                xRange.UpdateMinMax(serie.Points.Select(point => point.X));
                yRange.UpdateMinMax(serie.Points.Select(point => point.Y ?? float.NaN));
            }
        }

        // Filters are sorted by phase string, so their order does not depend on which phase the
        // enumeration returned first.
        graphData.SerieFilters = graphData.SerieFilters.OrderBy(x => x.Filter).ToList();

        graphData.XAxis.Range = xRange.GetFixAxisRange();
        graphData.XAxis.FullRange = graphData.XAxis.Range;
        graphData.YAxis.Range = yRange.GetOptimalAxisRange();
        graphData.YAxis.FullRange = yRange.GetFullAxisRange();
        return graphData;
    }

    /// <summary>
    /// Same layout as the DRM single-tap graph but with resistance curves on an ohm axis; filters
    /// per phase, selectors per tap pair.
    /// </summary>
    public static GraphData CreateResistanceSingleTapsGraphData(DrmResultProvider resultProvider, CancellationToken cancellationToken = default)
    {
        var graphData = new GraphData { Title = "Resistance Single Tap", GraphType = "DRM-GraphResistanceSingleTap"   };
        var settings = resultProvider.MeasurementMethod.Settings;
        var (preTimeFast, postTimeFast) = DrmHelpers.GetFastPrePostTime(settings);

        graphData.XAxis.Label = "Time [ms]";
        graphData.XAxis.ValueType = AxisValueType.Decimal;
        var xRange = new AxisRange
        {
            Description = "Time [ms]",
            EmptyRange = new ValueRange(-preTimeFast, postTimeFast),
            MinimalRangeValue = 0.010f,
            PaddingPercentage = 0, // no padding
        };

        graphData.YAxis.Label = "Resistance [Ω]";
        graphData.YAxis.ValueType = AxisValueType.Float;
        var yRange = new AxisRange
        {
            Description = "Resistance [Ω]",
            EmptyRange = new ValueRange(0f, 10f),
            MinimalRangeValue = 0.000002f,
        };

        var taps = resultProvider.GetTaps();
        graphData.SerieSelectors = new List<GraphSerieSelector>();
        graphData.SerieFilters = new List<GraphSerieFilter>();
        // Results of all phases are walked; duplicates of a tap pair across phases share one
        // selector entry below.
        foreach (var result in resultProvider.EnumeratePhaseResults(true))
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (result is null) continue;

            var phase = result.Phase;
            var label = taps[result.FromTapIndex].Label + " -> " + taps[result.ToTapIndex].Label;
            var selector = $"{result.FromTapIndex}-{result.ToTapIndex}";
            var serie = new GraphSerie(phase + ", " + label, GraphColors.PhaseColors[phase]);
            serie.Parameters["phase"] = phase;
            serie.Parameters["fromTapIndex"] = result.FromTapIndex;
            serie.Parameters["toTapIndex"] = result.ToTapIndex;
            serie.Selector = selector;
            serie.Filter = phase;
            graphData.Series.Add(serie);
            if (graphData.SerieFilters.All(x => x.Filter != phase))
            {
                graphData.SerieFilters.Add(new GraphSerieFilter("Phase " + phase, phase,
                    GraphColors.PhaseColors[phase]));
            }

            if (graphData.SerieSelectors.All(x => x.Selector != selector))
            {
                graphData.SerieSelectors.Add(new GraphSerieSelector(label, selector));
            }

            var attachment = resultProvider.GetAttachment(result);
            if (attachment?.Resistance is not null)
            {
                // The resistance curve is requested with level100Percent 1.
                serie.Points = resultProvider.GetOrCreateCachedSerie(DrmDataType.Resistance, attachment, level100Percent: 1);
                xRange.UpdateMinMax(serie.Points.Select(point => point.X));
                yRange.UpdateMinMax(serie.Points.Select(point => point.Y ?? Single.NaN));
            }
        }

        // Phase filters sorted by phase string, as in the DRM single-tap graph.
        graphData.SerieFilters = graphData.SerieFilters.OrderBy(x => x.Filter).ToList();

        graphData.XAxis.Range = xRange.GetFixAxisRange();
        graphData.XAxis.FullRange = graphData.XAxis.Range;
        graphData.YAxis.Range = yRange.GetOptimalAxisRange();
        graphData.YAxis.FullRange = yRange.GetFullAxisRange();
        return graphData;
    }

    /// <summary>
    /// Lays the slow DRM recordings of all tap transitions one after another on one time axis, one
    /// curve per phase and transition, so the whole tap sequence reads as a staircase.
    /// </summary>
    public static GraphData CreateStairsGraphData(DrmResultProvider resultProvider, IEnumerable<string> phases,
        CancellationToken cancellationToken = default)
    {
        // Materializes the phases once because they are enumerated once per transition and again
        // at the end.
        var curPhases = phases as string[] ?? phases.ToArray();
        var graphData = new GraphData { Title = "DRM Stairs", GraphType = "DRM-GraphStairs" };

        graphData.XAxis.Label = "Time [s]";
        graphData.XAxis.ValueType = AxisValueType.Time;
        var xRange = new AxisRange
        {
            Description = "Time [s]",
            EmptyRange = new ValueRange(0, 100),
            MinimalRangeValue = 0.100f,
            PaddingPercentage = 0, // no padding
            MinimumRange = new ValueRange(0, 0)
        };

        graphData.YAxis.Label = "Current [A]";
        graphData.YAxis.ValueType = AxisValueType.Float;
        var yRange = new AxisRange
        {
            Description = "Current [A]",
            EmptyRange = new ValueRange(0f, 10f),
            MinimalRangeValue = 0.005f,
            MinimumRange = new ValueRange(float.MinValue, 0),
        };
        
        var taps = resultProvider.GetTaps();
        graphData.SerieFilters = new List<GraphSerieFilter>();
        // Fallback duration: the average slow recording time over all results, where null times
        // are ignored; with no times at all the average is null and 0 is used.
        var defaultDataTime = resultProvider.EnumeratePhaseResults(true).Average(result =>
            resultProvider.GetTotalRecordingTime(DrmDataType.DrmSlow, result)) ?? 0;
        // lastDataTime is the running start of the next transition on the X axis, and dataTime is
        // the extra gap added after each transition.
        var lastDataTime = 0f;
        var dataTime = 1f;
        // Pins the X minimum at 0 so the staircase starts at the origin even if points begin
        // later.
        xRange.UpdateMin(0);
        foreach (var tapTransition in resultProvider.GetTapTransitions())
        {
            // Each transition's slot is the longest slow recording among the selected phases, or
            // the fallback when no phase has a time, passed through RoundDrmDataTime so all phases
            // of that transition share one slot width.
            var roundDataTime = DrmHelpers.RoundDrmDataTime(
                curPhases.Select(phase => resultProvider.GetResult(phase, tapTransition.FromTapIndex,
                        tapTransition.ToTapIndex))
                    .Max(result => resultProvider.GetTotalRecordingTime(DrmDataType.DrmSlow, result)) ??
                defaultDataTime);
            foreach (var phase in curPhases)
            {
                var color = GraphColors.PhaseColors[phase];
                var attachment = resultProvider.GetAttachment(phase, tapTransition.FromTapIndex,
                    tapTransition.ToTapIndex);
                // Phases without a slow recording get no series for this transition.
                if (attachment?.DrmSlow is null) continue;

                var serie = new GraphSerie(string.Empty, color)
                {
                    Parameters = { ["phase"] = phase },
                    Filter = phase
                };
                graphData.Series.Add(serie);
                // lastDataTime is the fourth argument to GetOrCreateCachedSerie; the points loaded
                // here widen both ranges.
                serie.Points = resultProvider.GetOrCreateCachedSerie(DrmDataType.DrmSlow, attachment, null, lastDataTime);
                xRange.UpdateMinMax(serie.Points.Select(point => point.X));
                yRange.UpdateMinMax(serie.Points.Select(point => point.Y ?? float.NaN));
            }

            // Advances by the slot, widens X to its end, then adds the gap; e.g. slots of 10 and
            // 12 give starts 0 and 11, X maxima 10 and 23, and lastDataTime ends at 24.
            lastDataTime += roundDataTime;
            xRange.UpdateMax(lastDataTime);
            lastDataTime += dataTime;
        }

        // Series are created without labels; only the first series of each phase gets the label
        // "Phase X" and a filter with its color, so each phase gets one labeled entry.
        foreach (var phase in curPhases)
        {
            var serie = graphData.Series.FirstOrDefault(serie => serie.Filter == phase);
            // Skips phases for which no series was created.
            if (serie?.Filter is null) continue;
            serie.Label = $"Phase " + phase;
            graphData.SerieFilters.Add(new GraphSerieFilter(serie.Label, serie.Filter, serie.Color));
        }

        graphData.XAxis.Range = xRange.GetFixAxisRange();
        // Unlike the other builders, FullRange here comes from GetAxisRange(false) rather than
        // being set to the fixed range.
        graphData.XAxis.FullRange = xRange.GetAxisRange(false);
        graphData.YAxis.Range = yRange.GetOptimalAxisRange();
        graphData.YAxis.FullRange = yRange.GetFullAxisRange();
        return graphData;
    }
    
    /// <summary>
    /// Combines the slow DRM level curve (percent, left axis) and the motor current (amperes, right
    /// axis) for every transition of one phase, with "DRM" and "Motor" filters and a selector per
    /// transition.
    /// </summary>
    public static GraphData CreateExtendedGraphData(DrmResultProvider resultProvider, string phase,
        CancellationToken cancellationToken = default)
    {
        var graphData = new GraphData
        {
            Title = "DRM + Motor " +
                    "Phase " + phase,
            GraphType = "DRM-GraphExtendedAllTaps"
        };
        var settings = resultProvider.MeasurementMethod.Settings;
        var (preTimeSlow, postTimeSlow) = DrmHelpers.GetSlowPrePostTime(settings);

        graphData.XAxis.Label = "Time [s]";
        graphData.XAxis.ValueType = AxisValueType.Time;
        var xRange = new AxisRange
        {
            Description = "Time",
            EmptyRange = new ValueRange(-preTimeSlow, postTimeSlow),
            MinimalRangeValue = 0.100f,
            PaddingPercentage = 0, // no padding
        };

        graphData.YAxis.Label = "Level [%]";
        graphData.YAxis.ValueType = AxisValueType.Percent;
        // Same percent range limits as the other level graphs, with the motor current on its own
        // range below.
        var yRangeDrm = new AxisRange
        {
            Description = "Level [%]",
            EmptyRange = new ValueRange(0f, 1f),
            MinimalRangeValue = 0.01F,
            MinimumRange = new ValueRange(0, 0),
            MaximumRange = new ValueRange(1.0f, 1.2f)
        };

        // YAxis2 is always present here, so its range is set unconditionally at the end.
        graphData.YAxis2 = new GraphAxis { Label = "Current [A]", ValueType = AxisValueType.Float };
        var yRangeMotor = new AxisRange
        {
            Description = "Current [A]",
            EmptyRange = new ValueRange(0f, 10f),
            MinimalRangeValue = 0.005f,
            MinimumRange = new ValueRange(0, 0),
        };

        // colors of series
        var colorDrm = GraphColors.HighlightColors[0];
        // These colors are used only by the two filter entries; the series themselves take palette
        // colors.
        var colorMotor = GraphColors.HighlightColors[1];

        var taps = resultProvider.GetTaps();
        graphData.SerieSelectors = new List<GraphSerieSelector>();
        graphData.SerieFilters = new List<GraphSerieFilter>();
       
        var colorCounter = 0;
        foreach (var result in resultProvider.EnumeratePhaseResults(phase, true))
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (result is null) continue;

            var label = taps[result.FromTapIndex].Label + " -> " + taps[result.ToTapIndex].Label;
            var selector = $"{result.FromTapIndex}-{result.ToTapIndex}";
            graphData.SerieSelectors.Add(new GraphSerieSelector(label, selector));

            // The DRM and motor series of one transition share this palette color.
            var color = GraphColors.GetPaletteColor(colorCounter++);
            var serieDrm = new GraphSerie(label, color);
            serieDrm.Parameters["phase"] = phase;
            serieDrm.Parameters["fromTapIndex"] = result.FromTapIndex;
            serieDrm.Parameters["toTapIndex"] = result.ToTapIndex;
            serieDrm.Selector = selector;
            serieDrm.Filter = "DRM";
            graphData.Series.Add(serieDrm);

            var attachment = resultProvider.GetAttachment(result);
            if (attachment?.DrmSlow is not null)
            {
                // The slow DRM curve is capped with level100Percent 1 for the percent axis.
                serieDrm.Points = resultProvider.GetOrCreateCachedSerie(DrmDataType.DrmSlow, attachment, level100Percent: 1);
                xRange.UpdateMinMax(serieDrm.Points.Select(point => point.X));
                yRangeDrm.UpdateMinMax(serieDrm.Points.Select(point => point.Y ?? float.NaN));
            }
            
            // A second cancellation check before the motor data is loaded.
            cancellationToken.ThrowIfCancellationRequested();

            // A motor series is created only when motor data exists, unlike the DRM series, which
            // is added for every result.
            if (attachment?.Motor is not null)
            {
                var serieMotor = new GraphSerie(string.Empty, color, true);
                serieMotor.Parameters["phase"] = phase;
                serieMotor.Parameters["fromTapIndex"] = result.FromTapIndex;
                serieMotor.Parameters["toTapIndex"] = result.ToTapIndex;
                serieMotor.Selector = selector;
                serieMotor.Filter = "Motor";
                graphData.Series.Add(serieMotor);
                serieMotor.Points = resultProvider.GetOrCreateCachedSerie(DrmDataType.Motor, attachment);
                xRange.UpdateMinMax(serieMotor.Points.Select(point => point.X));
                yRangeMotor.UpdateMinMax(serieMotor.Points.Select(point => point.Y ?? float.NaN));
            }
        }
        
        // Filters are added only when at least one series carries them, so a phase without motor
        // data shows no "Motor" filter.
        if (graphData.Series.Any(serie => serie.Filter == "DRM"))
            graphData.SerieFilters.Add(new GraphSerieFilter("DRM [%]", "DRM", colorDrm));
        if (graphData.Series.Any(serie => serie.Filter == "Motor"))
            graphData.SerieFilters.Add(new GraphSerieFilter("Motor [A]", "Motor", colorMotor));
        
        graphData.XAxis.Range = xRange.GetFixAxisRange();
        graphData.XAxis.FullRange = graphData.XAxis.Range;
        graphData.YAxis.Range = yRangeDrm.GetOptimalAxisRange();
        graphData.YAxis.FullRange = yRangeDrm.GetFullAxisRange();
        graphData.YAxis2.Range = yRangeMotor.GetOptimalAxisRange();
        graphData.YAxis2.FullRange = yRangeMotor.GetFullAxisRange();
        return graphData;
    }

    /// <summary>
    /// Plots the motor current of every transition of one phase in seconds, one palette color and
    /// one selector per transition.
    /// </summary>
    public static GraphData CreateMotorGraphData(DrmResultProvider resultProvider, string phase,
        CancellationToken cancellationToken = default)
    {
        var graphData = new GraphData { Title = "Motor Phase " + phase, GraphType = "DRM-GraphMotorCurrent" };
        var settings = resultProvider.MeasurementMethod.Settings;

        var (preTimeSlow, postTimeSlow) = DrmHelpers.GetSlowPrePostTime(settings);

        graphData.XAxis.Label = "Time [s]";
        graphData.XAxis.ValueType = AxisValueType.Time;
        var xRange = new AxisRange
        {
            Description = "Time [s]",
            EmptyRange = new ValueRange(-preTimeSlow, postTimeSlow),
            MinimalRangeValue = 0.010f,
            PaddingPercentage = 0, // no padding
        };

        graphData.YAxis.Label = "Current [A]";
        graphData.YAxis.ValueType = AxisValueType.Float;
        var yRange = new AxisRange
        {
            Description = "Current [A]",
            EmptyRange = new ValueRange(0f, 10f),
            MinimalRangeValue = 0.005f,
            MinimumRange = new ValueRange(0, 0),
        };

        var taps = resultProvider.GetTaps();
        graphData.SerieSelectors = new List<GraphSerieSelector>();
        var colorCounter = 0;
        // Results are walked in enumeration order; null entries are skipped without using a color.
        foreach (var result in resultProvider.EnumeratePhaseResults(phase, true))
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (result is null) continue;

            var label = taps[result.FromTapIndex].Label + " -> " + taps[result.ToTapIndex].Label;
            var selector = $"{result.FromTapIndex}-{result.ToTapIndex}";
            var color = GraphColors.GetPaletteColor(colorCounter++);
            var serie = new GraphSerie(label, color);
            serie.Parameters["phase"] = phase;
            serie.Parameters["fromTapIndex"] = result.FromTapIndex;
            serie.Parameters["toTapIndex"] = result.ToTapIndex;
            serie.Selector = selector;
            graphData.Series.Add(serie);
            graphData.SerieSelectors.Add(new GraphSerieSelector(label, selector));

            var attachment = resultProvider.GetAttachment(result);
            // Transitions without motor data keep an empty series and a selector.
            if (attachment?.Motor is not null)
            {
                serie.Points = resultProvider.GetOrCreateCachedSerie(DrmDataType.Motor, attachment);
                xRange.UpdateMinMax(serie.Points.Select(point => point.X));
                yRange.UpdateMinMax(serie.Points.Select(point => point.Y ?? float.NaN));
            }
        }
        
        graphData.XAxis.Range = xRange.GetFixAxisRange();
        graphData.XAxis.FullRange = graphData.XAxis.Range;
        graphData.YAxis.Range = yRange.GetOptimalAxisRange();
        graphData.YAxis.FullRange = yRange.GetFullAxisRange();
        return graphData;
    }

    #region decimation

    /// <summary>
    /// Reduces a curve with the Ramer-Douglas-Peucker routine below; epsilon is compared with a
    /// perpendicular distance measured in the combined X and Y units of the points.
    /// </summary>
    internal static IEnumerable<GraphPoint> Decimate(ReadOnlySpan<GraphPoint> points, double epsilon)
    {
        return RamerDouglasPeuckerReduction(points, epsilon);
    }

    /// <summary>
    /// Collapses runs of equal Y values to their first and last points, keeping every point where Y
    /// changes or where X goes backwards.
    /// </summary>
    private static IEnumerable<GraphPoint> DecimateIdenticalPoints(ReadOnlySpan<GraphPoint> points)
    {
        // Fewer than three points cannot contain an inner point to drop, so they are copied
        // unchanged.
        if (points.Length < 3)
        {
            return points.ToArray();
        }

        var result = new List<GraphPoint> { points[0] };
        var sectionBeginIndex = 0;
        var sectionBeginPoint = points[0];
        // Each point is compared with the first point of the current section, not its neighbor, so
        // the section's reference Y stays fixed until the section breaks.
        for (var i = 1; i < points.Length; i++)
        {
            var point = points[i];
            // A section breaks when NumberHelpers.AreValuesEquals reports a different Y or when X
            // decreases, so a point where X goes backwards is always kept.
            if (!NumberHelpers.AreValuesEquals(sectionBeginPoint.Y, point.Y) ||
                point.X < points[i - 1].X)
            {
                // Adds the section's last point before the break only if the section had more than
                // one point; e.g. Y values 1,1,1,2,2 keep points 0, 2, 3 and 4.
                if (sectionBeginIndex != i - 1)
                {
                    result.Add(points[i - 1]);
                }

                result.Add(point);
                sectionBeginIndex = i;
                sectionBeginPoint = point;
            }
        }

        // Closes the final section with the last point unless that point already began a section
        // and was added.
        if (sectionBeginIndex != points.Length - 1)
        {
            result.Add(points[points.Length - 1]);
        }

        return result;
    }

    /// <summary>
    /// Recursive Ramer-Douglas-Peucker: keeps start and end, finds the inner point farthest from
    /// the line between them, and splits there when that distance exceeds epsilon. The span must
    /// not be empty, since points[0] is read unconditionally.
    /// </summary>
    public static IEnumerable<GraphPoint> RamerDouglasPeuckerReduction(ReadOnlySpan<GraphPoint> points, double epsilon)
    {
        // index stays 0 and dmax stays 0 when there are no inner points, so the routine then
        // returns just start and end.
        double dmax = 0;
        int index = 0;
        var lastIndex = points.Length - 1;
        var start = points[0];
        var end = points[lastIndex];

        // The chord length is computed once and reused as the triangle base for every inner point.
        double bottom = GetBottom(start, end);

        // Only inner points are measured; start and end are always kept.
        for (int i = 1; i < lastIndex; i++)
        {
            double area = GetArea(start, end, points[i]);
            var distance = GetPerpendicularDistance(area, bottom);

            if (distance > dmax)
            {
                index = i;
                dmax = distance;
            }
        }

        // Example: (0,0), (1,2), (2,0) with epsilon 1 gives distance 2 for the middle point, so it
        // is kept; with epsilon 3 only (0,0) and (2,0) remain.
        if (dmax > epsilon)
        {
            // Recursive call
            var recResults1 = RamerDouglasPeuckerReduction(points.Slice(0, index + 1), epsilon);
            // Both halves include the split point; Skip(1) on the second half keeps it only once
            // in the result. The recursive calls run at once, since spans cannot be captured for
            // later evaluation.
            var recResults2 = RamerDouglasPeuckerReduction(points.Slice(index), epsilon);

            // Build the result list
            return recResults1.Concat(recResults2.Skip(1));
        }
        else
        {
            // All inner points lie within epsilon of the chord, so only the endpoints survive.
            return new List<GraphPoint>() { start, end };
        }
    }

    /// <summary>
    /// Euclidean length between two points with a null Y read as 0; e.g. (0,0) and (3,4) give 5.
    /// </summary>
    public static double GetBottom(GraphPoint start, GraphPoint end)
    {
        var dx = start.X - end.X;
        // Null Y values are read as 0 here and in GetArea, so points without Y sit on the X axis.
        var dy = (start.Y??0) - (end.Y??0);

        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Triangle area from the three corner coordinates with a null Y read as 0; e.g. start (0,0),
    /// end (4,0) and point (2,3) give 0.5 * 12 = 6.
    /// </summary>
    public static double GetArea(GraphPoint start, GraphPoint end, GraphPoint point)
    {
        // Heron's formula:
        // area = sqrt(s *(s-a)*(s-b)*(s-c))
        // s  = (a + b + c)/2       -> semiperimeter
        // where  a, b, c are the lengths of the sides of the triangle
        // a = dist(P1,P2)
        // b = dist(P2,P3)
        // c = dist(P3,P1)
        // dist(P1,P2) = sqrt ( (x1-x2)^2 + (y1-y2)^2)
        //
        // optimized version:
        // area = 1/2 * (x1*y2 + x2*y3 + x3*y1 - x2*y1 - x3*y2 - x1*y3

        return Math.Abs(0.5 * (start.X * (end.Y??0) + end.X * (point.Y??0) + point.X * (start.Y??0) - end.X * (start.Y??0) - point.X * (end.Y??0) - start.X * (point.Y??0)));
    }

    /// <summary>
    /// Height of the triangle over its base, from area = base * height / 2; e.g. area 6 and base 4
    /// give 3, the distance of (2,3) from the line through (0,0) and (4,0).
    /// </summary>
    public static double GetPerpendicularDistance(double area, double bottom)
    {
        return area / bottom * 2;
    }

    #endregion
}
