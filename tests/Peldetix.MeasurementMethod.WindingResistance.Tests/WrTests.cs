/*
 * Drives the winding-resistance method end to end without an instrument. Each test builds a
 * transformer with a three-tap star H side and a one-tap star-with-neutral X side, creates the
 * model and method through the harness, and passes WR readings to ProcessResult. Because results
 * are processed on the method's queue, each test waits for the hub messages it expects before
 * reading tables, views, the report or the print. The licence is checked twice: once when the
 * factory creates the model and again by the method, which consults its control.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.WindingResistance.Dtos;
using Peldetix.MeasurementMethod.WindingResistance.Report;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.PowerTransformer;
using Peldetix.TestObject.PowerTransformer.DbModels;
using static Peldetix.MeasurementMethod.WindingResistance.Tests.MethodHarness;

namespace Peldetix.MeasurementMethod.WindingResistance.Tests;

public class WrTests
{
    /// <summary>
    /// Both windings keep the harness default coefficient 234.5, so a reading at 20 °C is scaled by
    /// 309.5 / 254.5 to the 75 °C reference.
    /// </summary>
    private static PowerTransformerModel CreateTransformer() => new()
    {
        Id = "testobject:test",
        PhaseCount = 3,
        ReferenceTemperature = 75.0,
        Windings = [Winding(WindingType.Star, tapCount: 3), Winding(WindingType.StarNull)]
    };

    /// <summary>
    /// Collects the measured rows of every view named WR-Table; rows without a timestamp are
    /// unmeasured placeholders and are left out.
    /// </summary>
    private static List<WrTableRow> MeasuredRows(IResultProvider provider)
    {
        var views = provider.GetResults().Views.Where(x => x.Name == "WR-Table").ToList();
        var rows = new List<WrTableRow>();
        foreach (var view in views)
        {
            // As in GetTable, each view is generated before its TableData is read.
            view.Generate(CancellationToken.None);
            rows.AddRange(((WrTableData)view.TableData!).Rows.Where(x => x.Timestamp != null));
        }

        return rows;
    }

    [Fact]
    public async Task MeasuredResistancesAreStoredPerSideAndShownCorrectedToReferenceTemperature()
    {
        var control = new RecordingControl(LicenseOption.Firmware);
        var info = CreateMeasurementInfo(WrFactory.Instance, new PowerTransformerMethodInfo(CreateTransformer(), 0, 1), control.GetValidOptions());
        var method = await CreateMethodAsync(WrFactory.Instance, info, control);

        // No instrument is connected, so the driver refuses to queue the run; the result it would
        // raise is handed to the method the way the device adapter does.
        await method.StartAsync(new StartMeasurementParameters { Mode = "A" });
        // In HLhl mode one reading covers both sides: channel 1 (1.0 Ω) is filed under winding 0
        // and channel 2 (0.02 Ω) under winding 1, so two WrResult messages follow.
        method.ProcessResult(WrResult("A", mAtosMeasMode.HLhl, r1: 1.0, r2: 0.02, temperature: 20.0));
        // The order of the two messages is not fixed, which is why they are sorted by winding
        // index before comparing.
        var messages = new[] { await control.WaitForMessageAsync<WrMeasurementResultDto>("WrResult", 1), await control.WaitForMessageAsync<WrMeasurementResultDto>("WrResult", 2) };
        // Each live result tells its side.
        Assert.Equal(new[] { (0, true), (1, false) }, messages.Select(x => (x.WindingIndex, x.IsHSide)).OrderBy(x => x.WindingIndex));

        var rows = MeasuredRows(method.ResultProvider);
        var hSide = Assert.Single(rows, x => x.WindingIndex == 0);
        var xSide = Assert.Single(rows, x => x.WindingIndex == 1);
        Assert.Equal(("A", 0, 1.0), (hSide.Phase, hSide.TapIndex, hSide.ActualResistance!.Value));
        Assert.Equal(0.02, xSide.ActualResistance!.Value, 9);
        // R75 = R20 * (234.5 + 75) / (234.5 + 20)
        Assert.Equal(1.0 * 309.5 / 254.5, hSide.CorrectedResistance!.Value, 9);
    }

    [Fact]
    public async Task WithoutTheFirmwareLicenceNoMethodIsCreatedAndNoneStarts()
    {
        var methodInfo = new PowerTransformerMethodInfo(CreateTransformer(), 0, 1);
        methodInfo.Initialize();
        // With only the FRSL option valid, the factory refuses to create a WR model, which shows
        // that the firmware option is required.
        Assert.Null(WrFactory.Instance.CreateNewMethod(methodInfo, [LicenseOption.FrequencyResponseOfStrayLosses]));

        var licensed = new RecordingControl(LicenseOption.Firmware);
        var info = CreateMeasurementInfo(WrFactory.Instance, new PowerTransformerMethodInfo(CreateTransformer(), 0, 1), licensed.GetValidOptions());
        var unlicensed = new RecordingControl();
        // The model comes from a licensed control, but the method runs under a control with no
        // options, so the method's own licence check is what disables it and makes StartAsync
        // return false.
        var method = await CreateMethodAsync(WrFactory.Instance, info, unlicensed);

        Assert.False(method.IsMethodEnabled);
        Assert.False(await method.StartAsync(new StartMeasurementParameters { Mode = "A" }));
    }

    [Fact]
    public async Task PhaseDeviationIsJudgedAgainstTheMeanOfTheTap()
    {
        var control = new RecordingControl(LicenseOption.Firmware);
        var info = CreateMeasurementInfo(WrFactory.Instance, new PowerTransformerMethodInfo(CreateTransformer(), 0, 1), control.GetValidOptions());
        var method = await CreateMethodAsync(WrFactory.Instance, info, control);

        // Only channel 1 carries a value in H_h_ mode, so only H-side rows are filled; A and B are
        // not last, and C closes the run.
        method.ProcessResult(WrResult("A", mAtosMeasMode.H_h_, 1.00, 0, 20.0, last: false));
        method.ProcessResult(WrResult("B", mAtosMeasMode.H_h_, 1.00, 0, 20.0, last: false));
        method.ProcessResult(WrResult("C", mAtosMeasMode.H_h_, 1.15, 0, 20.0));
        await control.WaitForMessageAsync<WrMeasurementResultDto>("WrResult", 3);

        // Sorted by phase, so rows[0] is A and rows[2] is C.
        var rows = MeasuredRows(method.ResultProvider).Where(x => x.WindingIndex == 0).OrderBy(x => x.Phase).ToList();
        Assert.Equal(3, rows.Count);
        // Mean 1.05: A and B deviate by -4.8 %, C by +9.5 %; the default limit is 2 %.
        Assert.Equal(-0.05 / 1.05, rows[0].ActualPhDeviation!.Value, 9);
        Assert.Equal(0.10 / 1.05, rows[2].ActualPhDeviation!.Value, 9);
        Assert.All(rows, x => Assert.False(x.ActualPhDeviationPassed));
    }

    [Fact]
    public async Task AnUnmeasuredPhaseGivesTheViewNoVerdictAsInTheTable()
    {
        var control = new RecordingControl(LicenseOption.Firmware);
        var info = CreateMeasurementInfo(WrFactory.Instance, new PowerTransformerMethodInfo(CreateTransformer(), 0, 1), control.GetValidOptions());
        var method = await CreateMethodAsync(WrFactory.Instance, info, control);
        // The method may already have sent view messages, so the wait below asks for the first one
        // that arrives after these readings.
        int viewsBefore = control.Messages.Count(x => x.Type == "WrViewResults");

        method.ProcessResult(WrResult("A", mAtosMeasMode.H_h_, 1.00, 0, 20.0, last: false));
        method.ProcessResult(WrResult("B", mAtosMeasMode.H_h_, 1.00, 0, 20.0));
        var view = await control.WaitForMessageAsync<WrViewResultsDto>("WrViewResults", viewsBefore + 1);

        // Phase C is not measured yet, so A and B are not judged against a mean that counts C as 0 Ω.
        var measured = view.HSideTapResults.SelectMany(x => x.PhaseResults).Where(x => x.Timestamp != null).ToList();
        Assert.Equal(2, measured.Count);
        Assert.All(measured, x => Assert.Null(x.ActualPhDeviationPassed));
        // The stored table rows give no verdict either, so the view and the table agree.
        Assert.All(MeasuredRows(method.ResultProvider), x => Assert.Null(x.ActualPhDeviationPassed));
    }

    [Fact]
    public async Task ARemeasuredPhaseDropsItsEarlierReadingWhenTheDriverClearsIt()
    {
        var control = new RecordingControl(LicenseOption.Firmware);
        var info = CreateMeasurementInfo(WrFactory.Instance, new PowerTransformerMethodInfo(CreateTransformer(), 0, 1), control.GetValidOptions());
        var method = await CreateMethodAsync(WrFactory.Instance, info, control);

        // Phase A is measured at 1.00 Ω before it is measured again.
        method.ProcessResult(WrResult("A", mAtosMeasMode.H_h_, 1.00, 0, 20.0));
        // A new run over phases A and B opens each with an empty, cleared result.
        method.ProcessResult(new GotResultWREmpty { Phase = "A", MeasFlgs = new mAtosMeasurementFlgs { bClear = true, bStore = true }, MeasParameter = new WRMeasureParameter { MeasMode = mAtosMeasMode.H_h_ } });
        method.ProcessResult(WrResult("B", mAtosMeasMode.H_h_, 1.02, 0, 20.0));
        await control.WaitForMessageAsync<WrMeasurementResultDto>("WrResult", 2);

        // Only B's reading remains, so the earlier A reading is gone rather than kept next to a
        // new one.
        var row = Assert.Single(MeasuredRows(method.ResultProvider));
        Assert.Equal(("B", 1.02), (row.Phase, row.ActualResistance!.Value));
    }

    [Fact]
    public async Task ReportAndThermalPrintOfTheViewCarryTheMeasuredResistance()
    {
        var control = new RecordingControl(LicenseOption.Firmware);
        var info = CreateMeasurementInfo(WrFactory.Instance, new PowerTransformerMethodInfo(CreateTransformer(), 0, 1), control.GetValidOptions());
        var method = await CreateMethodAsync(WrFactory.Instance, info, control);
        // A single HLhl reading fills phase A on both sides of tap 0.
        method.ProcessResult(WrResult("A", mAtosMeasMode.HLhl, 1.2345, 0.0123, 20.0));
        // Two messages are awaited, one for each side, so both values are stored before the report
        // is built.
        await control.WaitForMessageAsync<WrMeasurementResultDto>("WrResult", 2);

        // One report winding info for each of the two windings.
        var report = (ReportWrMeasurement)method.ResultProvider.GetMeasurementReportCreator([new ReportWindingInfo(), new ReportWindingInfo()])
            .CreateReportMeasurements(skipEmptyResults: true, onlyGraphs: [], parameters: null);
        // The measured tap is reported with all its phases, unmeasured ones empty.
        Assert.Equal(new[] { "1.2345", "", "", "0.0123", "", "" }, report.SideResults.SelectMany(x => x.Results).Select(x => x.ActualResistance));

        var printer = new RecordingPrinter();
        method.PrintActualView(printer);
        // The print shows both side values with the four decimals they were given.
        Assert.Contains(printer.Lines, x => x.Contains("1.2345"));
        Assert.Contains(printer.Lines, x => x.Contains("0.0123"));
    }
}
