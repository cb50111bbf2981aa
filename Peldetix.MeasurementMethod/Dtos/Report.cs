/*
 * Parameter shapes for report printing. Single and multiple reports share the nameplate and
 * inspection sections; one carries a single measurement section and the other carries a list of
 * them. Each section is created eagerly with standard print choices, so nothing starts null except
 * PrintGraphs.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.Dtos;

public class SingleReportParametersDto
{
    public ReportNameplateParameters NameplateParameters { get; set; } = new();
    public ReportInspectionParameters InspectionParameters { get; set; } = new();
    public ReportMeasurementParameters MeasurementParameters { get; set; } = new();
}

public class MultipleReportParametersDto
{
    public ReportNameplateParameters NameplateParameters { get; set; } = new();
    public ReportInspectionParameters InspectionParameters { get; set; } = new();
    public List<ReportMeasurementParameters> Measurements { get; set; } = new();
}

public class ReportNameplateParameters
{
    public string TestObjectId { get; set; } = string.Empty;
    public PrintingLogo PrintLogo { get; set; } = PrintingLogo.Standard;
    public PrintingTransformerHeader PrintTestObjectHeader { get; set; } = PrintingTransformerHeader.Full;
}

public class ReportInspectionParameters
{
    public string InspectionId { get; set; } = string.Empty;
    public PrintingInspectionHeader PrintInspectionHeader { get; set; } = PrintingInspectionHeader.Normal;
}

public class ReportMeasurementParameters
{
    /// <summary>
    /// Together with MeasurementMethodIndex, this locates the measurement being reported within the
    /// test plans.
    /// </summary>
    public int TestPlanIndex { get; set; }
    public int MeasurementMethodIndex { get; set; }
    public ParametersDictionary Parameters { get; set; } = new();
    public PrintingResults PrintResults { get; set; } = PrintingResults.Normal;
    public PrintingSkipEmptyResults PrintEmptyResults { get; set; }
    /// <summary>
    /// Defaults to null rather than an empty list, so "not given" stays distinguishable from "no
    /// graphs".
    /// </summary>
    public List<string>? PrintGraphs { get; set; } = null;
}
