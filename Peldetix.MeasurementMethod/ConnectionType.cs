/*
 * Connection types, written to JSON by name, with None as the zero value.
 */
using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConnectionType
{
    None,
    PhasePhase,
    PhaseNeutral
}
