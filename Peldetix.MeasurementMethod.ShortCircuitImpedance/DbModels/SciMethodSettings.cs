/*
 * Test voltage and frequency of the short-circuit impedance test. DefaultSettings builds a new
 * object on each read, so a new method model never shares its settings with another one. The
 * optimal test voltage can be detected beforehand (device-control route, SC_I at 50 Hz and SC_II
 * at 10 Hz) and is then set here.
 */
namespace Peldetix.MeasurementMethod.ShortCircuitImpedance.DbModels;

public class SciMethodSettings
{
    public static SciMethodSettings DefaultSettings => new() { TestVoltage = 10.0, TestFrequency = 50.0 };

    public SciMethodSettings() { }

    public SciMethodSettings(SciMethodSettings other)
    {
        TestVoltage = other.TestVoltage;
        TestFrequency = other.TestFrequency;
    }

    /// <summary>
    /// Test voltage in V.
    /// </summary>
    public double TestVoltage { get; set; } = 10.0;

    /// <summary>
    /// Test frequency in Hz.
    /// </summary>
    public double TestFrequency { get; set; } = 50.0;
}
