/*
 * One measured turns ratio for a pair of taps and a phase. Results are stored under Key, which is
 * built from the two tap indices and the phase.
 */
using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;

public class TrpsResult
{
    public DateTimeOffset? Timestamp { get; set; }
    public int HSideTapIndex { get; set; }
    public int XSideTapIndex { get; set; }
    public string Phase { get; set; } = string.Empty;
    public double? ITest { get; set; }
    public double? VoltageRatio { get; set; }
    public double? Angle { get; set; }

    [JsonIgnore]
    public string Key => CreateTapsAndPhaseKey(HSideTapIndex, XSideTapIndex, Phase);

    /// <summary>
    /// H-side tap 3, X-side tap 0 and phase B give "3_0_B".
    /// </summary>
    public static string CreateTapsAndPhaseKey(int hSideTapIndex, int xSideTapIndex, string phase)
    {
        return $"{hSideTapIndex}_{xSideTapIndex}_{phase}";
    }
}
