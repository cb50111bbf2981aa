/*
 * Test voltage and maximum ratio error of the turns-ratio PST test. DefaultSettings builds a new
 * object on each read, so a new method model never shares its settings with another one.
 */
namespace Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;

public class TrpsMethodSettings
{
    public static TrpsMethodSettings DefaultSettings => new() { Voltage = 10.0, MaxError = 0.005 };

    public TrpsMethodSettings() { }

    public TrpsMethodSettings(TrpsMethodSettings other)
    {
        Voltage = other.Voltage;
        MaxError = other.MaxError;
    }

    /// <summary>
    /// Test voltage in V.
    /// </summary>
    public double Voltage { get; set; } = 10.0;

    /// <summary>
    /// Largest accepted deviation from the rated ratio as a fraction (0.005 = 0.5 %).
    /// </summary>
    public double MaxError { get; set; } = 0.005;
}
