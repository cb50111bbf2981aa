/*
 * Checks the auto-transformer winding-resistance method when it is set to measure only the common
 * part. The default settings of the stored model are asserted first and then changed on that same
 * model before the method is created, so the method runs with the changed setting. A channel-2
 * reading for phase B must then appear as part 1 of the table, with its terminal names and its
 * temperature-corrected value.
 */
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
    public async Task TheCommonPartReadOnChannel2IsFiledAsPart1WithTheTerminalsOfTheAutoTransformerTable()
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
        // These are the settings of the model stored in the inspection's plan, which the method
        // reads when it is initialized.
        var settings = ((WraMethodModel)info.MeasurementMethod).Settings;
        // By default both the series and the common part are measured, charged from the H side.
        Assert.Equal((AutoMeasure.RSerieAndRCommon, true), (settings.Measure, settings.ChargeHSide));
        settings.Measure = AutoMeasure.RCommon;
        var method = await CreateMethodAsync(WraFactory.Instance, info, control);

        // No instrument is connected; the reading of the common part charged from H (H_h_a__l:
        // channel 2 only valid) is handed over as the adapter does.
        await method.StartAsync(new StartMeasurementParameters { Mode = "B" });
        // In this mode only channel 2 counts, so r2 = 0.70 Ω is filed and r1 = 0.30 Ω is ignored.
        method.ProcessResult(WrResult("B", mAtosMeasMode.H_h_a__l, r1: 0.30, r2: 0.70, temperature: 20.0));
        await control.WaitForMessageAsync<WraResult>("WraResult");

        var table = (WraTableData)GetTable(method.ResultProvider, "WRA-Table");
        // Part 2 is None because only the common part is measured.
        Assert.Equal((AutoWindingPart.RCommon, AutoWindingPart.None), (table.WindingPart1, table.WindingPart2));
        var row = Assert.Single(table.Rows, x => x.Timestamp != null);
        Assert.Equal((0, "B", 0.70, null), (row.TapIndex!.Value, row.Phase, row.ActualResistancePart1!.Value, row.ActualResistancePart2));
        // YN-ya table, phase B: energized H2-H0, common part X2-X0 on channel 2.
        Assert.Equal(("2-0", "b-n", ""), (row.EnergizedTerminals, row.MeasuredPart1Terminals, row.MeasuredPart2Terminals));
        // Corrected from 20 °C to 75 °C with coefficient 234.5: 0.70 · 309.5 / 254.5 ≈ 0.851 Ω.
        Assert.Equal(0.70 * 309.5 / 254.5, row.CorrectedResistancePart1!.Value, 9);
        // Two taps by three phases, one of them measured.
        Assert.Equal(6, table.Rows.Count);
    }
}
