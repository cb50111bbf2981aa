/*
 * The methods to run on one winding pair of a test object: the H-side and X-side winding index
 * and the stored methods in their order.
 */
using System.ComponentModel.DataAnnotations;

namespace Peldetix.Measurement.DbModels;

public class TestPlan
{
    public TestPlan()
    {
    }

    /// <summary>
    /// Each method is cloned, so the copy shares no method object with the original.
    /// </summary>
    public TestPlan(TestPlan other)
    {
        HSideWindingIndex = other.HSideWindingIndex;
        XSideWindingIndex = other.XSideWindingIndex;
        Measurements = other.Measurements.Select(x => x.Clone()).ToList();
    }

    public int HSideWindingIndex { get; set; }

    public int XSideWindingIndex { get; set; }

    [Required]
    public List<MeasurementMethodBase> Measurements { get; set; } = [];
}
