using System.Collections.Generic;
using Peldetix.Common;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Graphs;

namespace Peldetix.MeasurementMethod.TurnsRatio.Report
{
    /// <summary>
    /// Report data for one TR measurement; values are kept as already formatted strings, and
    /// empty strings stand for missing values.
    /// </summary>
    public class ReportTrMeasurement : ReportMeasurement, IReportTurnsRatioMeasurement
    {
        ReportMeasurement IReportTurnsRatioMeasurement.Measurement => this;

        public override string Kind { get; } = MeasurementKind.TrRatio.ToString();

        public override string MethodShortName { get; } = "TR";

        public ReportTrpsSettings Settings { get; set; } = new();

        public string PhaseShifting { get; set; } = string.Empty;

        public List<DoubleConnectionInfo> ConnectionInfos { get; set; } = new();

        public List<ReportTrpsResult> ReportResults { get; set; } = new();

        public List<Graph> Graphs { get; set; } = new();
    }
}
