/*
 * Builds chart data for winding resistance interval results: a resistance series against elapsed
 * seconds for either the H or the X side, plus optional temperature series on a second Y axis. One
 * pass over the view results appends a point to each active series and widens the matching axis
 * range as values arrive. After the loop, the display and full ranges are taken from those
 * accumulated ranges. The local functions capture graphData and yAxis2Range from the enclosing
 * method, so both must be set before they run.
 */
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.Format;
using Peldetix.MeasurementMethod.WindingResistanceInterval.DbModels;
using Peldetix.Service.Graphs;


namespace Peldetix.MeasurementMethod.WindingResistanceInterval.Report;

internal static class WriGraph
{
    public static GraphData CreateGraphData(
        WriResultProvider resultProvider,
        bool useHSide,
        CancellationToken cancellationToken = default
        )
    {
        // The property is read and the value discarded; nothing below uses it.
        _ = resultProvider.ActualResult;
        var graphData = new GraphData();
        // Declared apart from its assignment because the local AddTemperatureGraphPoint captures
        // it.
        AxisRange yAxis2Range;
        var settings = resultProvider.MeasurementMethod.Settings;
        var tempUnit = DrabeDexFormatter.TemperatureUnit;

        var measuredSide = useHSide ? resultProvider.MeasurementInfo.HSideWindingIndex : resultProvider.MeasurementInfo.XSideWindingIndex;
        string measuredSideName = Peldetix.Service.Models.FormatHelpers.WindingIndexToLongString(measuredSide);
        graphData.Title = $"WR Interval ({measuredSideName})";
        graphData.GraphType = "WRI-GraphInterval";
        graphData.XAxis.Label = "Time";
        graphData.XAxis.ValueType = AxisValueType.TimeInSeconds;
        graphData.YAxis.Label = "Resistance [Ω]";
        graphData.YAxis.ValueType = AxisValueType.Float;

        if (settings.TemperatureSettings.AreTemperaturesEnabled)
        {
            graphData.YAxis2 = new GraphAxis() { Label = $"Temperature [{tempUnit}]", ValueType = AxisValueType.Temperature };
        }

        var xAxisRange = new AxisRange() { Description = "Time", EmptyRange = new ValueRange(0, 60), PaddingPercentage = 0.01f, MinimalRangeValue = 5, MinimumRange = new ValueRange(0, 0) };
        var yAxisRange = new AxisRange() { Description = "Resistance", EmptyRange = new ValueRange(0, 10), MinimalRangeValue = 2e-6f };
        yAxis2Range = new AxisRange() { Description = "Temperature", EmptyRange = new ValueRange(0, 100), MinimalRangeValue = 0.5f };

        var serieR = new GraphSerie("R", GraphColors.GetPaletteColor(0));
        var serieTAvg = new GraphSerie($"TAvg [{tempUnit}]", GraphColors.GetPaletteColor(1), true, SerieType.Line, SerieMarker.Circle);
        var serieText = new GraphSerie($"TExt [{tempUnit}]", GraphColors.GetPaletteColor(2), true, SerieType.Line, SerieMarker.Circle);
        var serieT1 = new GraphSerie($"T1 [{tempUnit}]", GraphColors.GetPaletteColor(3), true, SerieType.Line, SerieMarker.Circle);
        var serieT2 = new GraphSerie($"T2 [{tempUnit}]", GraphColors.GetPaletteColor(4), true, SerieType.Line, SerieMarker.Circle);
        var serieT3 = new GraphSerie($"T3 [{tempUnit}]", GraphColors.GetPaletteColor(5), true, SerieType.Line, SerieMarker.Circle);
        var serieT4 = new GraphSerie($"T4 [{tempUnit}]", GraphColors.GetPaletteColor(6), true, SerieType.Line, SerieMarker.Circle);
        var serieT5 = new GraphSerie($"T5 [{tempUnit}]", GraphColors.GetPaletteColor(7), true, SerieType.Line, SerieMarker.Circle);

        foreach (var result in resultProvider.EnumerateViewResults())
        {
            cancellationToken.ThrowIfCancellationRequested();

            float xValue = (float)result.ElapsedSeconds;
            var yValue = (float?)(useHSide ? result.HSideResistance : result.XSideResistance);
            // Every result adds a point to the resistance series, even one with no usable value,
            // where Y stays null.
            var point = new GraphPoint(xValue, null);
            xAxisRange.UpdateMinMax(xValue);

            // Null and NaN resistances are kept out of the range so they cannot distort the axis.
            if (yValue is not null && !double.IsNaN(yValue.Value))
            {
                point.Y = yValue.Value;
                yAxisRange.UpdateMinMax(yValue.Value);
            }
            serieR.Points.Add(point);

            if (settings.TemperatureSettings.AreTemperaturesEnabled)
            {
                // TAvg is passed the global enable flag, which is already true here, so it gets a
                // point for every result.
                AddTemperatureGraphPoint(serieTAvg, xValue, result.CalculatedTemperature, settings.TemperatureSettings.AreTemperaturesEnabled);
                // Temperatures index 0 is the external sensor and indexes 1 to 5 are probes T1 to
                // T5.
                AddTemperatureGraphPoint(serieText, xValue, result.Temperatures[0], settings.TemperatureSettings.EnableTExternal);
                AddTemperatureGraphPoint(serieT1, xValue, result.Temperatures[1], settings.TemperatureSettings.EnableT1Probe);
                AddTemperatureGraphPoint(serieT2, xValue, result.Temperatures[2], settings.TemperatureSettings.EnableT2Probe);
                AddTemperatureGraphPoint(serieT3, xValue, result.Temperatures[3], settings.TemperatureSettings.EnableT3Probe);
                AddTemperatureGraphPoint(serieT4, xValue, result.Temperatures[4], settings.TemperatureSettings.EnableT4Probe);
                AddTemperatureGraphPoint(serieT5, xValue, result.Temperatures[5], settings.TemperatureSettings.EnableT5Probe);
            }
        }
        graphData.Series.Add(serieR);

        // The maximum gets 1% headroom, rounded up to a whole second: a last value of 118.3 s
        // gives 118.3 × 1.01 = 119.483, which becomes 120. With no results, the empty range
        // maximum of 60 is used.
        float maximumX = xAxisRange.CurrentMaximum is not null
            ? (float)Math.Ceiling(xAxisRange.CurrentMaximum.Value * 1.01f)
            : xAxisRange.EmptyRange.Maximum;

        // The visible X range always starts at zero, whatever the smallest elapsed time was.
        graphData.XAxis.Range = AxisRange.GetFixAxisRange(0, maximumX);
        graphData.XAxis.FullRange = xAxisRange.GetFullAxisRange();
        graphData.YAxis.Range = yAxisRange.GetOptimalAxisRange();
        graphData.YAxis.FullRange = yAxisRange.GetFullAxisRange();

        if (graphData.YAxis2 is not null)
        {
            // Series appear in the order they are added, so TAvg is placed after all probe series.
            AddTemperatureSerie(serieText);
            AddTemperatureSerie(serieT1);
            AddTemperatureSerie(serieT2);
            AddTemperatureSerie(serieT3);
            AddTemperatureSerie(serieT4);
            AddTemperatureSerie(serieT5);
            AddTemperatureSerie(serieTAvg);
            graphData.YAxis2.Range = yAxis2Range.GetOptimalAxisRange();
            graphData.YAxis2.FullRange = yAxis2Range.GetFullAxisRange();
        }

        return graphData;

        // A disabled series gets no points at all, so AddTemperatureSerie leaves it out of the
        // graph. An enabled series gets a point for each result, with a null Y where the reading
        // is NaN.
        void AddTemperatureGraphPoint(GraphSerie graphSerie, float x, double y, bool isSerieEnabled)
        {
            if (!isSerieEnabled)
            {
                return;
            }

            var point = new GraphPoint(x, null);
            if (!double.IsNaN(y))
            {
                // Conversion happens before the range update so the axis follows the displayed
                // unit, for example 20 °C becomes 68 °F.
                float yValue = (float)(DrabeDexFormatter.DoFormatTemperatureAsFahrenheit ? FormatBase.Celcius2Fahrenheit(y) : y);
                point.Y = yValue;
                yAxis2Range.UpdateMinMax(yValue);
            }
            graphSerie.Points.Add(point);
        }

        // Only series that got points are attached, which drops any probe that was disabled in the
        // settings.
        void AddTemperatureSerie(GraphSerie tempSerie)
        {
            if (tempSerie.Points.Count > 0)
            {
                graphData.Series.Add(tempSerie);
            }
        }
    }
}
