namespace Peldetix.MeasurementMethod.Report;

/// <summary>
/// Base class of all measurements that can be printed 
/// </summary>
public abstract class ReportMeasurement
{
    public ReportWindingInfo HSideWindingInfo { get; set; } = new();
    public ReportWindingInfo XSideWindingInfo { get; set; } = new();

    /// <summary>
    /// Title of this measurement
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Used in a short version of the report, eg. with -mb 
    /// </summary>
    public abstract string MethodShortName { get; }

    /// <summary>
    /// The method kind of this print mask (for message box titles)
    /// </summary>
    public abstract string Kind { get; }
    
    public int TestCount { get; set; }

    public string LastTestTime { get; set; } = string.Empty;
}
