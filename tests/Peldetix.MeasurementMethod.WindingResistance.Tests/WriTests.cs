/*
 * Tests the winding-resistance interval method. One run delivers repeated HLhl readings of phase
 * A, each with its own relative time; the method numbers them, stores elapsed seconds with both
 * side resistances, and plots the H-side values. A second test checks how WriHelpers turns the
 * interval settings into the device's measure time, averaging time and number of stores.
 */
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.WindingResistanceInterval;
using Peldetix.MeasurementMethod.WindingResistanceInterval.DbModels;
using Peldetix.MeasurementMethod.WindingResistanceInterval.Dtos;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.PowerTransformer;
using Peldetix.TestObject.PowerTransformer.DbModels;
using static Peldetix.MeasurementMethod.WindingResistance.Tests.MethodHarness;

namespace Peldetix.MeasurementMethod.WindingResistance.Tests;

public class WriTests
{
    [Fact]
    public async Task IntervalReadingsAreStoredWithTheirElapsedTimeAndPlotted()
    {
        var control = new RecordingControl(LicenseOption.Firmware);
        var transformer = new PowerTransformerModel
        {
            Id = "testobject:test",
            PhaseCount = 3,
            ReferenceTemperature = 75.0,
            Windings = [Winding(WindingType.Star), Winding(WindingType.StarNull)]
        };
        var info = CreateMeasurementInfo(WriFactory.Instance, new PowerTransformerMethodInfo(transformer, 0, 1), control.GetValidOptions());
        var method = await CreateMethodAsync(WriFactory.Instance, info, control);

        await method.StartAsync(new StartMeasurementParameters { Mode = "A" });
        // A relative time of 10000 ms becomes 10 elapsed seconds; only the second reading is
        // flagged last.
        method.ProcessResult(WrResult("A", mAtosMeasMode.HLhl, 1.00, 0.010, 60.0, last: false, relTime_ms: 10000));
        method.ProcessResult(WrResult("A", mAtosMeasMode.HLhl, 0.98, 0.009, 58.0, last: true, relTime_ms: 20000));
        // Numbering starts at 1, so the second reading is interval 2.
        var last = await control.WaitForMessageAsync<WriMeasurementResultDto>("WriResult", 2);

        Assert.Equal(2, last.IntervalNumber);
        var table = (WriTableData)GetTable(method.ResultProvider, "WRI-Table");
        Assert.Equal(new[] { 10.0, 20.0 }, table.Rows.Select(x => x.ElapsedSeconds));
        Assert.Equal(new double?[] { 1.00, 0.98 }, table.Rows.Select(x => x.HSideResistance));
        Assert.Equal(new double?[] { 0.010, 0.009 }, table.Rows.Select(x => x.XSideResistance));

        var hSideGraph = method.ResultProvider.GetResults().Views.First(x => x.Name == "WRI-GraphInterval");
        hSideGraph.Generate(CancellationToken.None);
        // The series labelled R holds the H-side resistances, stored as floats, so it is compared
        // with float literals.
        var resistance = hSideGraph.GraphData!.Series.Single(x => x.Label == "R");
        Assert.Equal(new float?[] { 1.00f, 0.98f }, resistance.Points.Select(x => x.Y));
    }

    [Theory]
    [InlineData(10, 30, 10000, 10000)]
    [InlineData(300, 10, 300000, 60000)]
    public void EachReadingAveragesOverItsIntervalButAtMostOneMinute(int intervalSeconds, int count, int expectedInterval_ms, int expectedAverage_ms)
    {
        // The settings are given in seconds and the result in milliseconds; the number of stores
        // equals MeasurementCount.
        var measureTime = WriHelpers.CreateMeasureTime(new WriMethodSettings { MeasurementInterval = intervalSeconds, MeasurementCount = count });

        Assert.Equal((expectedInterval_ms, expectedAverage_ms, count), (measureTime.MeasureTime_ms, measureTime.AverageTime_ms, measureTime.NumOfStores));
    }
}
