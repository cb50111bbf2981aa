/*
 * Builds ScottPlot plots for the thermal printer from the same graph data as the report charts:
 * small bitmaps, white background, thick lines and the axis labels of RangeFormatterFactory. The
 * caller renders the plot and disposes it.
 */
using Peldetix.Service.Graphs.Formatting;
using ScottPlot;
using ScottPlot.TickGenerators;

namespace Peldetix.Service.Graphs;

/// <summary>
/// CreatePlot and CreateMagneticBalancePlot both start from CreateEmptyPlot, which sets the font,
/// white backgrounds, grid colour, title and axis labels. CreatePlot rounds each axis range through
/// OptimalRange and hands that same range to SetTicks, so that the manual ticks and the axis limits
/// agree. It then draws series as solid lines and limits as dotted lines. The magnetic balance plot
/// instead places bars by hand in fixed slots and builds its ranges with fixed steps. Every tick
/// label comes from RangeFormatterFactory, set through a manual tick generator in place of
/// ScottPlot's own.
/// </summary>
public static class ThermalPrintGraph
{
    private const string FontName = "DejaVu Sans";
    private const float LineWidth = 2;
    private const float MarkerSize = 7;

    public static Plot CreatePlot(GraphData data)
    {
        var plot = CreateEmptyPlot(data);

        // X Axis
        var xRange = OptimalRange.GetOptimalRange(data.XAxis.Range, data.XAxis.ValueType == AxisValueType.Category ? 12 : 6);
        // xRange asks for 12 intervals on a category axis and 6 otherwise, and serves both these
        // ticks and the limits set at the end, so the outer labels sit on the visible bounds.
        SetTicks(plot.Axes.Bottom, data.XAxis, xRange, true);

        // Y Axes
        var yRange = OptimalRange.GetOptimalRange(data.YAxis.Range, 5);
        SetTicks(plot.Axes.Left, data.YAxis, yRange, false);

        OptimalRange? y2Range = null;
        // The right axis gets ticks, label and limits only when YAxis2 exists; without it, a serie
        // with UseYAxis2 is drawn against the left axis.
        if (data.YAxis2 != null)
        {
            y2Range = OptimalRange.GetOptimalRange(data.YAxis2.Range, 5);
            SetTicks(plot.Axes.Right, data.YAxis2, y2Range, false);
            plot.Axes.Right.Label.Text = data.YAxis2.Label;
        }

        foreach (var serie in data.Series)
            AddSerie(plot, serie, data.YAxis2 != null && serie.UseYAxis2, LinePattern.Solid);

        // Limits are dotted and always on the left axis.
        foreach (var limits in data.Limits)
            AddSerie(plot, limits, false, LinePattern.Dotted);

        // SetLimits covers only the bottom and left axes, so the right axis needs its own call.
        plot.Axes.SetLimits(xRange.Minimum, xRange.Maximum, yRange.Minimum, yRange.Maximum);
        if (y2Range != null)
            plot.Axes.SetLimitsY(y2Range.Minimum, y2Range.Maximum, plot.Axes.Right);

        // A legend is shown only when at least one serie or limit has a label and is not empty.
        if (data.Series.Concat(data.Limits).Any(x => !string.IsNullOrEmpty(x.Label) && !x.IsEmpty))
            plot.ShowLegend(Edge.Bottom);

        return plot;
    }

    /// <summary>
    /// Three phases of two bars each, in the category slots 0-1, 3-4 and 6-7, each phase with its
    /// dashed limit line, as in the report chart.
    /// </summary>
    public static Plot CreateMagneticBalancePlot(GraphData data)
    {
        // Both checks run before any plot is made: three series and three limits of exactly two
        // points each, or InvalidDataException.
        if (data.Series.Count != 3 || data.Series.Any(x => x.Points.Count != 2))
            throw new InvalidDataException("Invalid number of series or points.");

        if (data.Limits.Count != 3 || data.Limits.Any(x => x.Points.Count != 2))
            throw new InvalidDataException("Invalid number of limits series or points.");

        var plot = CreateEmptyPlot(data);
        // Bar value labels use the Y axis formatter, or FormatHelpers.DoubleToString when it has
        // none.
        var valueFormatter = data.YAxis.ValueFormatter ?? FormatHelpersDefault;

        var bars = new List<Bar>();
        for (var index = 0; index < data.Series.Count; index++)
        {
            var serie = data.Series[index];
            var color = Color.FromHex(serie.Color);
            // Each phase starts three slots further right, e.g. the second phase's point with X 1
            // lands at 3 + 1 = 4; the empty slots at 2 and 5 hold the separators.
            var startX = index * 3;

            foreach (var point in serie.Points)
            {
                // A missing value leaves the slot empty.
                if (!point.HasYValue)
                    continue;

                bars.Add(new Bar
                {
                    Position = startX + point.X,
                    Value = point.Y!.Value,
                    FillColor = color,
                    Label = valueFormatter(point.Y.Value)
                });
            }

            var limits = data.Limits[index];
            // The limit line is drawn only when both its points have values, and reaches one slot
            // past each, e.g. the second phase runs from 3 + 0 - 1 = 2 to 3 + 1 + 1 = 5.
            if (limits.Points.All(x => x.HasYValue))
            {
                var line = plot.Add.Line(startX + limits.Points[0].X - 1, limits.Points[0].Y!.Value,
                    startX + limits.Points[1].X + 1, limits.Points[1].Y!.Value);
                line.Color = Color.FromHex(limits.Color);
                line.LineWidth = LineWidth;
                line.LinePattern = LinePattern.Dashed;
            }
        }

        // All bars go into one bar plot, so their value label font is set once.
        var barPlot = plot.Add.Bars(bars);
        barPlot.ValueLabelStyle.FontName = FontName;

        // Separators between the phases.
        foreach (var x in new[] { 2d, 5d })
        {
            var separator = plot.Add.VerticalLine(x);
            separator.Color = Colors.DarkGray;
            separator.LineWidth = 1;
        }

        // The X range is the axis range widened by one slot on each side, with a tick at every
        // slot.
        var xRange = new OptimalRange(data.XAxis.Range.Minimum - 1d, data.XAxis.Range.Maximum + 1d, 1d);
        SetTicks(plot.Axes.Bottom, data.XAxis, xRange, true);

        // Y ticks are spaced 0.1 apart; the formatter's text gets a "%" appended.
        var yRange = new OptimalRange(data.YAxis.Range.Minimum, data.YAxis.Range.Maximum, 0.1);
        var yFormatter = RangeFormatterFactory.CreateRangeFormatter(data.YAxis, yRange.Minimum, yRange.Maximum, yRange.Step, false);
        SetTicks(plot.Axes.Left, RangeFormatterFactory.GetOptimalTicks(data.YAxis, yRange), value => yFormatter.Format(value) + "%");

        // Room above the bars for their labels.
        plot.Axes.SetLimits(xRange.Minimum, xRange.Maximum, yRange.Minimum, yRange.Maximum + 0.2 * (yRange.Maximum - yRange.Minimum));

        return plot;
    }

    private static string FormatHelpersDefault(double value) => Peldetix.Service.Models.FormatHelpers.DoubleToString(value);

    private static Plot CreateEmptyPlot(GraphData data)
    {
        var plot = new Plot();
        plot.Font.Set(FontName);
        plot.FigureBackground.Color = Colors.White;
        plot.DataBackground.Color = Colors.White;
        plot.Grid.MajorLineColor = Colors.LightGray;

        if (!string.IsNullOrEmpty(data.Title))
            plot.Title(data.Title);

        plot.XLabel(data.XAxis.Label);
        plot.YLabel(data.YAxis.Label);
        return plot;
    }

    private static void AddSerie(Plot plot, GraphSerie serie, bool useYAxis2, LinePattern linePattern)
    {
        // Points without a Y value are dropped; a serie left with none adds nothing to the plot.
        var points = serie.Points.Where(x => x.HasYValue).ToArray();
        if (points.Length == 0)
            return;

        var xs = points.Select(x => (double)x.X).ToArray();
        var ys = points.Select(x => (double)x.Y!.Value).ToArray();
        var color = Color.FromHex(serie.Color);

        // Bar series return early, so the line pattern and markers apply only to scatter series,
        // and a dotted limit of Bar type is drawn as plain bars.
        if (serie.Type == SerieType.Bar)
        {
            var bars = plot.Add.Bars(xs, ys);
            bars.Color = color;
            if (useYAxis2)
                bars.Axes.YAxis = plot.Axes.Right;
            if (!string.IsNullOrEmpty(serie.Label))
                bars.LegendText = serie.Label;
            return;
        }

        var scatter = plot.Add.Scatter(xs, ys, color);
        // A Scatter serie shows markers only, through a line width of 0.
        scatter.LineWidth = serie.Type == SerieType.Scatter ? 0 : LineWidth;
        scatter.LinePattern = linePattern;
        scatter.MarkerShape = GetMarkerShape(serie.Marker);
        // A Point marker is a filled circle at half size, e.g. 3.5 for 7.
        scatter.MarkerSize = serie.Marker == SerieMarker.Point ? MarkerSize / 2 : MarkerSize;
        if (useYAxis2)
            scatter.Axes.YAxis = plot.Axes.Right;
        if (!string.IsNullOrEmpty(serie.Label))
            scatter.LegendText = serie.Label;
    }

    private static MarkerShape GetMarkerShape(SerieMarker marker)
    {
        // Any marker value not listed falls back to a filled diamond.
        return marker switch
        {
            SerieMarker.None => MarkerShape.None,
            SerieMarker.Circle => MarkerShape.FilledCircle,
            SerieMarker.Square => MarkerShape.FilledSquare,
            SerieMarker.Triangle => MarkerShape.FilledTriangleUp,
            SerieMarker.Star => MarkerShape.Asterisk,
            SerieMarker.Point => MarkerShape.FilledCircle,
            _ => MarkerShape.FilledDiamond
        };
    }

    private static void SetTicks(IAxis axis, GraphAxis graphAxis, OptimalRange range, bool isXAxis)
    {
        var formatter = RangeFormatterFactory.CreateRangeFormatter(graphAxis, range, isXAxis);
        SetTicks(axis, RangeFormatterFactory.GetOptimalTicks(graphAxis, range), formatter.Format);
    }

    private static void SetTicks(IAxis axis, IEnumerable<double> ticks, Func<double, string> format)
    {
        // The manual generator shows only the ticks added here; when GetOptimalTicks yields none
        // (a step of 0 or less), the axis has no labels.
        var tickGenerator = new NumericManual();
        foreach (var tick in ticks)
            tickGenerator.AddMajor(tick, format(tick));

        axis.TickGenerator = tickGenerator;
    }
}
