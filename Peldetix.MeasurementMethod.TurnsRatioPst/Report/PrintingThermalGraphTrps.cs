/*
 * Builds a chart image for a thermal printer from graph data. The constructor stores the parent
 * printer, graph kind and data, then draws the data series, then the limit series, and finally
 * scales both axes from the same data. Series and limits share one x offset taken from the data.
 */
using Peldetix.Service.Graphs;
using Peldetix.Device.Driver.Lib.Chart;

namespace Peldetix.MeasurementMethod.TurnsRatioPst.Report
{
    /// <summary>
    /// Class for Printing graph using thermal printer
    /// </summary>
    internal class PrintingThermalGraphTrps : Peldetix.MeasurementMethod.Report.PrintingThermalGraphBase
    {
        internal enum PrintGraphType
        {
            GraphVRabs,
            GraphVRrel
        }

        private readonly Service.Graphs.GraphData _graphData;
        private readonly PrintingThermalTrps _parent;
        private readonly PrintGraphType _type;

        /// <summary>
        /// Constructor
        /// </summary>
        public PrintingThermalGraphTrps(PrintingThermalTrps parent, Service.Graphs.GraphData graphData, PrintGraphType type, int Width, int Height)
            : base(Width, Height, 12f)
        {
            _parent = parent;
            _type = type;
            _graphData = graphData;

            DrawSeries();
            DrawLimits();
            ScaleXAxis(_graphData);
            ScaleYAxis(_graphData);
        }

        private void DrawSeries()
        {
            var offsetX = GetXOffset(_graphData);
            int serieIndex = 0;
            bool lines = true;
            foreach (var serie in _graphData.Series)
            {
                // Styles are taken from ScatShapes in turn. After the last entry the index wraps
                // to zero and lines turns off, so only the first pass through ScatShapes draws
                // connecting lines.
                var (scatterShape, color) = ScatShapes[serieIndex++];
                DrawChartSerie(serie, color, shape: scatterShape, xOffset: offsetX, showSerieLine: lines);
                if (serieIndex >= ScatShapes.Length)
                {
                    serieIndex = 0;
                    lines = false;
                }
            }
        }

        private void DrawLimits()
        {
            var series = CreateLimits();
            double offsetX = GetXOffset(_graphData);

            var serieIndex = 0;
            foreach (var serie in _graphData.Limits)
            {
                // Each limit uses the style at its own position in the CreateLimits result, so
                // that result needs at least as many entries as there are limits.
                DrawChartSerie(serie, series[serieIndex++], offsetX);
            }
        }
    }
}
