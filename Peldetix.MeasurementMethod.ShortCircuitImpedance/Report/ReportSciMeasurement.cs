using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;

namespace Peldetix.MeasurementMethod.ShortCircuitImpedance.Report;

/// <summary>
/// Report data for one short-circuit impedance measurement; values are kept as already formatted
/// strings, and empty strings stand for missing values.
/// </summary>
public class ReportSciMeasurement : ReportMeasurement
{
    public override string Kind { get; } = MeasurementKind.SciShortCircuitImpedance.ToString();

    public override string MethodShortName { get; } = "SCI";

    public ReportSciSettings Settings { get; set; } = new();

    public List<SingleConnectionInfo> ConnectionInfos { get; set; } = new();

    public List<ReportSciResult> Results { get; set; } = new();
}

public class ReportSciSettings
{
    public string TestVoltage { get; set; } = string.Empty;

    public string TestFrequency { get; set; } = string.Empty;
}

/// <summary>
/// One report row per tap pair and phase.
/// </summary>
public class ReportSciResult
{
    public DateTimeOffset? Timestamp { get; set; }

    public string HSideTapLabel { get; set; } = string.Empty;

    public string XSideTapLabel { get; set; } = string.Empty;

    public string Phase { get; set; } = string.Empty;

    public string Voltage { get; set; } = string.Empty;

    public string ITest { get; set; } = string.Empty;

    public string Frequency { get; set; } = string.Empty;

    public string Impedance { get; set; } = string.Empty;

    public string AcResistance { get; set; } = string.Empty;

    public string LeakageReactance { get; set; } = string.Empty;

    public string LeakageInductance { get; set; } = string.Empty;

    public string RelativeImpedance { get; set; } = string.Empty;
}
