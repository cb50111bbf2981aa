/*
 * Table of one phase: one row per tap transition with the DRM and motor summaries of its result.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Dtos;

public class DrmTableDataDto : TableData
{
    /// <summary>
    /// Kind is set in the constructor, so every new table, including one created on
    /// deserialization, is tagged as a DRM table.
    /// </summary>
    public DrmTableDataDto()
    {
        Kind = MeasurementKind.DynamicResistanceMeasurement;
    }

    public string Phase { get; set; } = string.Empty;

    public int WindingIndex { get; set; }

    /// <summary>
    /// Rows starts as an empty list rather than null, so a phase without transitions still has a
    /// list to read.
    /// </summary>
    public List<DrmTableRow> Rows { get; set; } = new();
}

public class DrmTableRow
{
    public DrmTableRow() { }

    /// <summary>
    /// A row of a transition without result: only phase, taps and labels.
    /// </summary>
    public DrmTableRow(string phase, int fromTapIndex, string fromTapLabel, int toTapIndex, string toTapLabel)
    {
        Phase = phase;
        FromTapIndex = fromTapIndex;
        FromTapLabel = fromTapLabel;
        ToTapIndex = toTapIndex;
        ToTapLabel = toTapLabel;
    }

    /// <summary>
    /// Chains to the constructor above, so phase and tap indices come from the result and the
    /// labels from the caller, then copies the summary figures. SummaryDrm and SummaryMotor are
    /// read without a null check, so both must be set. The slope percentage is computed here: slope
    /// 500 A/s at 10 A gives 500 / 10 / 1000 = 0.05. It stays null without a slope, without a
    /// current, or at 0 A.
    /// </summary>
    public DrmTableRow(DrmResult result, string fromTapLabel, string toTapLabel)
        : this(result.Phase, result.FromTapIndex, fromTapLabel, result.ToTapIndex, toTapLabel)
    {
        Timestamp = result.Timestamp;
        DrmTotalTime = result.SummaryDrm.DrmTotalTime;
        DrmCurrentDrop = result.SummaryDrm.DrmCurrentDrop;
        DrmSlope = result.SummaryDrm.DrmSlope;
        DrmSlopePercentagePerMs = result.SummaryDrm.DrmSlopePercentagePerMs;
        DrmITest = result.SummaryDrm.DrmITest;
        MotorTotalTime = result.SummaryMotor.MotorTotalTime;
        MotorInrushCurrent = result.SummaryMotor.MotorInrushCurrent;
        MotorMciAcycle = result.SummaryMotor.MotorMciAcycle;
        MotorMciAsec = result.SummaryMotor.MotorMciAsec;
        MotorDrmDelayTime = result.SummaryMotor.MotorDrmDelayTime;
    }

    /// <summary>
    /// Rows built without a result leave this and every figure below null.
    /// </summary>
    public DateTimeOffset? Timestamp { get; set; }
    public string Phase { get; set; } = string.Empty;
    public int FromTapIndex { get; set; }
    public int ToTapIndex { get; set; }
    public string FromTapLabel { get; set; } = string.Empty;
    public string ToTapLabel { get; set; } = string.Empty;

    public double? DrmTotalTime { get; set; }
    public double? DrmCurrentDrop { get; set; }
    public double? DrmSlope { get; set; }
    /// <summary>
    /// Copied once when the row is built, so it does not follow later changes to the slope or
    /// current.
    /// </summary>
    public double? DrmSlopePercentagePerMs { get; set; }
    public double? DrmITest { get; set; }

    /// <summary>
    /// The recording times of both summaries are not carried into the row.
    /// </summary>
    public double? MotorTotalTime { get; set; }
    public double? MotorInrushCurrent { get; set; }
    public double? MotorMciAcycle { get; set; }
    public double? MotorMciAsec { get; set; }
    public double? MotorDrmDelayTime { get; set; }
}
