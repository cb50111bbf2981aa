/*
 * Report models for an FRSL measurement. The measurement holds preformatted settings, the
 * temperature coefficient, connection infos, result rows and graphs, and every measured value is
 * stored as a ready-to-print string.
 */
using System;
using System.Collections.Generic;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Graphs;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Report;

public class ReportFrslMeasurement : ReportMeasurement
{
	/// <summary>
	/// The kind string comes from the enum member name, so renaming the member changes this value.
	/// </summary>
	public override string Kind { get; } = MeasurementKind.FRSL.ToString();

	public override string MethodShortName { get; } = "FRSL";

	public ReportFrslSettings Settings { get; set; } = new ReportFrslSettings();

	public string TemperatureCoefficient { get; set; } = string.Empty;

	public List<SingleConnectionInfo> ConnectionInfos { get; set; } = new List<SingleConnectionInfo>();

	public List<ReportFrslResult> Results { get; set; } = new List<ReportFrslResult>();

	public List<Graph> Graphs { get; set; } = new List<Graph>();
}
/// <summary>
/// Settings already formatted as text, such as the frequency list joined into one string.
/// </summary>
public class ReportFrslSettings
{
	public string TestVoltage { get; set; } = string.Empty;

	public string TestFrequencies { get; set; } = string.Empty;

	public string EnabledTemperatureProbes { get; set; } = string.Empty;
}
/// <summary>
/// One formatted result row that mirrors the numeric row fields. An empty string, not null, marks a
/// value that is not available.
/// </summary>
public class ReportFrslResult
{
	public DateTimeOffset? Timestamp { get; set; }

	public string HSideTapLabel { get; set; } = string.Empty;

	public string HSideRatedVoltage { get; set; } = string.Empty;

	public string XSideTapLabel { get; set; } = string.Empty;

	public string XSideRatedVoltage { get; set; } = string.Empty;

	public string Phase { get; set; } = string.Empty;

	public string TestFrequency { get; set; } = string.Empty;

	public string ITest { get; set; } = string.Empty;

	public string TestVoltage { get; set; } = string.Empty;

	public string Impedance { get; set; } = string.Empty;

	public string AcResistance { get; set; } = string.Empty;

	public string LeakageReactance { get; set; } = string.Empty;

	public string LeakageInductance { get; set; } = string.Empty;

	public string AverageTemperature { get; set; } = string.Empty;

	/// <summary>
	/// Five numbered probe readings and one external reading form a fixed set of columns.
	/// </summary>
	public string Temperature1 { get; set; } = string.Empty;

	public string Temperature2 { get; set; } = string.Empty;

	public string Temperature3 { get; set; } = string.Empty;

	public string Temperature4 { get; set; } = string.Empty;

	public string Temperature5 { get; set; } = string.Empty;

	public string TemperatureExternal { get; set; } = string.Empty;

	/// <summary>
	/// The corrected values are separate strings so a report can show them beside the measured
	/// ones.
	/// </summary>
	public string CorrectedImpedance { get; set; } = string.Empty;

	public string CorrectedAcResistance { get; set; } = string.Empty;
}
