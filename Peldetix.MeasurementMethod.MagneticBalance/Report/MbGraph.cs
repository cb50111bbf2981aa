/*
 * Builds the bar graph data for magnetic balance results, either for on-screen views and reports
 * or for thermal printing. Both public entry points call CreateGraphData, and the flag changes
 * only the x-axis labels and the series colours. The relative voltages of six phase combinations
 * are read from the provider's ActualResult and grouped into three two-bar series. Each series
 * gets a flat limit line drawn at the average of its two bars.
 */
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.MeasurementMethod.MagneticBalance.DbModels;

namespace Peldetix.MeasurementMethod.MagneticBalance.Report;

internal static class MbGraph
{
    public static GraphData CreateReportGraphData(MbResultProvider resultProvider)
    {
        return CreateGraphData(resultProvider, forThermalPrint: false);
    }

    public static GraphData CreatePrintGraphData(MbResultProvider resultProvider)
    {
        return CreateGraphData(resultProvider, forThermalPrint: true);
    }

    public static GraphData CreateGraphData(MbResultProvider resultProvider, bool forThermalPrint)
    {
        MbResultsModel result = resultProvider.ActualResult;

        GraphData graphData = new GraphData
        {
            Title = $"Magnetic Balance ({resultProvider.Settings.Voltage}V @{resultProvider.Settings.Frequency}Hz)",
            GraphType = "MB-GraphMagneticBalance",
        };

        // X axis
        graphData.XAxis.Label = string.Empty;
        // The eight categories form three groups of two bars, with empty strings acting as spacer
        // slots between the groups.
        graphData.XAxis.ValueType = AxisValueType.Category;
        if (forThermalPrint)
        {
            // The thermal print labels show only the direction, without voltages.
            graphData.XAxis.Values = new List<string>
            {
                "B→A", "B→C", string.Empty, "A→B", "C→B", string.Empty, "A→C", "C→A",
            };
        }
        else
        {
            // Screen and report labels add the absolute voltage on a second line; a missing
            // voltage leaves that line empty.
            graphData.XAxis.Values = new List<string>
            {
                $"B → A\n{GetVoltageAbsolute("B.A")}",
                $"B → C\n{GetVoltageAbsolute("B.C")}",
                string.Empty,
                $"A → B\n{GetVoltageAbsolute("A.B")}",
                $"C → B\n{GetVoltageAbsolute("C.B")}",
                string.Empty,
                $"A → C\n{GetVoltageAbsolute("A.C")}",
                $"C → A\n{GetVoltageAbsolute("C.A")}",
            };
        }
        // Both ranges are derived from the label count, which is eight in either branch.
        graphData.XAxis.Range = AxisRange.GetPaddedCategoryAxisRange(graphData.XAxis.Values.Count);
        graphData.XAxis.FullRange = AxisRange.GetFullCategoryAxisRange(graphData.XAxis.Values.Count);

        // Y axis
        graphData.YAxis.Label = string.Empty;
        // The Y range is fixed at 0 to 1 and is not scaled to the data, so values outside it fall
        // off the plot.
        graphData.YAxis.Range = AxisRange.GetFixAxisRange(0f, 1f);
        graphData.YAxis.FullRange = graphData.YAxis.Range;
        graphData.YAxis.ValueType = AxisValueType.Percent;
        graphData.YAxis.ValueFormatter = (double yValue) => DrabeDexFormatter.Fmt_MB_P1.Format(yValue, "vu");

        // ----- local functions -----

        float GetVoltageRelative(string phaseCombination)
        {
            // A null VoltageRelative becomes NaN, so that bar and any average that uses it carry
            // no value.
            return (float)(result.GetResult(phaseCombination).VoltageRelative
                ?? float.NaN);
        }

        string GetVoltageAbsolute(string phaseCombination)
        {
            return FormatHelpers.FormatOrEmpty(
                result.GetResult(phaseCombination).Voltage,
                (double value) => MbFormatHelpers.FormatterVoltage.Format(value, "vpu").Trim());
        }

        // For example, 0.9 and 0.7 give 0.8; if either input is NaN the result is NaN.
        static float GetAverage(float value1, float value2)
        {
            return (value1 + value2) * 0.5f;
        }

        // ----- local functions -----

        float VuAB = GetVoltageRelative("A.B");
        float VuAC = GetVoltageRelative("A.C");

        float VuBA = GetVoltageRelative("B.A");
        float VuBC = GetVoltageRelative("B.C");

        float VuCA = GetVoltageRelative("C.A");
        float VuCB = GetVoltageRelative("C.B");

        // The thermal print uses fixed hex colours; other output takes the first three shared
        // phase bar colours.
        string serieColorA = forThermalPrint ? "#0000FF" : GraphColors.PhaseBarColors[0];
        string serieColorB = forThermalPrint ? "#FF0000" : GraphColors.PhaseBarColors[1];
        string serieColorC = forThermalPrint ? "#008000" : GraphColors.PhaseBarColors[2];

        GraphSerie serieA = new GraphSerie(string.Empty, serieColorA, false, SerieType.Bar);
        // Series A holds the two combinations measured from B, labelled B→A and B→C; series B and
        // series C follow the same pattern for their groups.
        serieA.Points.Add(new GraphPoint(0, VuBA)); // [0]
        serieA.Points.Add(new GraphPoint(1, VuBC)); // [1]
        graphData.Series.Add(serieA);

        GraphSerie serieB = new GraphSerie(string.Empty, serieColorB, false, SerieType.Bar);
        serieB.Points.Add(new GraphPoint(0, VuAB)); // [3]
        serieB.Points.Add(new GraphPoint(1, VuCB)); // [4]
        graphData.Series.Add(serieB);

        GraphSerie serieC = new GraphSerie(string.Empty, serieColorC, false, SerieType.Bar);
        serieC.Points.Add(new GraphPoint(0, VuAC)); // [6]
        serieC.Points.Add(new GraphPoint(1, VuCA)); // [7]
        graphData.Series.Add(serieC);

        // Each average pairs the same two combinations as one bar series, and so belongs to that
        // series.
        float AverageBA_BC = GetAverage(VuBA, VuBC);
        float AverageAB_CB = GetAverage(VuAB, VuCB);
        float AverageCA_AC = GetAverage(VuCA, VuAC);

        // Each limit is a horizontal line at its pair's average, drawn in that series' colour and
        // added to Limits rather than Series.
        GraphSerie serieLimit01 = new GraphSerie("Limit 1", serieColorA, false, SerieType.Line);
        serieLimit01.Points.Add(new GraphPoint(0, AverageBA_BC));
        serieLimit01.Points.Add(new GraphPoint(1, AverageBA_BC));
        graphData.Limits.Add(serieLimit01);

        GraphSerie serieLimit02 = new GraphSerie("Limit 2", serieColorB, false, SerieType.Line);
        serieLimit02.Points.Add(new GraphPoint(0, AverageAB_CB));
        serieLimit02.Points.Add(new GraphPoint(1, AverageAB_CB));
        graphData.Limits.Add(serieLimit02);

        GraphSerie serieLimit03 = new GraphSerie("Limit 3", serieColorC, false, SerieType.Line);
        serieLimit03.Points.Add(new GraphPoint(0, AverageCA_AC));
        serieLimit03.Points.Add(new GraphPoint(1, AverageCA_AC));
        graphData.Limits.Add(serieLimit03);

        return graphData;
    }
}
