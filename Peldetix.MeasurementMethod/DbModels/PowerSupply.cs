/*
 * State of the supply on one side; Off is the zero value.
 */
using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod.DbModels;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PowerSupply
{
    Off,
    On,
    Charge,
    CurrentSource,
    VoltageSource
}
