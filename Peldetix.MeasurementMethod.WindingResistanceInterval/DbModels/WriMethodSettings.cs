/*
 * Test currents, the connection alternative and phase measured, and the interval timing: a
 * measurement is stored every MeasurementInterval seconds, MeasurementCount times.
 */
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistanceInterval.DbModels;

public class WriMethodSettings
{
    /// <summary>
    /// A new instance on every read, so changing it leaves the defaults untouched.
    /// </summary>
    public static WriMethodSettings DefaultSettings => new();

    public WriMethodSettings() { }

    public WriMethodSettings(WriMethodSettings other)
    {
        HSideCurrent = other.HSideCurrent;
        XSideCurrent = other.XSideCurrent;
        Connection = other.Connection;
        Phase = other.Phase;
        MeasurementInterval = other.MeasurementInterval;
        MeasurementCount = other.MeasurementCount;
        TemperatureSettings = new TemperatureSettings(other.TemperatureSettings);
    }

    public double HSideCurrent { get; set; } = 1.0;
    public double XSideCurrent { get; set; } = 1.0;
    /// <summary>
    /// The connection alternative by name, e.g. "PPPP"; an unknown name falls back to the first
    /// alternative of the transformer.
    /// </summary>
    public string Connection { get; set; } = string.Empty;
    public string Phase { get; set; } = "A";
    /// <summary>
    /// Seconds between two stored measurements.
    /// </summary>
    public int MeasurementInterval { get; set; } = 10;
    public int MeasurementCount { get; set; } = 30;
    public TemperatureSettings TemperatureSettings { get; set; } = new();
}
