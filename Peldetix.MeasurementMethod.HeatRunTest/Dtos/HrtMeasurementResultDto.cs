/*
 * Adds a store flag and a test-running flag to an extended heat-run result.
 */
namespace Peldetix.MeasurementMethod.HeatRunTest.Dtos;

public class HrtMeasurementResultDto : HrtResultExtended
{
    public bool StoreResult { get; set; }
    public bool IsTestRunning { get; set; }
}
