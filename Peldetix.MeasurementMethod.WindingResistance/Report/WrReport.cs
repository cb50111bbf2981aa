/*
 * Turns the stored winding resistance results into the report model. The method settings are added
 * as formatted strings, then each side gets a table of formatted rows and up to two graphs. Sides
 * come in the provider's order, and a side without rows adds neither a table nor graphs. A
 * measured graph is added when requested; a corrected graph also needs enabled temperatures.
 */
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.WindingResistance.DbModels;
using Peldetix.MeasurementMethod.WindingResistance.Dtos;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.WindingResistance.Report
{
    internal class WrReport : MeasurementReportBase
    {
        private readonly WrResultProvider _resultProvider;

        public WrReport(WrResultProvider resultProvider, ReportWindingInfo[] windingInfos) : base(resultProvider, windingInfos)
        {
            // The provider is kept with its concrete type because the settings, side results and
            // tap counts used below are read from it.
            _resultProvider = resultProvider ?? throw new ArgumentNullException(nameof(resultProvider));
        }

        /// <summary>
        /// skipEmptyResults is passed on to the provider's row enumeration, and onlyGraphs filters
        /// graphs by their WrConstants graph type names.
        /// </summary>
        public override ReportMeasurement CreateReportMeasurements(bool skipEmptyResults, IList<string>? onlyGraphs, ParametersDictionary? parameters)
        {
            // A null filter means all report graphs are included.
            List<string> activeGraphs = new(onlyGraphs ?? WrConstants.AllReportGraphs);
            WrMethodSettings settings = _resultProvider.MeasurementMethod.Settings;

            ReportWrMeasurement reportMeasurement = new();
            FillBaseReportMeasurement(reportMeasurement);

            reportMeasurement.Settings.HSideCurrent = FormatHelpers.DoubleToString(settings.HSideCurrent);
            reportMeasurement.Settings.XSideCurrent = FormatHelpers.DoubleToString(settings.XSideCurrent);
            reportMeasurement.Settings.StabilityCondition = settings.StabilityCondition;
            reportMeasurement.Settings.MaximumDeviation = FormatHelpers.PercentToString(settings.MaximumDeviation);
            // A missing reference temperature is written as an empty string, not null.
            reportMeasurement.Settings.ReferenceTemperature = _resultProvider.GetFormattedReferenceTemperature() ?? string.Empty;
            reportMeasurement.Settings.EnabledTemperatureProbes = TemperatureHelpers.FormatEnabledTemperatureProbes(settings.TemperatureSettings);

            foreach (WrResultsSide sideResults in _resultProvider.EnumerateAllSideResults())
            {
                var rows = _resultProvider.EnumerateResults(sideResults, skipEmptyResults).ToList();
                // A side whose enumeration yields no rows, for example when skipEmptyResults
                // filtered them all, is left out of the report entirely.
                if (rows.Count == 0)
                {
                    continue;
                }

                // The winding name and connection text are taken from the side's first row. Taps
                // are shown only when that side has more than one tap, so an X side with a single
                // tap hides them.
                ReportWrSideResults reportSide = new()
                {
                    Winding = FormatHelpers.WindingIndexToLongString(rows[0].WindingIndex),
                    Connection = rows[0].ConnectionText,
                    DisplayTaps = (sideResults.IsHSide ? _resultProvider.TransformerMethodInfo.HSideTapCount : _resultProvider.TransformerMethodInfo.XSideTapCount) > 1
                };

                foreach (WrTableRow row in rows)
                {
                    // Every numeric value is formatted to a string here; the pass flags stay
                    // booleans.
                    reportSide.Results.Add(new ReportWrResult
                    {
                        Timestamp = row.Timestamp,
                        TapLabel = row.TapLabel,
                        Phase = row.Phase,
                        Connection = row.Connection,
                        ITest = FormatHelpers.DoubleToString(row.ITest),
                        ActualResistance = FormatHelpers.DoubleToString(row.ActualResistance),
                        CorrectedResistance = FormatHelpers.DoubleToString(row.CorrectedResistance),
                        AverageTemperature = FormatHelpers.TemperatureToString(row.CalculatedTemperature),
                        ActualPhDeviation = FormatHelpers.PercentToString(row.ActualPhDeviation),
                        ActualPhDeviationPassed = row.ActualPhDeviationPassed,
                        CorrectedPhDeviation = FormatHelpers.PercentToString(row.CorrectedPhDeviation),
                        CorrectedPhDeviationPassed = row.CorrectedPhDeviationPassed
                    });
                }

                reportMeasurement.SideResults.Add(reportSide);

                if (activeGraphs.Contains(WrConstants.GraphMeasured))
                {
                    // Both graphs are built from the same side results, once with measured values
                    // (false) and once with corrected values (true).
                    reportMeasurement.Graphs.Add(GraphCreator.CreateStandardGraph(WrGraph.CreateGraphData(_resultProvider, sideResults, false)));
                }

                // Corrected resistances are plotted only when temperature probes are enabled, even
                // if the corrected graph was requested.
                if (activeGraphs.Contains(WrConstants.GraphCorrected) && _resultProvider.AreTemperaturesEnabled)
                {
                    reportMeasurement.Graphs.Add(GraphCreator.CreateStandardGraph(WrGraph.CreateGraphData(_resultProvider, sideResults, true)));
                }
            }

            return reportMeasurement;
        }
    }
}
