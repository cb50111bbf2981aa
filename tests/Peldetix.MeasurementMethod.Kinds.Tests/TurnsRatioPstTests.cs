/*
 * Drives the turns ratio PST method with per-phase ratio readings on star/star transformers with
 * one or two H-side taps against one X-side tap. Readings land in table rows, one per tap pair and
 * phase. Each row is judged against the rated ratio by relative error and MaxError. The tests also
 * check that a new limit re-judges stored results while a new voltage is refused, and that the
 * report can skip unmeasured tap pairs.
 */
using System.Numerics;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.TurnsRatioPst;
using Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;
using Peldetix.MeasurementMethod.TurnsRatioPst.Dtos;
using Peldetix.MeasurementMethod.TurnsRatioPst.Report;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Models;
using Peldetix.TestObject.DbModels;
using static Peldetix.MeasurementMethod.Kinds.Tests.KindHarness;

namespace Peldetix.MeasurementMethod.Kinds.Tests;

public class TurnsRatioPstTests
{
    /// <summary>
    /// The device reports U2/U1, so the reading is the inverse of the turns ratio: 10.02 is sent as
    /// about 0.0998. The phase is a single letter here, not a pair.
    /// </summary>
    private static GotResultTR RatioResult(string phase, double turnsRatio, bool last = false) => new()
    {
        ACMode = GotResultTR.eACMode.Ratio,
        Phase = phase,
        MeasFlgs = new mAtosMeasurementFlgs { bShow = true, bStore = true, bLast = last },
        U2_U1 = new Complex(1.0 / turnsRatio, 0),
        Itrms = 0.05
    };

    [Fact]
    public async Task RatiosAreStoredPerTapAndPhaseAndJudgedAgainstTheRatedRatio()
    {
        var control = new RecordingControl();
        // Yy0, 110 kV and 115.5 kV on the H side against 11 kV: rated ratios 10 and 10.5.
        var info = CreateMeasurementInfo(TrpsFactory.Instance, Transformer(Winding(WindingType.Star, 110000, 115500), Winding(WindingType.Star, 11000)));
        var method = await CreateMethodAsync(TrpsFactory.Instance, info, control);
        // MaxError 0.005 is a relative limit of 0.5 %.
        Assert.True(await method.UpdateSettingsAsync(new TrpsSettingsUpdate { Kind = MeasurementKind.TurnsRatioPst, Settings = new TrpsMethodSettings { Voltage = 40, MaxError = 0.005 } }));

        method.ProcessResult(RatioResult("A", 10.02));
        method.ProcessResult(RatioResult("B", 10.1, last: true));
        await control.WaitForMessageAsync<TrpsMeasurementResultDto>("TrpsResult", 2);

        var rows = ((TrpsTableData)GetTable(method.ResultProvider, "TRPS-Table")).Rows;
        // Two H-side taps by one X-side tap by three phases.
        Assert.Equal(6, rows.Count);
        var a = rows.Single(x => x is { HSideTapIndex: 0, Phase: "A" });
        var b = rows.Single(x => x is { HSideTapIndex: 0, Phase: "B" });
        Assert.Equal(10.0, a.RatedVoltageRatio!.Value, 9);
        Assert.Equal(10.5, rows.First(x => x.HSideTapIndex == 1).RatedVoltageRatio!.Value, 9);
        // Error is (10.02 − 10) / 10 = 0.002, within 0.005, so the row passes. Rounding to 9
        // digits absorbs floating-point noise.
        Assert.Equal((10.02, 0.002, true), (a.VoltageRatio!.Value, Math.Round(a.Error!.Value, 9), a.TestPassed));
        // (10.1 − 10) / 10 = 0.01 exceeds 0.005, so phase B fails.
        Assert.Equal((0.01, false), (Math.Round(b.Error!.Value, 9), b.TestPassed));
        // Both readings went to H-side tap index 0, so tap 1 and phase C stay empty.
        Assert.All(rows.Where(x => x.HSideTapIndex == 1 || x.Phase == "C"), x => Assert.Null(x.VoltageRatio));
        // Six tests are counted (2 taps × 3 phases), two of them completed.
        Assert.Equal((6, 2), (info.MeasurementMethod.TestCount, info.MeasurementMethod.TestsCompleted));
    }

    [Fact]
    public async Task ALargerMaxErrorChangesTheVerdictOfStoredResults()
    {
        var control = new RecordingControl();
        // One tap on each side gives a rated ratio of 10, so the reading of 10.1 has an error of
        // 0.01.
        var info = CreateMeasurementInfo(TrpsFactory.Instance, Transformer(Winding(WindingType.Star, 110000), Winding(WindingType.Star, 11000)));
        var method = await CreateMethodAsync(TrpsFactory.Instance, info, control);
        method.ProcessResult(RatioResult("A", 10.1, last: true));
        await control.WaitForMessageAsync<TrpsMeasurementResultDto>("TrpsResult");

        // Only the test voltage invalidates results, so a new limit is taken without deleting them.
        Assert.True(await method.UpdateSettingsAsync(new TrpsSettingsUpdate { Kind = MeasurementKind.TurnsRatioPst, Settings = new TrpsMethodSettings { Voltage = 10, MaxError = 0.02 } }));

        var a = ((TrpsTableData)GetTable(method.ResultProvider, "TRPS-Table")).Rows.Single(x => x.Phase == "A");
        Assert.Equal((10.1, true), (a.VoltageRatio!.Value, a.TestPassed));
        // Changing the voltage while a result is stored is refused.
        Assert.False(await method.UpdateSettingsAsync(new TrpsSettingsUpdate { Kind = MeasurementKind.TurnsRatioPst, Settings = new TrpsMethodSettings { Voltage = 40, MaxError = 0.02 } }));
    }

    [Fact]
    public async Task TheReportSkipsUnmeasuredTapPairsOnRequest()
    {
        var control = new RecordingControl();
        var info = CreateMeasurementInfo(TrpsFactory.Instance, Transformer(Winding(WindingType.Star, 110000, 115500), Winding(WindingType.Star, 11000)));
        var method = await CreateMethodAsync(TrpsFactory.Instance, info, control);
        method.ProcessResult(RatioResult("A", 10.02, last: true));
        await control.WaitForMessageAsync<TrpsMeasurementResultDto>("TrpsResult");

        // The first argument true asks the report to skip tap pairs without readings.
        var report = (ReportTrpsMeasurement)method.ResultProvider
            .GetMeasurementReportCreator([new ReportWindingInfo { Index = 0 }, new ReportWindingInfo { Index = 1 }])!
            .CreateReportMeasurements(true, [], new ParametersDictionary());

        // Only the first tap pair has a reading, so its three phases are reported.
        Assert.Equal(["A", "B", "C"], report.ReportResults.Select(x => x.Phase));
        // Phase B of the kept tap pair has no reading, so its ratio is an empty string.
        Assert.Equal(string.Empty, report.ReportResults[1].VoltageRatio);
        Assert.Equal(["A", "B", "C"], report.ConnectionInfos.Select(x => x.Phase));
        Assert.All(report.ConnectionInfos, x => Assert.False(string.IsNullOrEmpty(x.HSideConnection)));
    }
}
