/*
 * Exercises the dynamic resistance method without a device. Settings go through
 * UpdateSettingsAsync into the stored method model, and one finished transition result is written
 * straight into the provider's results. The DRM table and the report are then built from those
 * results, checking the tap-change sequence, the derived relative slope, the test count and the
 * report formatting.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Dtos;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Report;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Models;
using Peldetix.TestObject.DbModels;
using static Peldetix.MeasurementMethod.Kinds.Tests.KindHarness;

namespace Peldetix.MeasurementMethod.Kinds.Tests;

public class DynamicResistanceTests
{
    [Fact]
    public async Task TransitionsAreTabledPerPhaseWithTheirCurrentDropAndRelativeSlope()
    {
        var control = new RecordingControl();
        var attachments = new MemoryAttachmentProvider();
        // Three H-side taps at 99, 110 and 121 kV give two tap steps, each run upwards and
        // downwards.
        var info = CreateMeasurementInfo(DrmFactory.Instance, Transformer(Winding(WindingType.Star, 99000, 110000, 121000), Winding(WindingType.Star, 11000)));
        // The server links the attachments document to the results before the method is built.
        info.MeasurementMethod.ResultsId = "inspection:test:drm:results";
        info.InitializeAttachments(attachments);
        // The twenty-second timeout makes a hang during creation fail the test instead of blocking
        // it.
        using var method = await CreateMethodAsync(DrmFactory.Instance, info, control, attachmentProvider: attachments).WaitAsync(TimeSpan.FromSeconds(20));

        var settings = DrmMethodSettings.DefaultSettings;
        settings.TestCurrent = 8.0;
        // The accepted update is written through to the method model held by the info, which the
        // next assertion reads.
        Assert.True(await method.UpdateSettingsAsync(new DrmSettingsUpdateDto { Settings = settings }));
        Assert.Equal(8.0, ((DrmMethodModel)info.MeasurementMethod).Settings.TestCurrent);

        // A finished record of the transition 1 -> 2 as the method stores it: 35 % current drop and a
        // slope of 400 A/s at 8 A, i.e. 5 %/ms.
        var results = (DrmResultsModel)((ResultProviderBase)method.ResultProvider).MeasurementResult;
        // Tap indices are zero-based here; the table and the report number taps from one, so 0 ->
        // 1 appears as "1->2".
        var result = new DrmResult { Timestamp = DateTimeOffset.Now, Phase = "A", FromTapIndex = 0, ToTapIndex = 1 };
        result.SummaryDrm.DrmCurrentDrop = 0.35;
        result.SummaryDrm.DrmSlope = 400.0;
        result.SummaryDrm.DrmITest = 8.0;
        results.Results[result.Key] = result;

        var table = (DrmTableDataDto)GetTable(method.ResultProvider, "DRM-Table");
        Assert.Equal("A", table.Phase);
        // Three taps: up 0 -> 1, 1 -> 2, then down 2 -> 1, 1 -> 0.
        Assert.Equal(["1->2", "2->3", "3->2", "2->1"], table.Rows.Select(x => $"{x.FromTapLabel}->{x.ToTapLabel}"));
        var measured = Assert.Single(table.Rows, x => x.Timestamp != null);
        Assert.Equal((0, 1, 0.35), (measured.FromTapIndex, measured.ToTapIndex, measured.DrmCurrentDrop!.Value));
        // Relative to the test current the slope is 400 / 8 = 50 per second, which is 0.05 per
        // millisecond, held here as a fraction.
        Assert.Equal(0.05, measured.DrmSlopePercentagePerMs!.Value, 9);
        // Two transitions per tap step and phase.
        Assert.Equal(2 * 2 * 3, info.MeasurementMethod.TestCount);

        var report = (ReportDrmMeasurement)method.ResultProvider
            .GetMeasurementReportCreator([new ReportWindingInfo { Index = 0 }, new ReportWindingInfo { Index = 1 }])!
            .CreateReportMeasurements(true, [], new ParametersDictionary());
        // The measured transition with its three phases; the other transitions are skipped.
        Assert.Equal(["A", "B", "C"], report.ReportResults.Select(x => x.Phase));
        Assert.Equal(("1", "2"), (report.ReportResults[0].FromTapLabel, report.ReportResults[0].ToTapLabel));
        // Only phase A has a measured value; phases B and C of the same transition get empty
        // strings.
        Assert.NotEqual(string.Empty, report.ReportResults[0].DrmCurrentDrop);
        Assert.Equal(string.Empty, report.ReportResults[1].DrmCurrentDrop);
        // The test current is formatted with its unit and no space between them.
        Assert.Equal(("8A", "Phase-Phase"), (report.Settings.TestCurrent, report.Settings.ConnectionName));
    }
}
