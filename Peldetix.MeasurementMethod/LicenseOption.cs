/*
 * Licensable options, written to JSON by member name, so renaming a member changes the stored
 * text.
 */
using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LicenseOption
{
    Firmware,
    AutomaticHeatRunTest,
    FrequencyResponseOfStrayLosses,
    ShortCircuitImpedance,
    DynamicResistanceMeasurement,
    TurnsRatio,
    OLTC,
    WindingResistanceDemagnetization
}
