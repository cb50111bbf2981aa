using System.Numerics;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.DbModels;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.Dtos;
using static Peldetix.Measurement.Factory.Tests.Harness;

namespace Peldetix.Measurement.Factory.Tests;

public class TurnsRatioAndSciTests
{
    private static async Task<(RecordingControl, MeasurementMethod.TestObjectMethodBase)> CreateAsync(MeasurementKind kind)
    {
        var testObject = PowerTransformer();
        var inspection = Inspection(testObject, kind);
        var control = new RecordingControl(AllOptions);
        var method = await CreateMethodAsync(MeasurementFactory.CreateMeasurementInfo(testObject, inspection, 0, 0), control);
        // No instrument is connected; the start is refused by the device, and the results are
        // handed over as the device adapter does.
        await method.StartAsync(new StartMeasurementParameters { Mode = "ABC" });
        return (control, method);
    }

    private static GotResultTR ImpedanceResult(string phase, Complex z, bool last = false) => new()
    {
        ACMode = GotResultTR.eACMode.Imp,
        Phase = phase,
        Freq = 50.0,
        MeasFlgs = new mAtosMeasurementFlgs { bShow = true, bStore = true, bLast = last },
        Z1 = z,
        U1 = new Complex(10.0, 0),
        I1 = 10.0 / z
    };

    [Fact]
    public async Task ImpedanceResultsAreStoredWithResistanceReactanceInductanceAndRelativeImpedance()
    {
        var (control, method) = await CreateAsync(MeasurementKind.SciShortCircuitImpedance);

        method.ProcessResult(ImpedanceResult("A", new Complex(3.0, 4.0)));
        method.ProcessResult(ImpedanceResult("B", new Complex(6.0, 8.0), last: true));
        await control.WaitForMessageAsync<SciViewResultsDto>("SciViewResults", 2);

        var rows = ((SciTableData)GetTable(method.ResultProvider, "SCI-Table")).Rows;
        Assert.Equal(6, rows.Count);
        var a = rows.Single(x => x is { HSideTapIndex: 0, Phase: "A" });
        Assert.Equal((5.0, 3.0, 4.0, 50.0), (a.Impedance!.Value, a.AcResistance, a.LeakageReactance, a.Frequency));
        Assert.Equal(4.0 / (2 * Math.PI * 50.0), a.LeakageInductance!.Value, 12);
        Assert.Equal(2.0, a.ITest!.Value, 9);
        // Base impedance of 110 kV and 1000 kVA: 12100 Ω; the second tap has 115.5 kV.
        Assert.Equal(5.0 / 12100.0, a.RelativeImpedance!.Value, 12);
        Assert.Null(rows.Single(x => x is { HSideTapIndex: 1, Phase: "A" }).Impedance);
        Assert.Equal(2, method.MeasurementInfo.MeasurementMethod.TestsCompleted);

        // The thermal print lists the measured rows: tap, phase, Z, R, I and Z/Zbase in %.
        var printer = new RecordingPrinter();
        method.PrintActualView(printer);
        Assert.Contains(printer.Lines, x => x.Contains(" A ") && x.Contains("5.0000") && x.Contains("3.0000") && x.Contains("0.04"));
        Assert.Contains(printer.Lines, x => x.Contains(" B ") && x.Contains("10.0000"));

        // Another test frequency makes the stored impedances incomparable, so without a choice
        // about them the settings are refused; keeping them is allowed.
        var newSettings = new SciMethodSettings { TestVoltage = 10.0, TestFrequency = 60.0 };
        Assert.False(await method.UpdateSettingsAsync(new SciSettingsUpdate { Kind = MeasurementKind.SciShortCircuitImpedance, Settings = newSettings }));
        Assert.True(await method.UpdateSettingsAsync(new SciSettingsUpdate { Kind = MeasurementKind.SciShortCircuitImpedance, Settings = newSettings, DeleteExistingResults = true }));
        Assert.All(((SciTableData)GetTable(method.ResultProvider, "SCI-Table")).Rows, x => Assert.Null(x.Impedance));
    }
}
