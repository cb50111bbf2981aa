/*
 * Holds a turns-ratio measurement as report data. Settings and every result value are stored as
 * already-formatted strings, so the report only places text. Graphs and connection information are
 * carried next to the results.
 */
using System.Collections.Generic;
using Peldetix.Common;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Graphs;

namespace Peldetix.MeasurementMethod.TurnsRatioPst.Report
{
    public class ReportTrpsMeasurement : ReportMeasurement, IReportTurnsRatioMeasurement
    {
        /// <summary>
        /// Implements the interface member explicitly by returning the object itself.
        /// </summary>
        ReportMeasurement IReportTurnsRatioMeasurement.Measurement => this;

        /// <summary>
        /// The kind is the enum member's name, so renaming that member changes this string.
        /// </summary>
        public override string Kind { get; } = MeasurementKind.TurnsRatioPst.ToString();

        public override string MethodShortName { get; } = "TRPS";

        /// <summary>
        /// Collections and nested objects start non-null, so a new report has empty lists rather
        /// than missing ones.
        /// </summary>
        public ReportTrpsSettings Settings { get; set; } = new();

        public string PhaseShifting { get; set; } = string.Empty;

        public List<DoubleConnectionInfo> ConnectionInfos { get; set; } = new();

        public List<ReportTrpsResult> ReportResults { get; set; } = new();

        public List<Graph> Graphs { get; set; } = new();
    }

    public class ReportTrpsSettings
    {
        public string Voltage { get; set; } = string.Empty;

        public string MaxError { get; set; } = string.Empty;
    }

    public class ReportTrpsResult
    {
        /// <summary>
        /// Nullable, so a result may have no recorded time.
        /// </summary>
        public System.DateTimeOffset? Timestamp { get; set; }

        public string HSideTapLabel { get; set; } = string.Empty;

        public string XSideTapLabel { get; set; } = string.Empty;

        public string Phase { get; set; } = string.Empty;

        public string U1 { get; set; } = string.Empty;

        public string U2 { get; set; } = string.Empty;

        public string RatedVoltageRatio { get; set; } = string.Empty;

        public string ITest { get; set; } = string.Empty;

        public string VoltageRatio { get; set; } = string.Empty;

        public string Angle { get; set; } = string.Empty;

        public string Error { get; set; } = string.Empty;

        /// <summary>
        /// Pass or fail kept as display text rather than a boolean.
        /// </summary>
        public string TestPassed { get; set; } = string.Empty;
    }
}
