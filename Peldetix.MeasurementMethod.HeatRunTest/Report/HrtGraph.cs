/*
 * Builds chart descriptions for heat run test results. One is an interval graph of winding
 * resistance over elapsed time, with optional probe temperature series. The other is an analysis
 * graph of measured, skipped and estimated winding temperatures together with oil temperature. The
 * public entry points differ only in the print flag, the cancellation token and where the side
 * analysis result comes from. Each builder sets up its axes, walks the extended results once while
 * feeding AxisRange trackers through UpdateMinMax, and only then derives the visible and full axis
 * ranges. Temperatures arrive in Celsius and are converted when each point is created, so the axis
 * ranges follow the displayed unit.
 */
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.Format;
using Peldetix.MeasurementMethod.HeatRunTest.DbModels;
using Peldetix.MeasurementMethod.HeatRunTest.Dtos;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.HeatRunTest.Report
{
    internal static class HrtGraph
    {
        /// <summary>
        /// Interval graph for the on-screen result view; the token is checked once per result so a
        /// long result list can be abandoned.
        /// </summary>
        public static GraphData CreateResultGraphData(HrtResultProvider resultProvider, IEnumerable<HrtResultExtended> extendedResults, bool useHSide, CancellationToken cancellationToken = default)
        {
            return CreateGraphData(resultProvider, extendedResults, useHSide, false, cancellationToken);
        }

        /// <summary>
        /// Report variant without cancellation; it uses the default palette and keeps the
        /// temperature axis when temperatures are enabled.
        /// </summary>
        public static GraphData CreateReportGraphData(HrtResultProvider resultProvider, IEnumerable<HrtResultExtended> extendedResults, bool useHSide)
        {
            return CreateGraphData(resultProvider, extendedResults, useHSide, false);
        }

        /// <summary>
        /// Thermal print variant: it switches to the thermal palette and, through forThermalPrint,
        /// suppresses the secondary temperature axis and all probe series.
        /// </summary>
        public static GraphData CreatePrintGraphData(HrtResultProvider resultProvider, IEnumerable<HrtResultExtended> extendedResults, bool useHSide)
        {
            return CreateGraphData(resultProvider, extendedResults, useHSide, true);
        }

        /// <summary>
        /// The caller passes the side analysis directly instead of having it read from the
        /// provider's actual result.
        /// </summary>
        public static GraphData CreateResultAnalysisGraphData(HrtResultProvider resultProvider, IEnumerable<HrtResultExtended> extendedResults, bool useHSide, HrtResultSideAnalysis sideAnalysisResult, CancellationToken cancellationToken = default)
        {
            return CreateAnalysisGraphData(resultProvider, extendedResults, useHSide, sideAnalysisResult, false, cancellationToken);
        }

        public static GraphData CreateReportAnalysisGraphData(HrtResultProvider resultProvider, IEnumerable<HrtResultExtended> extendedResults, bool useHSide)
        {
            // Picks the H or X side analysis of the actual result; it is null when no analysis
            // result exists, and the analysis graph then draws no estimated winding temperatures.
            HrtResultSideAnalysis? sideAnalysisResults = useHSide
                ? resultProvider.ActualResult.AnalysisResult?.HSideAnalysisResult
                : resultProvider.ActualResult.AnalysisResult?.XSideAnalysisResult;

            return CreateAnalysisGraphData(resultProvider, extendedResults, useHSide, sideAnalysisResults, false);
        }

        public static GraphData CreatePrintAnalysisGraphData(HrtResultProvider resultProvider, IEnumerable<HrtResultExtended> extendedResults, bool useHSide)
        {
            HrtResultSideAnalysis? sideAnalysisResults = useHSide
                ? resultProvider.ActualResult.AnalysisResult?.HSideAnalysisResult
                : resultProvider.ActualResult.AnalysisResult?.XSideAnalysisResult;

            return CreateAnalysisGraphData(resultProvider, extendedResults, useHSide, sideAnalysisResults, true);
        }

        static GraphData CreateGraphData(HrtResultProvider resultProvider, IEnumerable<HrtResultExtended> extendedResults, bool useHSide, bool forThermalPrint, CancellationToken cancellationToken = default)
        {
            HrtMethodSettings settings = resultProvider.MeasurementMethod.Settings;
            string temperatureUnit = DrabeDexFormatter.TemperatureUnit;
            // MeasurementInfo is reached through the ResultProviderBase cast; the selected side's
            // winding index becomes part of the title.
            string windingIndex = FormatHelpers.WindingIndexToLongString(useHSide
                ? ((ResultProviderBase)resultProvider).MeasurementInfo.HSideWindingIndex
                : ((ResultProviderBase)resultProvider).MeasurementInfo.XSideWindingIndex);

            // Temperatures need both the analysis setting and a non-print target, so printed
            // interval graphs show resistance only.
            bool showTemperature = settings.AnalysisSettings.AreTemperaturesEnabled && forThermalPrint == false;

            GraphData graphData = new GraphData
            {
                Title = "HRT Interval (" + windingIndex + ")",
                GraphType = "HRT-GraphInterval"
            };

            graphData.XAxis.Label = "Time";
            graphData.XAxis.ValueType = AxisValueType.Time;
            graphData.YAxis.Label = "Resistance [Ω]";
            graphData.YAxis.ValueType = AxisValueType.Eng;

            // YAxis2 exists only when temperatures are shown, and its null check further down is
            // what decides whether the probe series are attached at all.
            if (showTemperature)
            {
                graphData.YAxis2 = new GraphAxis
                {
                    Label = "Temperature [" + temperatureUnit + "]",
                    ValueType = AxisValueType.Decimal
                };
            }

            // With no points the time axis falls back to 0..60; MinimalRangeValue keeps a single
            // sample from collapsing the axis to zero width.
            AxisRange xAxisRange = new AxisRange
            {
                Description = "Time",
                EmptyRange = new ValueRange(0, 60),
                PaddingPercentage = 0.01f,
                MinimalRangeValue = 5,
                MinimumRange = new ValueRange(0, 0)
            };

            AxisRange yAxisRange = new AxisRange
            {
                Description = "Resistance",
                EmptyRange = new ValueRange(0, 10),
                MinimalRangeValue = 0.000002f
            };

            AxisRange yAxis2Range = new AxisRange
            {
                Description = "Temperature",
                EmptyRange = new ValueRange(0, 100),
                MinimalRangeValue = 0.5f
            };

            // Disabled probes add nothing, so their series stay empty; a NaN reading still adds a
            // point without Y so the series keeps one x position per result.
            void AddTemperaturePoint(GraphSerie graphSerie, float fz, float temperatureInCelsius, bool isSerieEnabled)
            {
                if (isSerieEnabled == false)
                {
                    return;
                }

                GraphPoint xy = new GraphPoint(fz);

                if (float.IsNaN(temperatureInCelsius) == false)
                {
                    float convertedTemperature = ConvertTemperature(temperatureInCelsius);
                    xy.Y = convertedTemperature;
                    yAxis2Range.UpdateMinMax(convertedTemperature);
                }

                graphSerie.Points.Add(xy);
            }

            // Series without points are dropped, which removes every probe not listed in
            // TemperatureProbes.
            void AddTemperatureSerie(GraphSerie tempSerie)
            {
                if (tempSerie.Points.Count > 0)
                {
                    graphData.Series.Add(tempSerie);
                }
            }

            IList<string> palette = forThermalPrint ? GraphColors.ThermalPrintPalette : GraphColors.DefaultPalette;

            // Resistance takes palette slot 0 and probes T1..T5 take slots 3..7, so the colours
            // stay stable no matter which probes are enabled.
            GraphSerie graphSerie = new GraphSerie("R", GraphColors.GetPaletteColor(0, palette));
            GraphSerie temperatureSerie1 = new GraphSerie("T1 [" + temperatureUnit + "]", GraphColors.GetPaletteColor(3, palette), true, SerieType.Line, SerieMarker.Triangle);
            GraphSerie temperatureSerie2 = new GraphSerie("T2 [" + temperatureUnit + "]", GraphColors.GetPaletteColor(4, palette), true, SerieType.Line, SerieMarker.Triangle);
            GraphSerie temperatureSerie3 = new GraphSerie("T3 [" + temperatureUnit + "]", GraphColors.GetPaletteColor(5, palette), true, SerieType.Line, SerieMarker.Triangle);
            GraphSerie temperatureSerie4 = new GraphSerie("T4 [" + temperatureUnit + "]", GraphColors.GetPaletteColor(6, palette), true, SerieType.Line, SerieMarker.Triangle);
            GraphSerie temperatureSerie5 = new GraphSerie("T5 [" + temperatureUnit + "]", GraphColors.GetPaletteColor(7, palette), true, SerieType.Line, SerieMarker.Triangle);

            
            foreach (HrtResultExtended result in extendedResults)
            {
                cancellationToken.ThrowIfCancellationRequested();
                float fz = (float)result.ElapsedSeconds;
                // A null or NaN resistance still produces a point, just without Y, and the
                // resistance axis range then ignores it.
                float? resistance = (float?)(useHSide ? result.HSideResistance : result.XSideResistance);
                // The time range is updated for every result, including those with no usable
                // resistance.
                xAxisRange.UpdateMinMax(fz);

                GraphPoint xyPoint = new GraphPoint(fz);

                if (resistance != null && !float.IsNaN(resistance.Value))
                {
                    xyPoint.Y = resistance.Value;
                    yAxisRange.UpdateMinMax(resistance.Value);
                }

                graphSerie.Points.Add(xyPoint);

                if (showTemperature)
                {
                    // Temperatures is indexed 1..5 to match the probe numbers used in
                    // TemperatureProbes; slot 0 is not read here.
                    AddTemperaturePoint(temperatureSerie1, fz, (float)result.Temperatures[1], settings.AnalysisSettings.TemperatureProbes.Contains(1));
                    AddTemperaturePoint(temperatureSerie2, fz, (float)result.Temperatures[2], settings.AnalysisSettings.TemperatureProbes.Contains(2));
                    AddTemperaturePoint(temperatureSerie3, fz, (float)result.Temperatures[3], settings.AnalysisSettings.TemperatureProbes.Contains(3));
                    AddTemperaturePoint(temperatureSerie4, fz, (float)result.Temperatures[4], settings.AnalysisSettings.TemperatureProbes.Contains(4));
                    AddTemperaturePoint(temperatureSerie5, fz, (float)result.Temperatures[5], settings.AnalysisSettings.TemperatureProbes.Contains(5));
                }
            }

            // The resistance series is added before any temperature series, so it comes first in
            // Series.
            graphData.Series.Add(graphSerie);

            // Adds 1% headroom and rounds up; a last sample at 3600 s gives an axis maximum of
            // 3636, and no samples at all gives 60.
            float xAxisMax = xAxisRange.CurrentMaximum != null ? (float)Math.Ceiling(xAxisRange.CurrentMaximum.Value * 1.01) : xAxisRange.EmptyRange.Maximum;
            // The visible time range always starts at 0, while FullRange reflects the tracked
            // minimum and maximum with padding.
            graphData.XAxis.Range = AxisRange.GetFixAxisRange(0, xAxisMax);
            graphData.XAxis.FullRange = xAxisRange.GetFullAxisRange();
            graphData.YAxis.Range = yAxisRange.GetOptimalAxisRange();
            graphData.YAxis.FullRange = yAxisRange.GetFullAxisRange();

            if (graphData.YAxis2 != null)
            {
                AddTemperatureSerie(temperatureSerie1);
                AddTemperatureSerie(temperatureSerie2);
                AddTemperatureSerie(temperatureSerie3);
                AddTemperatureSerie(temperatureSerie4);
                AddTemperatureSerie(temperatureSerie5);
                graphData.YAxis2.Range = yAxis2Range.GetOptimalAxisRange();
                graphData.YAxis2.FullRange = yAxis2Range.GetFullAxisRange();
            }

            return graphData;
        }

        /// <summary>
        /// Converts only when the formatter is set to Fahrenheit; otherwise the Celsius value
        /// passes through unchanged.
        /// </summary>
        private static float ConvertTemperature(float temperatureInCelsius)
        {
            return DrabeDexFormatter.DoFormatTemperatureAsFahrenheit
                ? FormatBase.Celcius2Fahrenheit(temperatureInCelsius)
                : temperatureInCelsius;
        }

        /// <summary>
        /// Temperature graph that combines measured winding temperatures, oil temperature (modelled
        /// or probed) and winding temperatures estimated from the side analysis.
        /// </summary>
        static GraphData CreateAnalysisGraphData(HrtResultProvider resultProvider, IEnumerable<HrtResultExtended> extendedResults, bool useHSide, HrtResultSideAnalysis? sideAnalysisResult, bool forThermalPrint, CancellationToken cancellationToken = default)
        {
            // Step in seconds for sampling the modelled curves, chosen so the sample count stays
            // bounded. For example, 5000 s gives 10 s (about 500 samples), 900 s gives 2 s, and
            // anything under 900 s gives 1 s.
            int GetOptimalInterval(double _maxTime)
            {
                if (_maxTime >= 43200)
                {
                    return 120;
                }

                if (_maxTime >= 28800)
                {
                    return 60;
                }

                if (_maxTime >= 14400)
                {
                    return 30;
                }

                if (_maxTime >= 7200)
                {
                    return 15;
                }

                if (_maxTime >= 3600)
                {
                    return 10;
                }

                if (_maxTime >= 1800)
                {
                    return 5;
                }

                if (_maxTime >= 900)
                {
                    return 2;
                }

                return 1;
            }

            OilTemperatureModel oilTemperatureModel = resultProvider.MeasurementMethod.Settings.AnalysisSettings.OilTemperatureModel;
            string temperatureUnit = DrabeDexFormatter.TemperatureUnit;
            string windingIndex = FormatHelpers.WindingIndexToLongString(useHSide
                ? ((ResultProviderBase)resultProvider).MeasurementInfo.HSideWindingIndex
                : ((ResultProviderBase)resultProvider).MeasurementInfo.XSideWindingIndex);

            GraphData graphData = new GraphData
            {
                Title = "HRT Analysis (" + windingIndex + ")",
                GraphType = "HRT-GraphAnalysis"
            };

            graphData.XAxis.Label = "Time";
            graphData.XAxis.ValueType = AxisValueType.Time;
            graphData.YAxis.Label = "Temperature [" + temperatureUnit + "]";
            graphData.YAxis.ValueType = AxisValueType.Decimal;

            AxisRange xAxisRange = new AxisRange
            {
                Description = "Time",
                EmptyRange = new ValueRange(0, 60),
                PaddingPercentage = 0.01f,
                MinimalRangeValue = 5,
                MinimumRange = new ValueRange(0, 0)
            };

            AxisRange yAxisRange = new AxisRange
            {
                Description = "Temperature",
                EmptyRange = new ValueRange(0, 100),
                MinimalRangeValue = 0.5f
            };

            // The thermal print target changes the palette and the oil colour; the skipped and
            // estimated winding colours are fixed.
            IList<string> palette = forThermalPrint ? GraphColors.ThermalPrintPalette : GraphColors.DefaultPalette;
            string skippedWindingTemperaturePointColor = forThermalPrint ? "#FF0000" : "#FF0000";
            string estimatedWindingTemperaturePointColor = forThermalPrint ? "#00FF00" : "#00FF00";
            string? estimatedOilTemperaturePointColor = forThermalPrint ? "#A52A2A" : GraphColors.GetPaletteColor(1, palette);

            // Measured winding temperatures are scatter points, while the estimated winding and
            // oil curves are lines without markers unless the probe model changes that.
            GraphSerie windingTemperatureSerie = new GraphSerie("θwm", GraphColors.GetPaletteColor(0, palette), false, SerieType.Scatter, SerieMarker.Triangle);
            GraphSerie skippedWindingTemperatureSerie = new GraphSerie("θwm skipped", skippedWindingTemperaturePointColor, false, SerieType.Scatter, SerieMarker.Star);
            GraphSerie estimatedWindingTemperatureSerie = new GraphSerie("θw", estimatedWindingTemperaturePointColor, false, SerieType.Line, SerieMarker.None);
            GraphSerie oilTemperatureSerie = new GraphSerie("θom", estimatedOilTemperaturePointColor, false, SerieType.Line, SerieMarker.None);

            // Shared by every series, so the one Y range covers measured, estimated and oil
            // temperatures in the display unit; null or NaN yields a point without Y.
            GraphPoint CreatePoint(float xValue, float? valueInCelsius)
            {
                GraphPoint graphPoint = new GraphPoint(xValue);

                if (valueInCelsius != null && !double.IsNaN(valueInCelsius.Value))
                {
                    float convertedTemperature = ConvertTemperature(valueInCelsius.Value);
                    graphPoint.Y = convertedTemperature;
                    yAxisRange.UpdateMinMax(convertedTemperature);
                }

                return graphPoint;
            }

            // With a probe model the oil values are discrete readings, so they get markers instead
            // of a bare line.
            if (oilTemperatureModel == OilTemperatureModel.TemperatureProbe)
            {
                oilTemperatureSerie.Marker = SerieMarker.Triangle;
            }

            // Without results, every series stays empty; the measured winding series is still
            // added below, and the axes fall back to their empty ranges.
            if (resultProvider.ActualResult.Results.Count > 0)
            {
                // The analysis counts as valid only when it exists and reports Success; otherwise
                // no estimated winding points are produced anywhere.
                bool isAnalysisValid = sideAnalysisResult is { ResultCode: AnalysisResultCode.Success };
                // The sampling end comes from ActualResult.Results, not from extendedResults, so
                // modelled curves span the whole stored measurement.
                float lastTime = (float)resultProvider.ActualResult.Results.Select(x => x.ElapsedSeconds).Max();
                int interval = GetOptimalInterval(lastTime);
                OilTemperatureCalculator oilTemperatureCalculator = resultProvider.GetOilTemperatureCalculator();

                // Samples the oil model at one time; the winding estimate is added only when the
                // analysis is valid and the model returned an oil value.
                void AddPoints(float time, bool addOilPoint)
                {
                    float? oilTemperature = (float?)oilTemperatureCalculator.GetOilTemperature(time);

                    if (addOilPoint)
                    {
                        GraphPoint point = CreatePoint(time, oilTemperature);
                        oilTemperatureSerie.Points.Add(point);
                    }

                    if (!isAnalysisValid || oilTemperature == null)
                    {
                        return;
                    }

                    float? windingTemperature = (float?)HrtAnalyzer
                        .GetEstimatedWindingTemperature(time, oilTemperature, sideAnalysisResult);

                    if (windingTemperature != null)
                    {
                        GraphPoint point = CreatePoint(time, windingTemperature);
                        estimatedWindingTemperatureSerie.Points.Add(point);
                    }
                }

                // None draws no modelled curves, and TemperatureProbe is handled per result in the
                // loop below; every other model is sampled here.
                switch (oilTemperatureModel)
                {
                    case OilTemperatureModel.None:
                        break;

                    case OilTemperatureModel.TemperatureProbe:
                        break;

                    default:
                        // Only the exponential model gets oil points at every step; other models
                        // get oil points only at 0 and lastTime, a straight line between two
                        // points. Winding estimates are still added at each step.
                        bool isExponential = oilTemperatureModel == OilTemperatureModel.Exponential;
                        AddPoints(0, true);

                        // The loop stops before lastTime, which is added afterwards so the curve
                        // ends exactly there. For example, lastTime 1000 with step 2 samples 0, 2,
                        // …, 998, 1000.
                        for (int i = interval; i < lastTime; i += interval)
                        {
                            AddPoints(i, isExponential);
                        }

                        AddPoints(lastTime, true);
                        break;
                }

                // Holds the last result that had an oil reading while the analysis was valid, and
                // serves as the left end for interpolation.
                HrtResultExtended? prevResult = null;

                foreach (HrtResultExtended result in extendedResults)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    float fz = (float)result.ElapsedSeconds;
                    xAxisRange.UpdateMinMax(fz);

                    float? windingTemperature = (float?)(useHSide ? result.HSideWindingTemperature : result.XSideWindingTemperature);
                    GraphPoint graphPoint = CreatePoint(fz, windingTemperature);

                    // Skipped results are plotted in their own series so they stand apart from the
                    // measured points.
                    if (result.IsSkipped)
                    {
                        skippedWindingTemperatureSerie.Points.Add(graphPoint);
                    }
                    else
                    {
                        windingTemperatureSerie.Points.Add(graphPoint);
                    }


                    if (oilTemperatureModel == OilTemperatureModel.TemperatureProbe)
                    {
                        if (isAnalysisValid)
                        {
                            if (result.OilTemperature != null)
                            {
                                if (prevResult != null)
                                {
                                    if (prevResult!.OilTemperature != null)
                                    {
                                        // Fills long gaps between two probe readings with linearly
                                        // interpolated oil values. For example, 60° at 100 s and
                                        // 70° at 200 s with step 10 give delta -0.1, an estimate
                                        // of 61° at 110 s, and fills from 110 to 190 s.
                                        float time = (float)prevResult.ElapsedSeconds + interval;

                                        // Fills only when the first fill time lies before the
                                        // current reading and the remaining gap exceeds the step
                                        // (at least 2 s), so short gaps are not filled.
                                        if (time < fz && fz - time > Math.Max(2, interval))
                                        {
                                            double to = prevResult.OilTemperature!.Value;
                                            double delta = (to - result.OilTemperature.Value) / (result.ElapsedSeconds - prevResult.ElapsedSeconds);

                                            // Stopping one second short of fz keeps fill points
                                            // from landing on or next to the real reading, which
                                            // is added right after.
                                            while (time < fz - 1)
                                            {
                                                double estimatedTemperature = to - delta * (time - prevResult.ElapsedSeconds);
                                                AddEstimatedTemperaturePoint(time, (float)estimatedTemperature);
                                                time += interval;
                                            }
                                        }
                                    }
                                }

                                // At the measured time the estimate uses the actual probe reading;
                                // updating prevResult only here skips results without an oil
                                // value.
                                AddEstimatedTemperaturePoint(fz, (float?)result.OilTemperature);
                                prevResult = result;
                            }
                        }

                        // Oil points are added for every result under the probe model, whatever
                        // the analysis state; a missing reading gives a point without Y.
                        GraphPoint oilGraphPoint = CreatePoint(fz, (float?)result.OilTemperature);
                        oilTemperatureSerie.Points.Add(oilGraphPoint);
                    }
                }
            }

            // Declared after its use, which local functions allow; it captures sideAnalysisResult
            // and adds nothing when the analyzer returns null.
            void AddEstimatedTemperaturePoint(float _time, float? _oilTemperature)
            {
                float? _windingTemperature = (float?)HrtAnalyzer
                    .GetEstimatedWindingTemperature(_time, _oilTemperature, sideAnalysisResult);

                if (_windingTemperature != null)
                {
                    GraphPoint graphPoint = CreatePoint(_time, _windingTemperature);
                    estimatedWindingTemperatureSerie.Points.Add(graphPoint);
                }
            }

            // The measured winding series is always added, even when empty; the other three are
            // added only when they have points.
            graphData.Series.Add(windingTemperatureSerie);

            if (!skippedWindingTemperatureSerie.IsEmpty)
            {
                graphData.Series.Add(skippedWindingTemperatureSerie);
            }

            if (!oilTemperatureSerie.IsEmpty)
            {
                graphData.Series.Add(oilTemperatureSerie);
            }

            if (!estimatedWindingTemperatureSerie.IsEmpty)
            {
                graphData.Series.Add(estimatedWindingTemperatureSerie);
            }

            // The time range comes only from extendedResults, not from the modelled sample times,
            // with the same 1% rounded headroom as the interval graph.
            float xAxisMax = xAxisRange.CurrentMaximum != null ? (float)Math.Ceiling(xAxisRange.CurrentMaximum.Value * 1.01) : xAxisRange.EmptyRange.Maximum;
            graphData.XAxis.Range = AxisRange.GetFixAxisRange(0, xAxisMax);
            graphData.XAxis.FullRange = xAxisRange.GetFullAxisRange();
            graphData.YAxis.Range = yAxisRange.GetOptimalAxisRange();
            graphData.YAxis.FullRange = yAxisRange.GetFullAxisRange();

            return graphData;
        }
    }
}
