/*
 * Which side the instrument supplies: the H side, the X side or both.
 */
using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod.DbModels;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PowerSupplyMode
{
    HSide,
    XSide,
    Both
}
