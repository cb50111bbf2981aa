/*
 * Builds the report model of the test from the result provider's table rows. For each winding pair
 * among the provider's current alternatives, the rows from EnumerateResults become report rows
 * whose numbers are formatted to strings, while the timestamp and the pass flag keep their types.
 * The measurement also carries the formatted reference temperature and the base fields set by
 * FillBaseReportMeasurement. A pair whose enumeration yields no rows is left out of the report.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.WindingResistancePst.Report
{
    /// <summary>
    /// Report model for one phase-shifting transformer winding resistance measurement; values are
    /// preformatted strings.
    /// </summary>
    public class ReportWrpsMeasurement : ReportMeasurement
    {
        public override string Kind { get; } = MeasurementKind.WrpsResistance.ToString();
        public override string MethodShortName { get; } = "WRPS";
        public string ReferenceTemperature { get; set; } = string.Empty;
        public List<ReportWrpsResults> PairResults { get; set; } = new();
    }

    public class ReportWrpsResults
    {
        public string Connection { get; set; } = string.Empty;
        public List<ReportWrpsResult> Results { get; set; } = new();
    }

    public class ReportWrpsResult
    {
        public DateTimeOffset? Timestamp { get; set; }
        public string TapLabel { get; set; } = string.Empty;
        public string Phase { get; set; } = string.Empty;
        public string Connection { get; set; } = string.Empty;
        public string ActualResistance { get; set; } = string.Empty;
        public string CorrectedResistance { get; set; } = string.Empty;
        public string AverageTemperature { get; set; } = string.Empty;
        public string ActualPhDeviation { get; set; } = string.Empty;
        public bool? ActualPhDeviationPassed { get; set; }
    }

    /// <summary>
    /// Created by WrpsResultProvider.GetMeasurementReportCreator with the provider itself; the
    /// provider is also kept with its own type so its pair-specific methods can be called.
    /// </summary>
    internal class WrpsReport : MeasurementReportBase
    {
        private readonly WrpsResultProvider _resultProvider;

        public WrpsReport(WrpsResultProvider resultProvider, ReportWindingInfo[] windingInfos) : base(resultProvider, windingInfos)
        {
            _resultProvider = resultProvider ?? throw new ArgumentNullException(nameof(resultProvider));
        }

        public override ReportMeasurement CreateReportMeasurements(bool skipEmptyResults, IList<string>? onlyGraphs, ParametersDictionary? parameters)
        {
            // A missing formatted reference temperature becomes an empty string.
            ReportWrpsMeasurement reportMeasurement = new()
            {
                ReferenceTemperature = _resultProvider.GetFormattedReferenceTemperature() ?? string.Empty
            };
            FillBaseReportMeasurement(reportMeasurement);

            foreach (var connection in _resultProvider.ConnectionAlternatives)
            {
                var pair = new ReportWrpsResults { Connection = connection.ToString() };
                // With skipEmptyResults, taps without any timestamped reading are dropped; without
                // it each tap and phase of the pair yields a row, measured or not.
                foreach (var row in _resultProvider.EnumerateResults(connection, skipEmptyResults))
                {
                    pair.Results.Add(new ReportWrpsResult
                    {
                        Timestamp = row.Timestamp,
                        TapLabel = row.TapLabel,
                        Phase = row.Phase,
                        Connection = row.Connection,
                        ActualResistance = FormatHelpers.DoubleToString(row.ActualResistance),
                        CorrectedResistance = FormatHelpers.DoubleToString(row.CorrectedResistance),
                        AverageTemperature = FormatHelpers.TemperatureToString(row.CalculatedTemperature),
                        ActualPhDeviation = FormatHelpers.PercentToString(row.ActualPhDeviation),
                        ActualPhDeviationPassed = row.ActualPhDeviationPassed
                    });
                }

                // Example: with skipEmptyResults and no reading stored for PST_RX_PP, the
                // enumeration yields nothing and that pair gets no section in the report.
                if (pair.Results.Count > 0)
                {
                    reportMeasurement.PairResults.Add(pair);
                }
            }

            return reportMeasurement;
        }
    }
}
