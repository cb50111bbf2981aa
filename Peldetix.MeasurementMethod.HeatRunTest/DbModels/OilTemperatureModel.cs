using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod.HeatRunTest.DbModels;

/// <summary>
/// How the oil temperature during the cooling is known: not at all, constant, linear or exponential
/// between the given temperatures, or measured by temperature probes.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OilTemperatureModel
{
    None,
    Constant,
    Linear,
    Exponential,
    TemperatureProbe
}
