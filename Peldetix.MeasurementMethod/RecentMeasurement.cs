/*
 * Holds a mutable snapshot of the last measurement: its time, test object and inspection, plus the
 * test plan and measurement method indexes that locate it.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.TestObject.DbModels;

namespace Peldetix.MeasurementMethod;

public class RecentMeasurement
{
    public RecentMeasurement()
    {
    }

    public RecentMeasurement(
        DateTimeOffset lastMeasurementTime, TestObjectModel testObject, InspectionModel inspection,
        int testPlanIndex, int measurementMethodIndex)
    {
        LastMeasurementTime = lastMeasurementTime;
        TestObject = testObject;
        Inspection = inspection;
        TestPlanIndex = testPlanIndex;
        MeasurementMethodIndex = measurementMethodIndex;
    }

    public DateTimeOffset? LastMeasurementTime { get; set; }

    public TestObjectModel? TestObject { get; set; }

    public InspectionModel? Inspection { get; set; }

    public int TestPlanIndex { get; set; }

    public int MeasurementMethodIndex { get; set; }
    
    
    /// <summary>
    /// Returns the instance to the parameterless-constructor state. Because both indexes are reset
    /// to 0, an index of 0 alone does not tell a cleared instance from one pointing at the first
    /// entry.
    /// </summary>
    public void Clear()
    {
        LastMeasurementTime = null;
        TestObject = null;
        Inspection = null;
        TestPlanIndex = 0;
        MeasurementMethodIndex = 0;
    }
}
