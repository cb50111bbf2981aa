/*
 * Enables temperature probes T1 to T5 and an external source, with an optional external value. The
 * copy constructor duplicates every stored field.
 */
using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod.DbModels;

public class TemperatureSettings
{
    public TemperatureSettings()
    {
    }

    public TemperatureSettings(TemperatureSettings other)
    {
        EnableT1Probe = other.EnableT1Probe;
        EnableT2Probe = other.EnableT2Probe;
        EnableT3Probe = other.EnableT3Probe;
        EnableT4Probe = other.EnableT4Probe;
        EnableT5Probe = other.EnableT5Probe;
        EnableTExternal = other.EnableTExternal;
        ExternalTemperature = other.ExternalTemperature;
    }

    public bool EnableT1Probe { get; set; }
    public bool EnableT2Probe { get; set; }
    public bool EnableT3Probe { get; set; }
    public bool EnableT4Probe { get; set; }
    public bool EnableT5Probe { get; set; }
    public bool EnableTExternal { get; set; }
    public double? ExternalTemperature { get; set; }

    /// <summary>
    /// True when any probe or the external source is enabled. An ExternalTemperature value alone
    /// does not count. It is derived, so it is kept out of JSON.
    /// </summary>
    [JsonIgnore]
    public bool AreTemperaturesEnabled => EnableTExternal ||
                                          EnableT1Probe || EnableT2Probe || EnableT3Probe || EnableT4Probe ||
                                          EnableT5Probe;
}
