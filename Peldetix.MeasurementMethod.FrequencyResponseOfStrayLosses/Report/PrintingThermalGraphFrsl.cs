/*
 * Draws FRSL graph data into a printable chart bitmap. The constructor draws every series first
 * and then scales both axes to the same data, so the finished chart is ready as soon as the object
 * exists.
 */
using System.Drawing;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Graphs;
using Peldetix.Device.Driver.Lib.Chart;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Report;

internal class PrintingThermalGraphFrsl : PrintingThermalGraphBase
{
	public enum PrintGraphType
	{
		GraphMeasurement,
		GraphRmeas,
		GraphRcorr,
		GraphInductance
	}

	private PrintGraphType _type;

	private readonly PrintingThermalFrsl _parent;

	private readonly GraphData _graphData;

	public PrintingThermalGraphFrsl(PrintingThermalFrsl parent, GraphData graphData, PrintGraphType type, int width, int height)
		: base(width, height, 12f)
	{
		_parent = parent;
		_graphData = graphData;
		_type = type;
		DrawSeries();
		ScaleXAxis(_graphData);
		ScaleYAxis(_graphData);
	}

	private void DrawSeries()
	{
		// One x offset is computed from the whole data set and applied to every series.
		double xOffset = GetXOffset(_graphData);
		int num = 0;
		foreach (GraphSerie serie in _graphData.Series)
		{
			(ScatterShape, Color) tuple = ScatShapes[num++];
			DrawChartSerie(serie, tuple.Item2, tuple.Item1, xOffset, showSerieLine: true);
		}
	}
}
