/*
 * Extends a stored heat-run result with per-interval display values: the interval number, measured
 * and estimated winding temperatures for each side, oil temperature and a skip flag. The copy
 * constructor hands the source result to the base class.
 */
using Peldetix.MeasurementMethod.HeatRunTest.DbModels;

namespace Peldetix.MeasurementMethod.HeatRunTest.Dtos;

public class HrtResultExtended : HrtResult
{
    public HrtResultExtended() : base() { }

    public HrtResultExtended(HrtResult result)
        : base(result)
    { }

    public int IntervalNumber { get; set; }
    public double? HSideWindingTemperature { get; set; }
    public double? XSideWindingTemperature { get; set; }
    public double? OilTemperature { get; set; }
    public double? HSideEstimatedWindingTemperature { get; set; }
    public double? XSideEstimatedWindingTemperature { get; set; }
    public bool IsSkipped { get; set; }
}
