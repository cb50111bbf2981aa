/*
 * One recorded curve: equidistant samples from StartTime with TimeStep seconds between them,
 * scaled so that Level100Percent is 1.
 */
using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;

public class DrmData
{
    public double StartTime { get; set; }

    public double TimeStep { get; set; }

    public float Level100Percent { get; set; }

    public float[] Values { get; set; } = [];

    /// <summary>
    /// Time from the first to the last sample; 0 for an empty curve.
    /// </summary>
    [JsonIgnore]
    public double TotalTime => Values.Length == 0 ? 0.0 : (Values.Length - 1) * TimeStep;
}
