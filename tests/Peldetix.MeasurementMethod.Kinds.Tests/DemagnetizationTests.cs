/*
 * Shows that the demagnetization provider counts a stored last result as one completed test. This
 * matches the single test that CalculateTestCount gives for a two-winding star transformer, and
 * ClearResults brings the count back to zero.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Demagnetization;
using Peldetix.MeasurementMethod.Demagnetization.DbModels;
using Peldetix.MeasurementMethod.Demagnetization.Dtos;
using Peldetix.TestObject.DbModels;
using static Peldetix.MeasurementMethod.Kinds.Tests.KindHarness;

namespace Peldetix.MeasurementMethod.Kinds.Tests;

public class DemagnetizationTests
{
    [Fact]
    public async Task AStoredDemagnetizationCountsAsTheCompletedTest()
    {
        var control = new RecordingControl();
        var info = CreateMeasurementInfo(DemagFactory.Instance, Transformer(Winding(WindingType.Star), Winding(WindingType.Star)));
        var method = await CreateMethodAsync(DemagFactory.Instance, info, control);
        var provider = (DemagResultProvider)method.ResultProvider;
        // The last result is set directly, without any device message, with CycleNr equal to
        // TotalCycles.
        provider.ActualResult.LastResult = new DemagResult { Timestamp = DateTimeOffset.Now, Phase = "A", TotalCycles = 4, CycleNr = 4 };

        Assert.Equal((1, 1), (DemagHelpers.CalculateTestCount((TestObject.TransformerMethodInfo)info.TestObjectMethodInfo), provider.GetCompletedTestCount()));
        provider.ClearResults();
        Assert.Equal(0, provider.GetCompletedTestCount());
    }
}
