/*
 * Points at a measurement by ids and two indexes. IsEmpty checks only the two ids, both null or
 * empty, and is not serialized.
 */
using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod.Dtos;

public class SelectedMeasurement
{
    public string TestObjectId { get; set; } = string.Empty;
    public string InspectionId { get; set; } = string.Empty;
    public int TestPlanIndex { get; set; }
    public int MeasurementMethodIndex { get; set; }
    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrEmpty(TestObjectId) && string.IsNullOrEmpty(InspectionId);
}
