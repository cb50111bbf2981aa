/*
 * Settings-update message whose Kind comes ahead of default-ordered properties and lets the
 * registered converter choose the concrete update type. DeleteExistingResults may be left unset.
 */
using System.Text.Json.Serialization;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.JsonConverters;

namespace Peldetix.MeasurementMethod.Dtos;

[JsonConverter(typeof(JsonMeasurementSettingsUpdateConverter))]
public class MeasurementSettingsUpdate
{
    [JsonPropertyOrder(-90)]
    public MeasurementKind Kind { get; set; }
    public bool? DeleteExistingResults { get; set; }
}
