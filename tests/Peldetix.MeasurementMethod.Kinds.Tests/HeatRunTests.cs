/*
 * Feeds the heat run method a simulated cooling series and checks the cooling-curve analysis, the
 * result table and the report. Each test creates the method and sets the analysis settings through
 * UpdateSettingsAsync. It then sends a timer-start reading followed by interval readings through
 * ProcessResult, and waits for the third view message before reading anything. The resistances are
 * made from a known winding temperature with the copper relation. That way the fitted temperature
 * rise and thermal time can be compared with the values used to build them.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.HeatRunTest;
using Peldetix.MeasurementMethod.HeatRunTest.DbModels;
using Peldetix.MeasurementMethod.HeatRunTest.Dtos;
using Peldetix.MeasurementMethod.HeatRunTest.Report;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Models;
using Peldetix.TestObject.DbModels;
using static Peldetix.MeasurementMethod.Kinds.Tests.KindHarness;

namespace Peldetix.MeasurementMethod.Kinds.Tests;

public class HeatRunTests
{
    /// <summary>
    /// Used both in the analysis settings and in the simulated curve, so the rise the analysis
    /// finds is measured above this temperature.
    /// </summary>
    private const double OilTemperature = 40.0;

    /// <summary>
    /// An interval reading of the H side as the driver raises it in an interval measurement.
    /// </summary>
    private static GotResultWR IntervalResult(double elapsedSeconds, double resistance, bool first = false, bool last = false)
    {
        // Only the second entry of the probe array holds a value; the report test finds 25 °C in
        // Temperature1 and leaves Temperature2 empty.
        var result = new GotResultWR
        {
            Phase = "A",
            MeasParameter = new WRMeasureParameter { MeasMode = mAtosMeasMode.H_h_, MeasureTime = new WRMeasureIntervall("I", 60000, 12, 60000) },
            MeasFlgs = first ? new mAtosMeasurementFlgs { bFirst = true } : new mAtosMeasurementFlgs { bShow = true, bStore = true, bLast = last },
            TempsMeasured = [double.NaN, 25.0, double.NaN, double.NaN, double.NaN, double.NaN]
        };
        // The H-side channel carries the resistance at 1 A; the timer-start reading passes NaN as
        // its resistance.
        result.CHR_1.R = resistance;
        result.CHR_1.I = 1.0;
        // Elapsed time goes in as whole milliseconds: 25 hours is 90 000 000 ms, which still fits
        // in an int.
        result.SetTime(0, (int)(elapsedSeconds * 1000));
        return result;
    }

    /// <summary>
    /// Twelve intervals of 60 s with a 1 Ω H-side reference at 20 °C, the same values the simulated
    /// resistances are built from.
    /// </summary>
    private static HrtMethodSettings Settings(OilTemperatureModel oilTemperatureModel) => new()
    {
        MeasurementInterval = 60,
        MeasurementCount = 12,
        AnalysisSettings = new HrtAnalysisSettings
        {
            ReferenceTemperature = 20.0,
            HSideReferenceResistance = 1.0,
            OilTemperatureModel = oilTemperatureModel,
            OilStartTemperature = OilTemperature
        }
    };

    private static async Task<(TestObjectMethodBase Method, RecordingControl Control)> MeasureCoolingAsync(OilTemperatureModel oilTemperatureModel)
    {
        var control = new RecordingControl();
        var info = CreateMeasurementInfo(HrtFactory.Instance, Transformer(Winding(WindingType.Star), Winding(WindingType.Star)));
        var method = await CreateMethodAsync(HrtFactory.Instance, info, control);
        Assert.True(await method.UpdateSettingsAsync(new HrtSettingsUpdateDto { Kind = MeasurementKind.HeatRunTest, Settings = Settings(oilTemperatureModel) }));

        // The winding cools as θw(t) = θoil + 20 K · e^(−t / 600 s) + 5 K; copper (234.5) with 1 Ω at 20 °C.
        method.ProcessResult(IntervalResult(0, double.NaN, first: true));
        for (int interval = 1; interval <= 12; interval++)
        {
            double t = interval * 60.0;
            double windingTemperature = OilTemperature + 20.0 * Math.Exp(-t / 600.0) + 5.0;
            // Example: at t = 600 s the winding is 40 + 20·e^−1 + 5 ≈ 52.36 °C, so R = (234.5 +
            // 52.36) / 254.5 ≈ 1.127 Ω.
            method.ProcessResult(IntervalResult(t, 1.0 * (234.5 + windingTemperature) / (234.5 + 20.0), last: interval == 12));
        }

        return (method, control);
    }

    [Fact]
    public async Task TheCoolingCurveFitGivesTheWindingTemperatureAtSwitchOff()
    {
        var (method, control) = await MeasureCoolingAsync(OilTemperatureModel.Constant);
        // Views are sent on loading, on the settings update and after the last interval.
        var view = await control.WaitForMessageAsync<HrtViewResultsDto>("HrtViewResults", 3);

        Assert.Equal(12, view.Results.Count);
        // Index 9 is the tenth interval, at t = 600 s, where the exponential term has fallen to
        // e^−1.
        Assert.Equal(OilTemperature + 20.0 * Math.Exp(-1.0) + 5.0, view.Results[9].HSideWindingTemperature!.Value, 6);
        var analysis = view.HSideAnalysisResult!;
        Assert.True(analysis.IsValid, analysis.Error);
        // The expected rise is the curve at t = 0 minus the oil temperature, 20 K + 5 K = 25 K,
        // and the thermal time is the 600 s of the exponent.
        Assert.Equal(25.0, analysis.DeltaTemperature!.Value, 2);
        Assert.Equal(600.0, analysis.WindingThermalTime!.Value, 0);
        Assert.Equal(OilTemperature + 25.0, analysis.EstimatedWindingStartTemperature!.Value, 2);

        // The table has one more row than the twelve in the view, because it adds the timer-start
        // reading in front of the intervals.
        var table = (HrtTableData)GetTable(method.ResultProvider, "HRT-Table");
        // The first row is the timer start, estimated from the fit only.
        Assert.Equal(OilTemperature + 25.0, table.Rows[0].EstimatedWindingTemperature!.Value, 2);
        Assert.Equal(13, table.Rows.Count);
    }

    [Fact]
    public async Task WithoutAnOilTemperatureModelTheAnalysisReportsWhyItFailed()
    {
        var (_, control) = await MeasureCoolingAsync(OilTemperatureModel.None);
        // Views are sent on loading, on the settings update and after the last interval.
        var view = await control.WaitForMessageAsync<HrtViewResultsDto>("HrtViewResults", 3);

        var analysis = view.HSideAnalysisResult!;
        Assert.False(analysis.IsValid);
        // With no oil model the analysis is marked invalid with this exact message, and its values
        // stay null.
        Assert.Equal("No oil temperature model selected.", analysis.Error);
        Assert.Null(analysis.DeltaTemperature);
    }

    [Fact]
    public async Task TheReportListsEveryIntervalWithProbesAndTheAnalysis()
    {
        var (method, control) = await MeasureCoolingAsync(OilTemperatureModel.Constant);
        await control.WaitForMessageAsync<HrtViewResultsDto>("HrtViewResults", 3);

        var report = (ReportHrtMeasurement)method.ResultProvider
            .GetMeasurementReportCreator([new ReportWindingInfo { Index = 0 }, new ReportWindingInfo { Index = 1 }])!
            .CreateReportMeasurements(false, null, new ParametersDictionary());

        // The timer start and the twelve intervals.
        Assert.Equal(13, report.Results.Count);
        Assert.Equal(25.0.FormatTemperatureWithUnit(), report.Results[1].Temperature1);
        Assert.Equal(string.Empty, report.Results[1].Temperature2);
        // One minute is shown as minutes and seconds; the last test shows the longer form with
        // hours.
        Assert.Equal("01:00", report.Results[1].ElapsedSeconds);
        Assert.True(report.HSideAnalysisResult.IsValid);
        Assert.Equal(25.0.FormatTemperatureWithUnit(), report.HSideAnalysisResult.DeltaTemperature);
    }

    [Fact]
    public async Task AnIntervalAfterMoreThanADayIsReportedWithAllItsHours()
    {
        var control = new RecordingControl();
        var info = CreateMeasurementInfo(HrtFactory.Instance, Transformer(Winding(WindingType.Star), Winding(WindingType.Star)));
        var method = await CreateMethodAsync(HrtFactory.Instance, info, control);
        Assert.True(await method.UpdateSettingsAsync(new HrtSettingsUpdateDto { Kind = MeasurementKind.HeatRunTest, Settings = Settings(OilTemperatureModel.Constant) }));
        method.ProcessResult(IntervalResult(0, double.NaN, first: true));
        // The only interval comes 25 hours after the timer start.
        method.ProcessResult(IntervalResult(25 * 3600, 1.0, last: true));
        await control.WaitForMessageAsync<HrtViewResultsDto>("HrtViewResults", 3);

        var report = (ReportHrtMeasurement)method.ResultProvider
            .GetMeasurementReportCreator([new ReportWindingInfo { Index = 0 }, new ReportWindingInfo { Index = 1 }])!
            .CreateReportMeasurements(false, null, new ParametersDictionary());

        // Past 24 hours the hours keep counting instead of rolling over into days.
        Assert.Equal("25:00:00", report.Results[1].ElapsedSeconds);
    }
}
