using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;

/// <summary>
/// The measurement view: the DRM (current drop) curve or the motor current curve.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DrmView
{
    Drm,
    Motor
}
