/*
 * Builds the chart data for a demagnetization run from the provider's stored graph. It draws a
 * flux-versus-current series with all points, plus one-point Start and End series that mark the
 * first and last point. Both axes are symmetric around zero. The visible range comes from the
 * stored axis maxima, with fallbacks when no graph exists, and the full range extends 10% beyond
 * the largest absolute point value. The provider's graph view calls this lazily with a
 * cancellation token, and the report calls it without one.
 */
using Peldetix.Service.Graphs;
using System;
using System.Linq;
using System.Threading;
using static Peldetix.MeasurementMethod.Demagnetization.Dtos.DemagConstants;

namespace Peldetix.MeasurementMethod.Demagnetization.Report
{
    internal class DemagGraph
    {
        public static GraphData CreateGraphData(DemagResultProvider resultProvider, CancellationToken cancellationToken = default)
        {
            GraphData graphData = new()
            {
                Title = "Demagnetization",
                GraphType = GraphDemagnetization
            };
            graphData.XAxis.Label = "Current [A]";
            graphData.XAxis.ValueType = AxisValueType.Number;
            graphData.YAxis.Label = $"Ф [Vs]";
            graphData.YAxis.ValueType = AxisValueType.Number;

            GraphSerie graphSerie = new("Flux", "#229954");
            graphData.Series.Add(graphSerie);

            if (resultProvider.ActualResult.Graph != null)
            {
                foreach (var point in resultProvider.ActualResult.Graph.Points)
                {
                    // Cancellation is checked once per point and only while copying points; the
                    // range calculations below run to completion.
                    cancellationToken.ThrowIfCancellationRequested();
                    GraphPoint gPoint = new(point.X, point.Y);
                    graphSerie.Points.Add(gPoint);
                }
                // On an empty point list, neither the Start nor the End series is added.
                var first = resultProvider.ActualResult.Graph.Points.FirstOrDefault();
                if (first != default)
                {
                    GraphSerie graphStartSerie = new("Start", "#FF0000");
                    graphStartSerie.Points.Add(new GraphPoint(first.X, first.Y));
                    graphData.Series.Add(graphStartSerie);
                }
                var last = resultProvider.ActualResult.Graph.Points.LastOrDefault();
                if (last != default)
                {
                    GraphSerie graphLastSerie = new GraphSerie("End", "#0000FF");
                    graphLastSerie.Points.Add(new GraphPoint(last.X, last.Y));
                    graphData.Series.Add(graphLastSerie);
                }
            }

            // With no stored graph, the X range falls back to ±0.01. The stored X maximum is used
            // as given, while the Y maximum below is made non-negative with Math.Abs.
            var xRange = resultProvider.ActualResult.Graph?.XAxisMaximum ?? 0.01f;
            graphData.XAxis.Range = new GraphAxisRange(-xRange, xRange);
            if (resultProvider.ActualResult.Graph != null && resultProvider.ActualResult.Graph.Points.Count > 0)
            {
                // Example: points with X values of -4 and 2.5 give a full range of ±4.4.
                var xFullRange = (resultProvider.ActualResult.Graph.Points.Max(x => Math.Abs(x.X))) * 1.1f; // 10% overlay
                graphData.XAxis.FullRange = new GraphAxisRange(-xFullRange, xFullRange, false);
            }
            else
            {
                // With no points, the full range copies the visible range but is marked not fixed.
                graphData.XAxis.FullRange = graphData.XAxis.Range with { IsFixRange = false };
            }

            var yRange = Math.Abs(resultProvider.ActualResult.Graph?.YAxisMaximum ?? 1.0f);
            graphData.YAxis.Range = new GraphAxisRange(-yRange, yRange);
            // Only points with a Y value count, so a graph whose Y values are all null falls back
            // the same way as an empty one.
            if (resultProvider.ActualResult.Graph != null && resultProvider.ActualResult.Graph.Points.Count(x => x.Y != null) > 0)
            {
                var yFullRange = (resultProvider.ActualResult.Graph.Points.Where(x => x.Y != null).Max(x => Math.Abs(x.Y.Value))) * 1.1f; // 10% overlay
                graphData.YAxis.FullRange = new GraphAxisRange(-yFullRange, yFullRange, false);
            }
            else
            {
                graphData.YAxis.FullRange = graphData.YAxis.Range with { IsFixRange = false };
            }

            return graphData;
        }
    }
}
