/*
 * Builds the line-chart data of one side's winding resistances, either measured or
 * temperature-corrected. The side's rows come from the result provider, and their distinct tap
 * indexes, sorted ascending, become the category x axis. Each normalized phase becomes one serie,
 * with one point for each row of that phase. The y range grows with every valid value and then
 * yields the displayed and full axis ranges.
 */
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.WindingResistance.DbModels;
using Peldetix.MeasurementMethod.WindingResistance.Dtos;
using Peldetix.Service.Graphs;

namespace Peldetix.MeasurementMethod.WindingResistance.Report
{
    internal static class WrGraph
    {
        /// <summary>
        /// One serie per phase over the taps of the side; a tap without a result leaves a gap.
        /// </summary>
        public static GraphData CreateGraphData(WrResultProvider resultProvider, WrResultsSide results, bool useCorrectedValue, CancellationToken cancellationToken = default)
        {
            // The side's winding index selects the long side name used in the title.
            int windingIndex = results.IsHSide ? resultProvider.TransformerMethodInfo.HSideWindingIndex : resultProvider.TransformerMethodInfo.XSideWindingIndex;
            string sideName = Peldetix.Service.Models.FormatHelpers.WindingIndexToLongString(windingIndex);

            GraphData graphData = new()
            {
                Title = $"{(useCorrectedValue ? "WR corrected" : "WR measured")} ({sideName}, {ConnectionHelpers.CreateSideConnectionName(results.SideConnection)})",
                GraphType = useCorrectedValue ? WrConstants.GraphCorrected : WrConstants.GraphMeasured
            };
            graphData.XAxis.Label = "Tap";
            graphData.XAxis.ValueType = AxisValueType.Category;
            graphData.YAxis.Label = "Resistance [Ω]";
            graphData.YAxis.ValueType = AxisValueType.Float;

            var rows = resultProvider.EnumerateResults(results).ToList();
            // Taps are plotted by category position: with tap indexes 3, 1 and 2 present, tap 1
            // sits at 0, tap 2 at 1 and tap 3 at 2. A tap that only some phases have still gets a
            // column.
            var tapIndexes = rows.Select(x => x.TapIndex).Distinct().OrderBy(x => x).ToList();
            // Each category takes the label of the first row with that tap index, so the labels
            // follow the sorted order of the indexes.
            graphData.XAxis.Values.AddRange(tapIndexes.Select(t => rows.First(r => r.TapIndex == t).TapLabel));

            // Collects the minimum and maximum of the plotted values through UpdateMinMax; its
            // ranges are read only after all series are built.
            var yAxisRange = new AxisRange { Description = "Resistance", EmptyRange = new ValueRange(0, 10), MinimalRangeValue = 2e-6f };
            int serieIndex = 0;
            foreach (PhaseInfo phaseInfo in resultProvider.GetNormalizedPhaseInfos(results))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A phase with a fixed colour uses it, otherwise the palette colour at the serie's
                // position. serieIndex counts every serie, including those with fixed colours.
                var serie = new GraphSerie(phaseInfo.Phase, GraphColors.PhaseColors.TryGetValue(phaseInfo.Phase, out var color) ? color : GraphColors.GetPaletteColor(serieIndex));
                serieIndex++;
                foreach (WrTableRow row in rows.Where(x => x.Phase == phaseInfo.Phase))
                {
                    // The x value is the category position of the row's tap, not the tap index
                    // itself.
                    var point = new GraphPoint(tapIndexes.IndexOf(row.TapIndex));
                    double? value = useCorrectedValue ? row.CorrectedResistance : row.ActualResistance;
                    // A missing or NaN resistance still adds a point without Y. That point leaves
                    // a gap in the line and stays out of the y range.
                    if (value.HasValue && !double.IsNaN(value.Value))
                    {
                        point.Y = (float)value.Value;
                        yAxisRange.UpdateMinMax(point.Y.Value);
                    }
                    serie.Points.Add(point);
                }
                graphData.Series.Add(serie);
            }

            // Both x ranges depend only on the number of distinct taps.
            graphData.XAxis.Range = AxisRange.GetPaddedCategoryAxisRange(tapIndexes.Count);
            graphData.XAxis.FullRange = AxisRange.GetFullCategoryAxisRange(tapIndexes.Count);
            graphData.YAxis.Range = yAxisRange.GetOptimalAxisRange();
            graphData.YAxis.FullRange = yAxisRange.GetFullAxisRange();
            return graphData;
        }
    }
}
