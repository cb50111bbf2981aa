namespace Peldetix.Service.Report.Data;

/// <summary>
/// Nameplate of the test object as shown in the report. Values are kept as already formatted
/// strings, and empty strings stand for missing values, as in the report measurements.
/// </summary>
public class ReportTestObject
{
    public string Name { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Configuration { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string YearBuilt { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;
    public string PhaseCount { get; set; } = string.Empty;
    public string MaxRatedPower { get; set; } = string.Empty;
    public string ReferenceTemperature { get; set; } = string.Empty;

    /// <summary>
    /// One entry per enabled winding, H side first.
    /// </summary>
    public List<ReportTestObjectWinding> Windings { get; set; } = [];
}

public class ReportTestObjectWinding
{
    public string Name { get; set; } = string.Empty;
    public string WindingType { get; set; } = string.Empty;
    public string VectorGroup { get; set; } = string.Empty;
    public string PhaseShiftAngle { get; set; } = string.Empty;
    public string RatedVoltage { get; set; } = string.Empty;
    public string TapCount { get; set; } = string.Empty;
}
