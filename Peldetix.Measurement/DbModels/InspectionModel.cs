/*
 * Stored inspection document: one visit to a test object with its test plans, the weather and
 * remarks, and the device that measured.
 */
using System.ComponentModel.DataAnnotations;
using Peldetix.Service.Models;

namespace Peldetix.Measurement.DbModels;

public class InspectionModel : DocumentBase
{
    public const int ActualDocumentVersion = 1;

    [Required]
    public string Name { get; set; } = string.Empty;

    public string? Weather { get; set; }

    public string? Remarks { get; set; }

    public string? DeviceType { get; set; }

    public string? DeviceSerialNumber { get; set; }

    [Required]
    public TestPlan[] TestPlans { get; set; } = [];

    /// <summary>
    /// A new inspection with the same name, weather, remarks and plans. It has no document id and
    /// no device yet, and its methods have no results, so it can be added as a new inspection.
    /// </summary>
    public InspectionModel Clone()
    {
        return new InspectionModel
        {
            Name = Name,
            Weather = Weather,
            Remarks = Remarks,
            TestPlans = TestPlans.Select(x => new TestPlan(x)).ToArray()
        };
    }

    public override int GetActualDocumentVersion()
    {
        return ActualDocumentVersion;
    }
}
