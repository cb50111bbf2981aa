/*
 * Holds the dynamic resistance measurement settings and one row per phase and transition as text
 * that is ready to print in a report. Every text property starts as an empty string, so an unset
 * value reads as blank and never as null. The row timestamp is the only value kept typed, so a
 * missing time shows as null.
 */
namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Report;

/// <summary>
/// The DRM settings as report text.
/// </summary>
public class ReportDrmSettings
{
    /// <summary>
    /// Each setting is kept as text rather than as a number or flag, so this class never converts
    /// or formats anything itself.
    /// </summary>
    public string TapChangerUsed { get; set; } = string.Empty;
    public string ConnectionName { get; set; } = string.Empty;
    public string TestCurrent { get; set; } = string.Empty;
    public string DynamicTriggerLevel { get; set; } = string.Empty;
    public string DynamicAutoShortcircuit { get; set; } = string.Empty;
    public string TcMeasureMotorCurrent { get; set; } = string.Empty;
    public string TcFrequency { get; set; } = string.Empty;
    public string TcCurrentRange { get; set; } = string.Empty;
}

/// <summary>
/// One report row per phase and transition, every value already formatted; empty strings stand for
/// missing values.
/// </summary>
public class ReportDrmResult
{
    /// <summary>
    /// The timestamp is not text like the other properties, so null rather than an empty string
    /// marks a row without a time.
    /// </summary>
    public DateTimeOffset? Timestamp { get; set; }
    public string FromTapLabel { get; set; } = string.Empty;
    public string ToTapLabel { get; set; } = string.Empty;
    public string Phase { get; set; } = string.Empty;
    public string DrmTotalTimeMs { get; set; } = string.Empty;
    public string DrmCurrentDrop { get; set; } = string.Empty;
    public string DrmSlope { get; set; } = string.Empty;
    public string DrmSlopePercentagePerMs { get; set; } = string.Empty;
    public string DrmITest { get; set; } = string.Empty;
    public string MotorTotalTime { get; set; } = string.Empty;
    public string MotorInrushCurrent { get; set; } = string.Empty;
    public string MotorMciAcycle { get; set; } = string.Empty;
    public string MotorMciAsec { get; set; } = string.Empty;
    public string MotorDrmDelayTime { get; set; } = string.Empty;
}
