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
    /// <summary>
    /// One cycle of the demagnetization as the driver reports it: the flux at A (start), and the
    /// flux changes A to B and A to C, with one shown reading.
    /// </summary>
    private static GotResultWRDemagResults Cycle(GotResultWRDemagHeader header, int cycle, double fluxA, double fluxAB, double fluxAC, bool last = false)
    {
        var cycleResults = header.NewCycle(cycle);
        cycleResults.IntUdt_Astart = fluxA;
        cycleResults.IntUdt_AB = fluxAB;
        cycleResults.IntUdt_AC = fluxAC;
        var result = cycleResults.AddData();
        result.It_end = 2.0 / cycle;
        result.IntUi_dt = fluxAB;
        result.MeasFlgs = new mAtosMeasurementFlgs { bShow = true, bStore = true, bLast = last };
        return result;
    }

    [Fact]
    public async Task RemanentFluxIsTakenFromTheFirstTwoCyclesAndTheLastCycle()
    {
        var control = new RecordingControl();
        var info = CreateMeasurementInfo(DemagFactory.Instance, Transformer(Winding(WindingType.Star), Winding(WindingType.Star)));
        var method = await CreateMethodAsync(DemagFactory.Instance, info, control);
        Assert.True(await method.UpdateSettingsAsync(new DemagSettingsUpdateDto { Kind = MeasurementKind.Demagnetization, Settings = new DemagMethodSettings { Step = DemagStep.Fine80A, StartCurrent = 5.0 } }));
        Assert.Equal(1, info.MeasurementMethod.TestCount);

        var header = new GotResultWRDemagHeader(null!, WRDemagSteps.Fine80A, null!) { NumOfCycles = 4 };
        // Flux at B and C of the cycles: 1.3 / 1.2, -1.0 / -1.1, 0.4 / 0.1 and 0.02 at the end.
        method.ProcessResult(Cycle(header, 1, 0.3, 1.0, 0.9));
        method.ProcessResult(Cycle(header, 2, 1.2, -2.2, -2.3));
        method.ProcessResult(Cycle(header, 3, -1.1, 1.5, 1.2));
        method.ProcessResult(Cycle(header, 4, 0.1, -0.5, -0.08, last: true));
        var result = await control.WaitForMessageAsync<DemagMeasurementResultDto>("DemagResult", 5);

        Assert.Equal((4, 4), (result.CycleNr, result.TotalCycles));
        Assert.Equal(1.3, result.MaximalFlux!.Value, 9);
        Assert.Equal(1.2, result.MaximalRemanentFlux!.Value, 9);
        // Relative to the largest remanent flux: 0.3 at the start, 0.02 at the end.
        Assert.Equal(0.3 / 1.2, result.InitialRemanentFlux!.Value, 9);
        Assert.Equal(0.02 / 1.2, result.FinalRemanentFlux!.Value, 9);
    }

    [Fact]
    public async Task AStoredDemagnetizationCountsAsTheCompletedTest()
    {
        var control = new RecordingControl();
        var info = CreateMeasurementInfo(DemagFactory.Instance, Transformer(Winding(WindingType.Star), Winding(WindingType.Star)));
        var method = await CreateMethodAsync(DemagFactory.Instance, info, control);
        var provider = (DemagResultProvider)method.ResultProvider;
        provider.ActualResult.LastResult = new DemagResult { Timestamp = DateTimeOffset.Now, Phase = "A", TotalCycles = 4, CycleNr = 4 };

        Assert.Equal((1, 1), (DemagHelpers.CalculateTestCount((TestObject.TransformerMethodInfo)info.TestObjectMethodInfo), provider.GetCompletedTestCount()));
        provider.ClearResults();
        Assert.Equal(0, provider.GetCompletedTestCount());
    }
}
