/*
 * Drives the magnetic balance method with pair readings on a star/star transformer, as the device
 * adapter hands them over. Each test builds its own control, measurement info and method, sends
 * results, then waits for the matching number of "MbResult" hub messages before checking anything.
 * The checks cover the stored settings and counts, the generated "MB-Table", the bytes sent to the
 * thermal printer and the report data. Settings updates are also checked against the rule that a
 * new voltage needs existing results deleted.
 */
using System.Numerics;
using System.Text;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.MagneticBalance;
using Peldetix.MeasurementMethod.MagneticBalance.DbModels;
using Peldetix.MeasurementMethod.MagneticBalance.Dtos;
using Peldetix.MeasurementMethod.MagneticBalance.Report;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Models;
using Peldetix.TestObject.DbModels;
using static Peldetix.MeasurementMethod.Kinds.Tests.KindHarness;

namespace Peldetix.MeasurementMethod.Kinds.Tests;

public class MagneticBalanceTests
{
    /// <summary>
    /// U1 is fixed at 10 V and U2 is 10 × the relative value, so 0.4 gives U2 = 4 and U2_U1 = 0.4.
    /// The phase names the pair, for example "A.B", and last marks the final reading of a run.
    /// </summary>
    private static GotResultTR PairResult(string phase, double relativeVoltage, bool last = false) => new()
    {
        ACMode = GotResultTR.eACMode.RatioMagBal,
        Phase = phase,
        MeasFlgs = new mAtosMeasurementFlgs { bShow = true, bStore = true, bLast = last },
        U1 = new Complex(10.0, 0),
        U2 = new Complex(10.0 * relativeVoltage, 0),
        U2_U1 = new Complex(relativeVoltage, 0),
        Itavg = 0.02
    };

    /// <summary>
    /// Both windings are star with the default single 1000 V tap.
    /// </summary>
    private static async Task<(TestObjectMethodBase Method, MeasurementInfo Info, RecordingControl Control)> CreateAsync()
    {
        var control = new RecordingControl();
        var info = CreateMeasurementInfo(MbFactory.Instance, Transformer(Winding(WindingType.Star), Winding(WindingType.Star)));
        var method = await CreateMethodAsync(MbFactory.Instance, info, control);
        return (method, info, control);
    }

    [Fact]
    public async Task PairReadingsFillTheTableAndTheImbalanceOfOppositePairs()
    {
        var (method, info, control) = await CreateAsync();
        // Accepted because no result exists yet.
        Assert.True(await method.UpdateSettingsAsync(new MbSettingsUpdateDto { Settings = new MbMethodSettings { Voltage = 40, Frequency = 60 } }));

        method.ProcessResult(PairResult("A.B", 0.4));
        method.ProcessResult(PairResult("A.C", 0.6));
        method.ProcessResult(PairResult("B.A", 0.5));
        method.ProcessResult(PairResult("B.C", 0.5));
        method.ProcessResult(PairResult("C.A", 0.3));
        method.ProcessResult(PairResult("C.B", 0.7, last: true));
        // Waiting for the sixth message ensures all six readings have been processed before the
        // model is read.
        await control.WaitForMessageAsync<MbMeasurementResultDto>("MbResult", 6);

        var model = (MbMethodModel)info.MeasurementMethod;
        Assert.Equal(40, model.Settings.Voltage);
        // Six measured pairs of six; the diagonal reference cells are no tests.
        Assert.Equal((6, 6), (model.TestCount, model.TestsCompleted));

        var table = (MbTableData)GetTable(method.ResultProvider, "MB-Table");
        // |(AC - CA) / (AC + CA)| = 0.3 / 0.9, |(BA - BC) / (BA + BC)| = 0, |(AB - CB) / (AB + CB)| = 0.3 / 1.1
        Assert.Equal((0.3 / 0.9 + 0 + 0.3 / 1.1) / 3, table.TCI, 9);
        Assert.Equal(["A", "B", "C"], table.Rows.Select(x => x.Phase));
        // Row A is [diagonal 1.0, AB 0.4, AC 0.6].
        Assert.Equal([1.0, 0.4, 0.6], table.Rows[0].VoltageRelatives.Select(x => x!.Value));
        // Row C is [CA 0.3, CB 0.7, diagonal 1.0].
        Assert.Equal([0.3, 0.7, 1.0], table.Rows[2].VoltageRelatives.Select(x => x!.Value));
        // Row B voltages are BA 0.5 × 10 = 5, the diagonal U1 of 10, and BC 0.5 × 10 = 5.
        Assert.Equal([5.0, 10.0, 5.0], table.Rows[1].Voltages.Select(x => x!.Value));
    }

    [Fact]
    public async Task ANewVoltageIsRefusedWhileResultsExistUntilTheyAreDeleted()
    {
        // The method starts with voltage 10 (asserted below), and one stored reading is enough to
        // block a voltage change.
        var (method, info, control) = await CreateAsync();
        method.ProcessResult(PairResult("A.B", 0.4, last: true));
        await control.WaitForMessageAsync<MbMeasurementResultDto>("MbResult");

        var newSettings = new MbMethodSettings { Voltage = 40, Frequency = 55 };
        Assert.False(await method.UpdateSettingsAsync(new MbSettingsUpdateDto { Settings = newSettings }));
        Assert.Equal(10, ((MbMethodModel)info.MeasurementMethod).Settings.Voltage);

        // Deleting the results lets the same settings through. Afterwards every relative cell,
        // diagonal included, is null and no test counts as completed.
        Assert.True(await method.UpdateSettingsAsync(new MbSettingsUpdateDto { Settings = newSettings, DeleteExistingResults = true }));
        var table = (MbTableData)GetTable(method.ResultProvider, "MB-Table");
        Assert.All(table.Rows, row => Assert.All(row.VoltageRelatives, Assert.Null));
        Assert.Equal((40.0, 0), (((MbMethodModel)info.MeasurementMethod).Settings.Voltage, info.MeasurementMethod.TestsCompleted));
    }

    /// <summary>
    /// Captures every printer byte, encoding strings as Latin-1 so the test can decode them back
    /// the same way. ResetAndWait writes its command like any other string.
    /// </summary>
    private sealed class RecordingPort : IPrinterPort
    {
        public List<byte> Bytes { get; } = new();
        public void WriteByte(byte b) => Bytes.Add(b);
        public void WriteString(string s) => Bytes.AddRange(Encoding.Latin1.GetBytes(s));
        public void ResetAndWait(string cmd) => WriteString(cmd);
        public void WaitUntilBufferEmpty() { }
    }

    [Fact]
    public async Task ThePrintedViewShowsTheImbalanceTheRowsAndTheBarGraph()
    {
        var (method, _, control) = await CreateAsync();
        method.ProcessResult(PairResult("A.B", 0.4));
        method.ProcessResult(PairResult("C.B", 0.7, last: true));
        await control.WaitForMessageAsync<MbMeasurementResultDto>("MbResult", 2);

        var port = new RecordingPort();
        // As the printing service prints a measurement: headers, table and graphs.
        method.ResultProvider.ThermalPrint(new Printer_GPT4312(port), new ThermalPrintParameters());

        string printed = Encoding.Latin1.GetString(port.Bytes.ToArray());
        // Only the A.B / C.B pair is measured: |0.4 - 0.7| / 1.1 / 3.
        Assert.Contains(DrabeDexFormatter.Fmt_MB_P1.Format(0.3 / 1.1 / 3, "vu"), printed);
        // 0.7 is the C.B relative value from the table rows, compared after trimming.
        Assert.Contains(DrabeDexFormatter.Fmt_MB_P1.Format(0.7, "v").Trim(), printed);
        // The bar graph follows the table as a raster image (GS v 0).
        Assert.Contains("\u001Dv0", printed);
    }

    [Fact]
    public async Task TheReportCarriesTheImbalanceInPercentAndOneRowPerInjectedPhase()
    {
        var (method, _, control) = await CreateAsync();
        method.ProcessResult(PairResult("A.B", 0.4));
        method.ProcessResult(PairResult("C.B", 0.7, last: true));
        await control.WaitForMessageAsync<MbMeasurementResultDto>("MbResult", 2);

        // The first argument is false here, unlike the skipping request in the turns ratio report
        // test.
        var report = (ReportMbMeasurement)method.ResultProvider
            .GetMeasurementReportCreator([new ReportWindingInfo { Index = 0 }, new ReportWindingInfo { Index = 1 }])!
            .CreateReportMeasurements(false, [], new ParametersDictionary());

        // The same imbalance as printed, in percent: 0.3 / 1.1 / 3 × 100 ≈ 9.09.
        Assert.Equal(0.3 / 1.1 / 3 * 100, report.TCIValue, 9);
        Assert.Equal(["A", "B", "C"], report.ReportResults.Select(x => x.Phase));
        // Row B has no B.A reading, so that cell is an empty string.
        Assert.Equal(string.Empty, report.ReportResults[1].VoltagesRelativeA);
        Assert.Equal(DrabeDexFormatter.Fmt_MB_P1.Format(0.4, "vu"), report.ReportResults[0].VoltagesRelativeB);
        Assert.Equal(3, report.ConnectionInfos.Count);
    }
}
