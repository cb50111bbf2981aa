/*
 * The winding resistance measured: the H side, the X side, or across from H to X.
 */
using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod.DbModels;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum WrMeasure
{
    RH,
    RX,
    RHX
}
