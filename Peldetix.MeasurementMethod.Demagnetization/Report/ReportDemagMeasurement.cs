/*
 * Report data for a demagnetization measurement. It reports kind Demagnetization with short name
 * DM, and hides the base Settings, Results and Graphs with demagnetization-typed properties. The
 * settings and results are plain strings, already formatted by DemagReport. They default to empty
 * strings, so unfilled fields are never null.
 */
using Peldetix.MeasurementMethod.Report;
using Peldetix.Measurement.DbModels;
using Peldetix.Service.Graphs;
using System.Collections.Generic;

namespace Peldetix.MeasurementMethod.Demagnetization.Report
{
    public class ReportDemagMeasurement : ReportMeasurement
    {
        public override string Kind { get; } = MeasurementKind.Demagnetization.ToString();
        public override string MethodShortName { get; } = "DM";
        public new ReportDemagSettings Settings { get; set; } = new();
        public new ReportDemagResults Results { get; set; } = new();
        public new List<Graph> Graphs { get; set; } = new();  // set type because new System.Text.Json properties serialization
    }

    public class ReportDemagSettings
    {
        public string StartCurrent { get; set; } = string.Empty;
        public string Steps { get; set; } = string.Empty;
    }

    public class ReportDemagResults
    {
        public string Phase { get; set; } = string.Empty;
        public string Connection { get; set; } = string.Empty;
        public string MaximalFlux { get; set; } = string.Empty;
        public string MaximalRemanentFlux { get; set; } = string.Empty;
        public string InitialRemanentFlux { get; set; } = string.Empty;
        public string FinalRemanentFlux { get; set; } = string.Empty;
    }
}
