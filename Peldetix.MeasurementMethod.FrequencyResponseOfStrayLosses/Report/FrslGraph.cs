/*
 * Builds graph data over the test frequency from FRSL results. For reports, each graph shows one
 * value across all stored results, with one line per phase; for the measurement view, a single run
 * shows resistance and inductance on two axes. Shared helpers label the axes and add the series,
 * widening the axis ranges point by point. The visible and full ranges are then set from those
 * ranges.
 */
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;
using Peldetix.Service.Graphs;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Report;

/// <summary>
/// Graphs over the test frequency: AC resistance (measured or corrected to reference temperature)
/// and leakage inductance, one serie per phase.
/// </summary>
internal static class FrslGraph
{
   public static GraphData CreateResistanceGraphData(FrslResultProvider resultProvider, bool considerTemperatureCompensation, CancellationToken cancellationToken = default)
   {
      // Both resistance graphs share this builder; considerTemperatureCompensation switches only
      // the title, the graph type and which value is plotted.
      return CreatePhaseGraph(resultProvider,
         considerTemperatureCompensation ? "FRSL corrected" : "FRSL measured",
         considerTemperatureCompensation ? FrslConstants.GraphCorrected : FrslConstants.GraphMeasured,
         "R [Ω]",
         row => considerTemperatureCompensation ? row.CorrectedAcResistance : row.AcResistance,
         cancellationToken);
   }

   public static GraphData CreateInductanceGraphData(FrslResultProvider resultProvider, CancellationToken cancellationToken = default)
   {
      return CreatePhaseGraph(resultProvider, "FRSL inductance", FrslConstants.GraphInductance, "L [H]", row => row.LeakageInductance, cancellationToken);
   }

   /// <summary>
   /// The resistance and the inductance of one run, the inductance on the second axis.
   /// </summary>
   public static GraphData CreateMeasurementGraph(FrslResultProvider resultProvider, FrslRunResult runResult, bool useCorrectedValue)
   {
      var graphData = CreateGraph($"FRSL {runResult.Phase}", FrslConstants.GraphMeasurementView, "R [Ω]");
      graphData.YAxis2 = new GraphAxis { Label = "L [H]", ValueType = AxisValueType.Float };

      // Results are sorted by test frequency so the line runs left to right, and each one passes
      // through the provider's ExtendMeasurementResult before it is plotted.
      var results = runResult.Results.Values.OrderBy(x => x.TestFrequency).Select(resultProvider.ExtendMeasurementResult).ToList();
      var xRange = new AxisRange { Description = "Frequency", EmptyRange = new ValueRange(0, 400) };
      var yRange = new AxisRange { Description = "Resistance", EmptyRange = new ValueRange(0, 10) };
      var y2Range = new AxisRange { Description = "Inductance", EmptyRange = new ValueRange(0, 1) };
      graphData.Series.Add(CreateSerie("R", 0, false, results, x => useCorrectedValue ? x.CorrectedAcResistance : x.AcResistance, xRange, yRange));
      // Colour index 1 picks the second palette colour, and the true flag puts the inductance on
      // YAxis2.
      graphData.Series.Add(CreateSerie("L", 1, true, results, x => x.LeakageInductance, xRange, y2Range));

      // SetRanges handles only the first Y axis, so the second axis gets its ranges here from its
      // own range.
      SetRanges(graphData, xRange, yRange);
      graphData.YAxis2.Range = y2Range.GetOptimalAxisRange();
      graphData.YAxis2.FullRange = y2Range.GetFullAxisRange();
      return graphData;
   }

   private static GraphData CreatePhaseGraph(FrslResultProvider resultProvider, string title, string graphType, string yLabel, Func<FrslTableRow, double?> getValue, CancellationToken cancellationToken)
   {
      var graphData = CreateGraph(title, graphType, yLabel);
      // Rows are read once and then filtered for each phase.
      var rows = resultProvider.EnumerateResults().ToList();
      var xRange = new AxisRange { Description = "Frequency", EmptyRange = new ValueRange(0, 400) };
      var yRange = new AxisRange { Description = yLabel, EmptyRange = new ValueRange(0, 10) };

      // The index advances for every phase, even one without rows, so a phase keeps the same
      // palette colour whichever phases have results.
      int serieIndex = 0;
      foreach (var phaseInfo in resultProvider.PhaseInfos)
      {
         // Cancellation is checked once per phase, before that phase's rows are filtered.
         cancellationToken.ThrowIfCancellationRequested();
         var phaseRows = rows.Where(x => x.Phase == phaseInfo.Phase).ToList();
         if (phaseRows.Count > 0)
         {
            graphData.Series.Add(CreateSerie(phaseInfo.Phase, serieIndex, false, phaseRows, getValue, xRange, yRange));
         }
         serieIndex++;
      }

      SetRanges(graphData, xRange, yRange);
      return graphData;
   }

   private static GraphData CreateGraph(string title, string graphType, string yLabel)
   {
      var graphData = new GraphData { Title = title, GraphType = graphType };
      graphData.XAxis.Label = "Frequency [Hz]";
      graphData.XAxis.ValueType = AxisValueType.Float;
      graphData.YAxis.Label = yLabel;
      graphData.YAxis.ValueType = AxisValueType.Float;
      return graphData;
   }

   /// <summary>
   /// A result without a value leaves a gap in the serie.
   /// </summary>
   private static GraphSerie CreateSerie<T>(string label, int colorIndex, bool useYAxis2, IEnumerable<T> results, Func<T, double?> getValue, AxisRange xRange, AxisRange yRange) where T : FrslResult
   {
      var serie = new GraphSerie(label, GraphColors.GetPaletteColor(colorIndex), useYAxis2, SerieType.Line, SerieMarker.Circle);
      foreach (var result in results)
      {
         // Every result adds a point and widens the X range; only a present, non-NaN value sets Y
         // and widens the Y range.
         var point = new GraphPoint((float)result.TestFrequency);
         xRange.UpdateMinMax(point.X);
         var value = getValue(result);
         if (value.HasValue && !double.IsNaN(value.Value))
         {
            point.Y = (float)value.Value;
            yRange.UpdateMinMax(point.Y.Value);
         }
         serie.Points.Add(point);
      }
      return serie;
   }

   private static void SetRanges(GraphData graphData, AxisRange xRange, AxisRange yRange)
   {
      graphData.XAxis.Range = xRange.GetOptimalAxisRange();
      graphData.XAxis.FullRange = xRange.GetFullAxisRange();
      graphData.YAxis.Range = yRange.GetOptimalAxisRange();
      graphData.YAxis.FullRange = yRange.GetFullAxisRange();
   }
}
