/*
 * Holds one measured tap transition for a phase and winding, with its resistance and motor
 * summaries, and builds the string key that identifies the result.
 */
using System.Text.Json.Serialization;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Dtos;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;

public class DrmResult
{
    public DateTimeOffset? Timestamp { get; set; }
    public int WindingIndex { get; set; }
    public string Phase { get; set; } = string.Empty;
    public int FromTapIndex { get; set; }
    public int ToTapIndex { get; set; }
    public int OtherTapIndex { get; set; }
    public int OtherWindingIndex { get; set; } = 1;

    public SummaryDrm SummaryDrm { get; set; } = new();
    public SummaryMotor SummaryMotor { get; set; } = new();

    public DrmResult()
    {
    }

    /// <summary>
    /// Gives the copy its own SummaryDrm and SummaryMotor objects, built through their copy
    /// constructors, so the copy holds summary objects separate from those of other.
    /// </summary>
    public DrmResult(DrmResult other)
    {
        Timestamp = other.Timestamp;
        WindingIndex = other.WindingIndex;
        Phase = other.Phase;
        FromTapIndex = other.FromTapIndex;
        ToTapIndex = other.ToTapIndex;
        OtherTapIndex = other.OtherTapIndex;
        OtherWindingIndex = other.OtherWindingIndex;
        SummaryDrm = new SummaryDrm(other.SummaryDrm);
        SummaryMotor = new SummaryMotor(other.SummaryMotor);
    }

    /// <summary>
    /// Recomputed on every read from the current Phase and tap indices and never serialized.
    /// </summary>
    [JsonIgnore]
    public string Key => CreateKey(Phase, FromTapIndex, ToTapIndex);

    /// <summary>
    /// Joins the phase and tap indices with underscores, so phase A from tap 3 to tap 4 gives
    /// "A_3_4". The winding indices are not part of the key, so results for the same phase and taps
    /// on different windings share one key.
    /// </summary>
    public static string CreateKey(string phase, int fromTapIndex, int toTapIndex)
    {
        return $"{phase}_{fromTapIndex}_{toTapIndex}";
    }
}
