/*
 * One measured short-circuit impedance for a pair of taps and a phase, stored under Key.
 */
using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod.ShortCircuitImpedance.DbModels;

public class SciResult
{
    public DateTimeOffset? Timestamp { get; set; }
    public int HSideTapIndex { get; set; }
    public int XSideTapIndex { get; set; }
    public string Phase { get; set; } = string.Empty;
    public double? TestVoltage { get; set; }
    public double? Voltage { get; set; }
    public double? ITest { get; set; }
    public double? Frequency { get; set; }
    public double? Impedance { get; set; }
    public double? AcResistance { get; set; }
    public double? LeakageReactance { get; set; }
    public double? LeakageInductance { get; set; }

    /// <summary>
    /// Derived on every read and left out of JSON. Changing the taps or the phase changes the key,
    /// so a result already stored in a dictionary stays under its old key until it is re-added.
    /// </summary>
    [JsonIgnore]
    public string Key => CreateTapsAndPhaseKey(HSideTapIndex, XSideTapIndex, Phase);

    /// <summary>
    /// H-side tap 3, X-side tap 0 and phase B give "3_0_B".
    /// </summary>
    public static string CreateTapsAndPhaseKey(int hSideTapIndex, int xSideTapIndex, string phase)
    {
        // Negative indexes keep their sign, so taps -1 and 2 with phase A give "-1_2_A".
        return $"{hSideTapIndex}_{xSideTapIndex}_{phase}";
    }

    /// <summary>
    /// Overwrites this object's fields in place, so every holder of this reference sees the new
    /// values, and Key then follows the copied taps and phase.
    /// </summary>
    public void CopyValuesFrom(SciResult other)
    {
        Timestamp = other.Timestamp;
        HSideTapIndex = other.HSideTapIndex;
        XSideTapIndex = other.XSideTapIndex;
        Phase = other.Phase;
        TestVoltage = other.TestVoltage;
        Voltage = other.Voltage;
        ITest = other.ITest;
        Frequency = other.Frequency;
        Impedance = other.Impedance;
        AcResistance = other.AcResistance;
        LeakageReactance = other.LeakageReactance;
        LeakageInductance = other.LeakageInductance;
    }
}
