/*
 * Renders one heat-run graph for the thermal printer at a given pixel size. The constructor draws
 * every series of the graph data with one shared x offset and then scales both axes. The drawing
 * is therefore complete once construction ends, and a caller can take the bitmap straight away.
 */
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Graphs;


namespace Peldetix.MeasurementMethod.HeatRunTest.Report;

internal class PrintingThermalGraphHrt : PrintingThermalGraphBase
{
    private readonly GraphData _graphData;
    private readonly PrintingThermalHrt _parent;

    public PrintingThermalGraphHrt(
        PrintingThermalHrt parent,
        GraphData graphData,
        int Width,
        int Height) : base(Width, Height, 12)
    {
        _parent = parent;
        _graphData = graphData;
        DrawSeries();

        ScaleXAxis(_graphData);
        ScaleYAxis(_graphData);
    }

    private void DrawSeries()
    {
        double xOffset = GetXOffset(_graphData);
        foreach (var serie in _graphData.Series)
        {
            DrawChartSerie(serie, xOffset, false);
        }
    }
}
