/*
 * Key figures of the DRM curve of one transition: duration up to the current minimum, current drop
 * as a fraction of the test current, slope in A/s, the test current and the recording times.
 */
namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;

public class SummaryDrm
{
    public SummaryDrm() { }

    public SummaryDrm(SummaryDrm other)
    {
        DrmTotalTime = other.DrmTotalTime;
        DrmCurrentDrop = other.DrmCurrentDrop;
        DrmSlope = other.DrmSlope;
        DrmITest = other.DrmITest;
        DrmTotalRecordingTime = other.DrmTotalRecordingTime;
        DrmTotalSlowRecordingTime = other.DrmTotalSlowRecordingTime;
    }

    public double? DrmTotalTime { get; set; }
    public double? DrmCurrentDrop { get; set; }
    public double? DrmSlope { get; set; }
    public double? DrmITest { get; set; }
    public double? DrmTotalRecordingTime { get; set; }
    public double? DrmTotalSlowRecordingTime { get; set; }

    /// <summary>
    /// The slope relative to the test current per millisecond (0.01 = 1 %/ms); null without a slope
    /// or a test current.
    /// </summary>
    public double? DrmSlopePercentagePerMs =>
        DrmSlope is double slope && DrmITest is double iTest && iTest != 0 ? slope / iTest / 1000.0 : null;
}
