/*
 * Runs the frequency response of stray losses method through the harness with no instrument
 * attached. MeasureAsync builds a star / star-with-neutral transformer, creates the model and
 * method with only the FRSL option valid, starts phase A and hands one sweep reading to
 * ProcessResult. It then waits for the FrslResult hub message, so both tests read the table,
 * report and thermal print from an already stored result.
 */
using System.Numerics;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.PowerTransformer;
using Peldetix.TestObject.PowerTransformer.DbModels;
using static Peldetix.MeasurementMethod.WindingResistance.Tests.MethodHarness;

namespace Peldetix.MeasurementMethod.WindingResistance.Tests;

public class FrslTests
{
    private static async Task<(RecordingControl, TestObjectMethodBase)> MeasureAsync()
    {
        // The same control supplies the options for creating the model and, later, answers the
        // method's licence checks.
        var control = new RecordingControl(LicenseOption.FrequencyResponseOfStrayLosses);
        var transformer = new PowerTransformerModel
        {
            Id = "testobject:test",
            PhaseCount = 3,
            ReferenceTemperature = 75.0,
            Windings = [Winding(WindingType.Star), Winding(WindingType.StarNull)]
        };
        var info = CreateMeasurementInfo(FrslFactory.Instance, new PowerTransformerMethodInfo(transformer, 0, 1), control.GetValidOptions());
        var method = await CreateMethodAsync(FrslFactory.Instance, info, control);

        // No instrument is connected; the sweep result is handed over as the device adapter does.
        await method.StartAsync(new StartMeasurementParameters { Mode = "A" });
        // Z1 = 2 + 3j gives an AC resistance of 2 Ω and a reactance of 3 Ω; 49.98 Hz is
        // deliberately off the 50 Hz test frequency, and bLast marks the end of the sweep.
        var sweepResult = new GotResultTR
        {
            Phase = "A",
            Freq = 49.98,
            Z1 = new Complex(2.0, 3.0),
            U1 = new Complex(10.0, 0.0),
            I1 = new Complex(2.0, -3.0),
            Tempcalc = 20.0,
            MeasFlgs = new mAtosMeasurementFlgs { bShow = true, bStore = true, bLast = true }
        };
        method.ProcessResult(sweepResult);
        // ProcessResult works on the method's queue, so without this wait the table could still be
        // empty when read.
        await control.WaitForMessageAsync<FrslMeasurementResultDto>("FrslResult");
        return (control, method);
    }

    [Fact]
    public async Task SweepResultIsStoredPerFrequencyWithInductanceAndCorrectedResistance()
    {
        var (_, method) = await MeasureAsync();

        var table = (FrslTableDataDto)GetTable(method.ResultProvider, "FRSL-Table");
        var row = Assert.Single(table.Rows, x => x.Timestamp != null);
        // The reading is filed under the nearest test frequency, 50 Hz.
        Assert.Equal(("A", 50.0), (row.Phase, row.TestFrequency));
        Assert.Equal(2.0, row.AcResistance);
        // L = X / (2πf) uses the measured 49.98 Hz, not 50: 3 / (2π · 49.98) ≈ 9.553 mH.
        Assert.Equal(3.0 / (2.0 * Math.PI * 49.98), row.LeakageInductance!.Value, 12);
        // Corrected from 20 °C to the 75 °C reference with the winding's default coefficient
        // 234.5: 2 · 309.5 / 254.5 ≈ 2.432 Ω.
        Assert.Equal(2.0 * 309.5 / 254.5, row.CorrectedAcResistance!.Value, 9);
        // The other frequencies of the phase stay in the table, not yet measured.
        Assert.Equal(14, table.Rows.Count(x => x.Phase == "A"));
    }

    [Fact]
    public async Task ReportAndThermalPrintCarryTheSweepResult()
    {
        var (_, method) = await MeasureAsync();

        // One default winding info per winding of the transformer.
        var report = (Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Report.ReportFrslMeasurement)method.ResultProvider
            .GetMeasurementReportCreator([new(), new()]).CreateReportMeasurements(skipEmptyResults: true, onlyGraphs: [], parameters: null);
        var result = Assert.Single(report.Results);
        // The report holds formatted strings, so 50.0 Hz and 2.0 Ω appear as "50" and "2".
        Assert.Equal(("A", "50", "2"), (result.Phase, result.TestFrequency, result.AcResistance));

        var printer = new RecordingPrinter();
        method.PrintActualView(printer);
        // One line carries the Hz header with the list of test frequencies; the next assert finds
        // the row of phase A at 50.
        Assert.Contains(printer.Lines, x => x.Contains("Hz") && x.Contains("15/20/25"));
        Assert.Contains(printer.Lines, x => x.Contains(" A ") && x.Contains("50"));
    }
}
