using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.WindingResistanceAuto;
using Peldetix.MeasurementMethod.WindingResistanceAuto.DbModels;
using Peldetix.MeasurementMethod.WindingResistanceAuto.Dtos;
using Peldetix.TestObject.AutoTransformer;
using Peldetix.TestObject.AutoTransformer.DbModels;
using Peldetix.TestObject.DbModels;
using static Peldetix.MeasurementMethod.WindingResistance.Tests.MethodHarness;

namespace Peldetix.MeasurementMethod.WindingResistance.Tests;

public class WraTests
{
    [Fact]
    public async Task SeriesAndCommonPartsAreStoredWithTheTerminalsOfTheAutoTransformerTable()
    {
        var control = new RecordingControl(LicenseOption.Firmware);
        var transformer = new AutoTransformerModel
        {
            Id = "testobject:test",
            PhaseCount = 3,
            ReferenceTemperature = 75.0,
            Windings = [Winding(WindingType.StarNull, tapCount: 2), Winding(WindingType.StarAuto)]
        };
        var info = CreateMeasurementInfo(WraFactory.Instance, new AutoTransformerMethodInfo(transformer, 0, 1), control.GetValidOptions());
        var settings = ((WraMethodModel)info.MeasurementMethod).Settings;
        Assert.Equal((AutoMeasure.RSerieAndRCommon, true), (settings.Measure, settings.ChargeHSide));
        var method = await CreateMethodAsync(WraFactory.Instance, info, control);

        // No instrument is connected; the reading of the mode for both parts charged from H
        // (H_h_a_hl: series on channel 1, common on channel 2) is handed over as the adapter does.
        await method.StartAsync(new StartMeasurementParameters { Mode = "B" });
        method.ProcessResult(WrResult("B", mAtosMeasMode.H_h_a_hl, r1: 0.30, r2: 0.70, temperature: 20.0));
        await control.WaitForMessageAsync<WraResult>("WraResult");

        var table = (WraTableData)GetTable(method.ResultProvider, "WRA-Table");
        Assert.Equal((AutoWindingPart.RSerie, AutoWindingPart.RCommon), (table.WindingPart1, table.WindingPart2));
        var row = Assert.Single(table.Rows, x => x.Timestamp != null);
        Assert.Equal((0, "B", 0.30, 0.70), (row.TapIndex!.Value, row.Phase, row.ActualResistancePart1!.Value, row.ActualResistancePart2!.Value));
        // YN-ya table, phase B: energized H2-H0, series part H2-X2, common part X2-X0.
        Assert.Equal(("2-0", "2-b", "b-n"), (row.EnergizedTerminals, row.MeasuredPart1Terminals, row.MeasuredPart2Terminals));
        Assert.Equal(0.70 * 309.5 / 254.5, row.CorrectedResistancePart2!.Value, 9);
        // Two taps by three phases, one of them measured.
        Assert.Equal(6, table.Rows.Count);
    }
}
