/*
 * Abstract root of per-kind table payloads. Its required Kind comes first and selects the concrete
 * type through JsonTableDataConverter.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.JsonConverters;

namespace Peldetix.MeasurementMethod.Dtos;

[JsonConverter(typeof(JsonTableDataConverter))]
public abstract class TableData
{
    [Required]
    [JsonPropertyOrder(-90)]
    public MeasurementKind Kind { get; set; }
}
