/*
 * A measurement method as stored in a test plan: its kind, title and version, the ids of its
 * result and attachment documents and its progress. The running method is a different class
 * (TestObjectMethodBase). The concrete type is picked from Kind by JsonMeasurementMethodConverter.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Peldetix.Measurement.JsonConverters;

namespace Peldetix.Measurement.DbModels;

[JsonConverter(typeof(JsonMeasurementMethodConverter))]
public abstract class MeasurementMethodBase
{
    protected MeasurementMethodBase()
    {
    }

    /// <summary>
    /// A copy is a new, not yet measured method of the same plan: kind, title, version and test
    /// count are taken over, the result and attachment ids and the progress are not, so the
    /// copy never points at the results of the original.
    /// </summary>
    protected MeasurementMethodBase(MeasurementMethodBase other)
    {
        Kind = other.Kind;
        Title = other.Title;
        Version = other.Version;
        TestCount = other.TestCount;
    }

    [Required]
    [JsonPropertyOrder(-90)]
    public MeasurementKind Kind { get; set; }

    [Required]
    public string Title { get; set; } = string.Empty;

    public long Version { get; set; }

    public string? ResultsId { get; set; }

    public string? AttachmentsId { get; set; }

    public int TestCount { get; set; }

    public int TestsCompleted { get; set; }

    public DateTimeOffset? LastTestTime { get; set; }

    public abstract MeasurementMethodBase Clone();
}
