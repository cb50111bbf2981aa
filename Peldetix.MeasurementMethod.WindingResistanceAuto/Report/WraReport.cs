/*
 * Builds the report model of the auto-transformer winding resistance test from the result
 * provider's current results. It reads the test current from the settings and the formatted
 * reference temperature, and lets the base fill the fields common to all measurements. Each group
 * of readings, one per measured pair of winding parts, becomes a block. The block's rows come from
 * the provider's table enumeration, so the report shows the same tap and phase rows, terminals and
 * corrected resistances as the table view. All numbers are turned into strings here.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.WindingResistanceAuto.Report
{
    /// <summary>
    /// Report model for one auto-transformer winding resistance measurement; values are
    /// preformatted strings.
    /// </summary>
    public class ReportWraMeasurement : ReportMeasurement
    {
        public override string Kind { get; } = MeasurementKind.WRA.ToString();
        public override string MethodShortName { get; } = "WRA";
        public string TestCurrent { get; set; } = string.Empty;
        public string ReferenceTemperature { get; set; } = string.Empty;
        /// <summary>
        /// One entry per measured pair of winding parts, in the order the results dictionary yields
        /// its values.
        /// </summary>
        public List<ReportWraResults> MeasureResults { get; set; } = new();
    }

    public class ReportWraResults
    {
        public string Name { get; set; } = string.Empty;
        public string WindingPart1 { get; set; } = string.Empty;
        public string WindingPart2 { get; set; } = string.Empty;
        public List<ReportWraResult> Results { get; set; } = new();
    }

    public class ReportWraResult
    {
        public DateTimeOffset? Timestamp { get; set; }
        public string TapLabel { get; set; } = string.Empty;
        public string Phase { get; set; } = string.Empty;
        public string EnergizedTerminals { get; set; } = string.Empty;
        public string MeasuredPart1Terminals { get; set; } = string.Empty;
        public string ActualResistancePart1 { get; set; } = string.Empty;
        public string CorrectedResistancePart1 { get; set; } = string.Empty;
        public string MeasuredPart2Terminals { get; set; } = string.Empty;
        public string ActualResistancePart2 { get; set; } = string.Empty;
        public string CorrectedResistancePart2 { get; set; } = string.Empty;
        public string AverageTemperature { get; set; } = string.Empty;
    }

    internal class WraReport : MeasurementReportBase
    {
        private readonly WraResultProvider _resultProvider;

        public WraReport(WraResultProvider resultProvider, ReportWindingInfo[] windingInfos) : base(resultProvider, windingInfos)
        {
            // Kept as the concrete provider type as well, because the report needs its
            // WRA-specific members: the method settings, the formatted reference temperature and
            // the table enumeration.
            _resultProvider = resultProvider ?? throw new ArgumentNullException(nameof(resultProvider));
        }

        /// <summary>
        /// skipEmptyResults leaves out taps and phases without a stored reading. This report does
        /// not use onlyGraphs or parameters.
        /// </summary>
        public override ReportMeasurement CreateReportMeasurements(bool skipEmptyResults, IList<string>? onlyGraphs, ParametersDictionary? parameters)
        {
            ReportWraMeasurement reportMeasurement = new()
            {
                TestCurrent = FormatHelpers.DoubleToString(_resultProvider.MeasurementMethod.Settings.TestCurrent),
                ReferenceTemperature = _resultProvider.GetFormattedReferenceTemperature() ?? string.Empty
            };
            FillBaseReportMeasurement(reportMeasurement);

            foreach (var results in _resultProvider.ActualResult.MeasureResults.Values)
            {
                var reportResults = new ReportWraResults
                {
                    Name = results.Name,
                    WindingPart1 = results.WindingPart1.ToString(),
                    WindingPart2 = results.WindingPart2.ToString()
                };

                // Rows run tap by tap, with all phases of a tap together, and already carry
                // terminals and corrected resistances set by the provider.
                foreach (var row in _resultProvider.EnumerateResults(results, skipEmptyResults))
                {
                    // AverageTemperature is the temperature the device calculated for the reading,
                    // which is the same value the corrected resistances were based on.
                    reportResults.Results.Add(new ReportWraResult
                    {
                        Timestamp = row.Timestamp,
                        TapLabel = row.TapLabel,
                        Phase = row.Phase,
                        EnergizedTerminals = row.EnergizedTerminals,
                        MeasuredPart1Terminals = row.MeasuredPart1Terminals,
                        ActualResistancePart1 = FormatHelpers.DoubleToString(row.ActualResistancePart1),
                        CorrectedResistancePart1 = FormatHelpers.DoubleToString(row.CorrectedResistancePart1),
                        MeasuredPart2Terminals = row.MeasuredPart2Terminals,
                        ActualResistancePart2 = FormatHelpers.DoubleToString(row.ActualResistancePart2),
                        CorrectedResistancePart2 = FormatHelpers.DoubleToString(row.CorrectedResistancePart2),
                        AverageTemperature = FormatHelpers.TemperatureToString(row.CalculatedTemperature)
                    });
                }

                // A group is added even when skipping leaves it with no rows.
                reportMeasurement.MeasureResults.Add(reportResults);
            }

            return reportMeasurement;
        }
    }
}
