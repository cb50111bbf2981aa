using System.Collections.Generic;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Graphs;

namespace Peldetix.MeasurementMethod.MagneticBalance.Report;

/// <summary>
/// Report data for one magnetic balance measurement; values are kept as formatted strings, empty
/// strings stand for missing values.
/// </summary>
public class ReportMbMeasurement : ReportMeasurement
{
    public override string Kind { get; } = MeasurementKind.MB.ToString();

    public override string MethodShortName { get; } = "MB";

    public ReportMbSettings Settings { get; set; } = new();

    /// <summary>
    /// Whether the report shows the table of absolute voltages beside the relative one.
    /// </summary>
    public bool AddAbsoluteVoltageTable { get; set; } = true;

    public string TCI { get; set; } = string.Empty;

    /// <summary>
    /// The imbalance in percent.
    /// </summary>
    public double TCIValue { get; set; }

    public List<SingleConnectionInfo> ConnectionInfos { get; set; } = new();

    public List<ReportMbResult> ReportResults { get; set; } = new();

    public List<Graph> Graphs { get; set; } = new();
}

public class ReportMbSettings
{
    public string Voltage { get; set; } = string.Empty;

    public string Frequency { get; set; } = string.Empty;
}

/// <summary>
/// One row per injected phase: the relative and absolute voltages on phases A, B and C.
/// </summary>
public class ReportMbResult
{
    public System.DateTimeOffset? Timestamp { get; set; }
    public string Phase { get; set; } = string.Empty;
    public string ITest { get; set; } = string.Empty;
    public string VoltagesRelativeA { get; set; } = string.Empty;
    public string VoltagesRelativeB { get; set; } = string.Empty;
    public string VoltagesRelativeC { get; set; } = string.Empty;
    public string VoltageA { get; set; } = string.Empty;
    public string VoltageB { get; set; } = string.Empty;
    public string VoltageC { get; set; } = string.Empty;
}
