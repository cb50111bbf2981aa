/*
 * Draws charts for thermal-printer reports. The constructor sets up one Chart with a monospace
 * font and a dashed grid, the helpers create styled series, scale the axes and add graph series to
 * it, and GetBitMap renders the result. Derived classes scale the axes from a GraphData, then call
 * DrawChartSerie for each serie with the offset from GetXOffset, so points and X labels share one
 * shifted axis. The instance owns the Chart and releases it in Dispose.
 */
using Peldetix.Device.Driver.Lib.Chart;
using Peldetix.Device.Driver.Lib.Mathematics;
using Peldetix.Service.Graphs;
using Peldetix.Service.Graphs.Formatting;
using System.Drawing;
using System.Drawing.Drawing2D;
using Color = System.Drawing.Color;

namespace Peldetix.MeasurementMethod.Report;

public class PrintingThermalGraphBase : IDisposable
{
    public Chart Chart { get; }

    public PrintingThermalGraphBase(int Width, int Height, float FontSize = 12)
    {
        // Uses the installed "DejaVu Sans Mono" family if one matches by name, otherwise the
        // generic monospace family.
        var MonospaceFontFamily = FontFamily.Families.FirstOrDefault(x => x.Name == "DejaVu Sans Mono", FontFamily.GenericMonospace);
        Chart = new Chart(Width, Height, MonospaceFontFamily, FontSize)
        {
            LegendPosition = Position.North,
            ShowLegendBorder = false,
            GridLineStyle = DashStyle.Custom,
            GridDashPattern = new[] { 5f, 5f }
        };
    }

    /// <summary>
    /// Garbage collection of Chart
    /// </summary>
    public void Dispose()
    {
        Chart.Dispose();
    }

    public Bitmap GetBitMap()
    {
        return Chart.GetBitmap();
    }

    /// <summary>
    /// Gives the series from CreateSeriesABC their shape and colour by position: first circle/blue,
    /// second triangle/red, third square/green.
    /// </summary>
    protected static readonly (ScatterShape, Color)[] ScatShapes =
    {
        (ScatterShape.Circle, Color.Blue),
        (ScatterShape.Triangle, Color.Red),
        (ScatterShape.Square, Color.Green)
    };

    /// <summary>
    /// seriesNames must hold at most three names, one per entry of ScatShapes.
    /// </summary>
    public List<Series> CreateSeriesABC(IEnumerable<string> seriesNames, bool Legend)
    {
        var lstSeries = new List<Series>();

        var shape = 0;
        foreach (var serieName in seriesNames)
        {
            var (scatShape, clr) = ScatShapes[shape++];
            lstSeries.Add(new Series(serieName, clr, ChartType.XY, scatShape)
            {
                ShowSeriesLine = true,
                ShowXLabel = false,
                ShowLegend = Legend,
                SeriesLineWidth = 2,
                ScatterShapeSize = 11
            });
        }

        return lstSeries;
    }

    /// <summary>
    /// Returns two red dashed series so two separate limit lines can be drawn. Only the first has a
    /// name and a legend entry, so the legend shows one "Limits" item for both.
    /// </summary>
    public Series[] CreateLimits()
    {
        return new[]
                {
                    new Series("--- Limits", Color.Red, ChartType.XY, ScatterShape.Dash) 
                    { 
                        ShowSeriesLine = true, 
                        ShowXLabel = false, 
                        ShowLegend = true, 
                        SeriesLineWidth = 2,
                        LineStyle = DashStyle.Custom, 
                        DashPattern = new[] { 5f, 5f }
                    },
                    new Series("", Color.Red, ChartType.XY, ScatterShape.Dash) 
                    { 
                        ShowSeriesLine = true, 
                        ShowXLabel = false, 
                        ShowLegend = false, 
                        SeriesLineWidth = 2,
                        LineStyle = DashStyle.Custom, 
                        DashPattern = new[] { 5f, 5f }
                    }
                };
    }

    /// <summary>
    /// ScaleYAxis computes the bounds and interval count from the value range and both limits; "F0"
    /// prints Y labels with no decimals.
    /// </summary>
    public void Scale_YAxis(MinMax mm, double LimitRngAbs, double LimitRngRel)
    {
        var scaler = new ScaleYAxis(new RangeY(mm), LimitRngAbs, LimitRngRel);
        Chart.YAxisFormat = "F0";
        Chart.YAxisMax = (float)scaler.Ymax;
        Chart.YAxisMin = (float)scaler.Ymin;
        Chart.YAxisMax = (float)scaler.Ymax;
        Chart.YAxisMin = (float)scaler.Ymin;
        Chart.YScaleIntervals = scaler.YScaleIntervals;
    }

    #region

    /// <summary>
    /// Calculates the offset for the XAxis so that it always starts at 0.
    /// </summary>
    protected double GetXOffset(GraphData graphData)
    {
        // Adding this offset moves the range minimum to 0. Example: range 2.5 to 10 gives -2.5, so
        // 2.5 plots at 0 and 10 at 7.5.
        return -graphData.XAxis.Range.Minimum;
    }

    /// <summary>
    /// Calculates an optimal YAxis range and formats the axis numbers
    /// </summary>
    protected void ScaleYAxis(GraphData graphData)
    {
        // Passes 6 to the range search; ScaleXAxis passes 8 for the X axis.
        var optimalYRange = OptimalRange.GetOptimalRange(graphData.YAxis.Range, 6);

        Chart.YAxisMax = (float)optimalYRange.Maximum;
        Chart.YAxisMin = (float)optimalYRange.Minimum;
        Chart.YAxisMax = (float)optimalYRange.Maximum;
        Chart.YAxisMin = (float)optimalYRange.Minimum;
        Chart.YScaleIntervals = optimalYRange.OptimalIntervalCount;
        
        var formatter = RangeFormatterFactory.CreateRangeFormatter(graphData.YAxis, optimalYRange, false);
        // Reserves label space as wide as the formatted text of 0.1.
        Chart.YScaleSpace = Chart.StringWidth(formatter.Format(0.1));
        Chart.FormaterYAxis = value => formatter.Format(value);
    }

    /// <summary>
    /// Creates an optimal range for the XAxis
    /// </summary>
    protected void ScaleXAxis(GraphData graphData)
    {
        // Carries only the X-axis labels: its points sit at Y = 0 with no marker, no line and no
        // legend.
        var series = new Series("", ChartType.XY)
        {
            ShowXLabel = true,
            SeriesScatterShape = ScatterShape.None,
            ShowSeriesLine = false,
            ShowLegend = false,
        };

        if (graphData.XAxis.ValueType == AxisValueType.TimeInSeconds)
        {
            var xMaxLast = graphData.XAxis.Range.Maximum;
            var labelTable = new ScaleTAxis(xMaxLast);
            // Time axes are not shifted. The axis ends at the next whole second, e.g. 37.2 becomes
            // 38, and labels past it are dropped.
            Chart.XAxisMax = (int)Math.Ceiling(xMaxLast);
            foreach (var label in labelTable.Values.Where(x => x.Item1 <= Chart.XAxisMax))
            {
                series.AddXY(label.Item1, 0, label.Item2);
            }
        }
        else
        {
            var xOffset = GetXOffset(graphData);

            var optimalXRange = OptimalRange.GetOptimalRange(graphData.XAxis.Range, 8);
            var formatter = RangeFormatterFactory.CreateRangeFormatter(graphData.XAxis, optimalXRange,true);
            foreach (var tick in RangeFormatterFactory.GetOptimalTicks(graphData.XAxis, optimalXRange))
            {
                // Each tick is placed at its shifted position but labelled with its unshifted
                // value, so the labels still show the original range.
                series.AddXY((float)(tick + xOffset), 0, formatter.Format(tick));
            }

            Chart.XAxisMax = (float)(graphData.XAxis.Range.Maximum + xOffset);
        }

        Chart.AddSeries(series);
    }

    /// <summary>
    /// Draws the given graph serie in the given chart
    /// </summary>
    protected void DrawChartSerie(GraphSerie serie, double xOffset, bool showLegend = true)
    {
        // serie.Color must be a colour string that ColorTranslator.FromHtml accepts.
        var color = ColorTranslator.FromHtml(serie.Color);
        var scatShape = GetScatterShape(serie.Marker);
        // Only line-type series get a connecting line; all others show markers alone.
        var showSerieLine = serie.Type == SerieType.Line;
        DrawChartSerie(serie, color, scatShape, xOffset, showLegend, showSerieLine);
    }

    protected void DrawChartSerie(GraphSerie serie, Color color, ScatterShape shape, double xOffset, bool showLegend = true, bool showSerieLine = true)
    {
        var chartSerie = new Series(serie.Label, color, ChartType.XY, shape)
        {
            ShowSeriesLine = showSerieLine,
            ShowXLabel = false,
            ShowLegend = showLegend,
            SeriesLineWidth = 2,
            ScatterShapeSize = 11
        };

        DrawChartSerie(serie, chartSerie, xOffset);
    }

    protected void DrawChartSerie(GraphSerie serie, Series chartSerie, double xOffset)
    {
        if (!serie.IsEmpty)
        {
            foreach (var graphPoint in serie.Points)
            {
                // A missing Y becomes NaN.
                chartSerie.AddXY((float)(graphPoint.X + xOffset), graphPoint.Y ?? float.NaN);
            }

            // Shrinks markers as the point count grows: up to 20 points gives size 11, 21 to 50
            // gives 5, and more gives 0 if a line is drawn, otherwise 2.
            chartSerie.ScatterShapeSize = chartSerie.Count switch
            {
                <= 20 => 11,
                <= 50 => 5,
                _ => chartSerie.ShowSeriesLine ? 0 : 2,
            };
        }

        // An empty serie is still added, with no points and its marker size left as it was.
        Chart.AddSeries(chartSerie);
    }

    /// <summary>
    /// Any marker not listed here is drawn as a diamond.
    /// </summary>
    private static ScatterShape GetScatterShape(SerieMarker marker) => marker switch
    {
        SerieMarker.None => ScatterShape.None,
        SerieMarker.Circle => ScatterShape.Circle,
        SerieMarker.Star => ScatterShape.Star,
        SerieMarker.Triangle => ScatterShape.Triangle,
        _ => ScatterShape.Diamond,
    };

    #endregion
}
