namespace Peldetix.MeasurementMethod.Report;

/// <summary>
/// Winding information for the report
/// </summary>
public class ReportWindingInfo
{
    /// <summary>
    /// index = 0 oder 1 (0 = H - Wire; 1 = X - Wire)
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// Type of the Winding, e.g. UST 223
    /// </summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// Common Temperature coefficient for all winding types (only used for comparisons)
    /// </summary>
    public string TemperatureCoefficient { get; set; } = string.Empty;

    public string NameLong { get; set; } = string.Empty;
    public string NameShort { get; set; } = string.Empty;

    public byte[] SvgSymbol { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// The number of Taps
    /// </summary>
    public string TapCount { get; set; } = string.Empty;

    /// <summary>
    /// The type of the Tap-changer that is used,
    /// This property is empty, if the group has no tap-changer
    /// </summary>
    public string TapchangerType { get; set; } = string.Empty;

    /// <summary>
    /// The phase shift angle
    /// </summary>
    public string PhaseShiftAngle { get; set; } = string.Empty;
}
