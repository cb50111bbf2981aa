using Peldetix.Measurement.DbModels;
using System.Collections.Generic;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Graphs;


namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Report;

/// <summary>
/// Dynamische Widerstandsmessung Report-Objekt
/// </summary>
public class ReportDrmMeasurement : ReportMeasurement
{
    /// <inheritdoc />
    public override string Kind { get; } = MeasurementKind.DynamicResistanceMeasurement.ToString();

    /// <inheritdoc />
    public override string MethodShortName { get; } = "DRM";

    /// <summary>
    /// Dynamische Widerstandsmessung Einstellungen im Reporting-Objekt
    /// </summary>
    public ReportDrmSettings Settings { get; set; } = new ReportDrmSettings();

    /// <summary>
    /// Anschlusssaufbau im Reporting-Objekt
    /// </summary>
    public List<SingleConnectionInfo> ConnectionInfos { get; set; } = [];

    /// <summary>
    /// Liste der Result-Wertetupel im Reporting-Objekt
    /// </summary>
    public List<ReportDrmResult> ReportResults { get; set; } = [];

    /// <summary>
    /// Liste der Graphen im Reporting-Objekt
    /// </summary>
    public List<Graph> Graphs { get; set; } = [];
}
