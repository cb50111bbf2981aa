/*
 * Holds the context of a measurement start, which TestObjectMethodBase.GetMeasurementInfo fills in
 * and serializes to JSON for the start log entry.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;

namespace Peldetix.MeasurementMethod;

internal class StartMeasurementInfo
{
    /// <summary>
    /// GetMeasurementInfo never sets this, so it records the moment the object was built.
    /// </summary>
    public DateTimeOffset StartTime { get; set; } = DateTimeOffset.Now;
    public MeasurementKind MeasurementKind { get; set; }
    public TestObjectModel TestObject { get; set; }
    public string InspectionId { get; set; }
    public string InspectionName { get; set; }
    public int? TestPlanIndex { get; set; }
    public int? MeasurementMethodIndex { get; set; }
    public MeasurementMethodBase MeasurementMethod { get; set; }
    public int? HSideWindingIndex { get; set; }
    public int? XSideWindingIndex { get; set; }
    public TestObjectState TestObjectState { get; set; }
    public ParametersDictionary ActualState { get; set; }
    public string ActiveViewType { get; set; }
    public StartMeasurementParameters StartParameters { get; set; }
}
