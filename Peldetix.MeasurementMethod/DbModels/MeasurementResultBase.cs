/*
 * Abstract stored measurement result, a DocumentBase whose Kind selects the concrete type through
 * JsonMeasurementResultConverter.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.JsonConverters;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.DbModels;

[JsonConverter(typeof(JsonMeasurementResultConverter))]
public abstract class MeasurementResultBase : DocumentBase
{
    [Required]
    [JsonPropertyOrder(-90)]
    public MeasurementKind Kind { get; set; }

    public DateTimeOffset? SettingsModificationIgnoredTime { get; set; } = null;

    /// <summary>
    /// Copies the DocumentBase fields, then Kind and SettingsModificationIgnoredTime. Fields added
    /// by derived types are not copied.
    /// </summary>
    public static void CopyBaseFields(MeasurementResultBase from, MeasurementResultBase to)
    {
        CopyDocumentBaseFields(from, to);
        to.Kind = from.Kind;
        to.SettingsModificationIgnoredTime = from.SettingsModificationIgnoredTime;
    }
}
