/*
 * Checks that a winding resistance reading on a phase-shifting transformer lands in the result
 * table of the winding pair picked in the view, with its temperature-corrected value.
 * MethodHarness builds the method over a recording control; a view update picks the pair,
 * StartAsync and ProcessResult feed one reading, and then the result views are generated and read
 * back.
 */
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.WindingResistance.DbModels;
using Peldetix.MeasurementMethod.WindingResistancePst;
using Peldetix.MeasurementMethod.WindingResistancePst.Dtos;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.PhaseShiftingTransformer;
using Peldetix.TestObject.PhaseShiftingTransformer.DbModels;
using static Peldetix.MeasurementMethod.WindingResistance.Tests.MethodHarness;

namespace Peldetix.MeasurementMethod.WindingResistance.Tests;

public class WrpsTests
{
    [Fact]
    public async Task ReadingOfTheSelectedWindingPairIsStoredUnderThatPair()
    {
        var control = new RecordingControl(LicenseOption.Firmware);
        var transformer = new PhaseShiftingTransformerModel
        {
            Id = "testobject:test",
            PhaseCount = 3,
            ReferenceTemperature = 75.0,
            Windings = [Winding(WindingType.Star), Winding(WindingType.StarNull)]
        };
        var info = CreateMeasurementInfo(WrpsFactory.Instance, new PhaseShiftingTransformerMethodInfo(transformer, 0, 1), control.GetValidOptions());
        var method = await CreateMethodAsync(WrpsFactory.Instance, info, control);

        // The load side phase-phase pair is chosen in the view, then measured.
        method.UpdateView(new MeasurementViewUpdate { Parameters = { ["connection"] = "PST_RX_PP" } });
        await method.StartAsync(new StartMeasurementParameters { Mode = "A" });
        method.ProcessResult(WrResult("A", mAtosMeasMode._L_l, r1: 0, r2: 0.05, temperature: 20.0));
        // Waits until the control has recorded the WrpsResult message, so the reading has been
        // handled before any table is read.
        await control.WaitForMessageAsync<WrResult>("WrpsResult");

        var tables = method.ResultProvider.GetResults().Views.Where(x => x.Name == "WRPS-Table").Select(view =>
        {
            // TableData is read only after Generate has run for that view.
            view.Generate(CancellationToken.None);
            return (WrpsTableData)view.TableData!;
        }).ToList();
        // PST_RX_PN exists because the load side has a neutral; the source side has none.
        Assert.Equal(new[] { "PST_RH_PP", "PST_RX_PP", "PST_RX_PN", "PST_RHX" }, tables.Select(x => x.Connection));
        // Only rows with a timestamp were measured, so Single fails if the reading also landed in
        // another row or table.
        var measured = Assert.Single(tables.SelectMany(x => x.Rows.Select(row => (x.Connection, row))), x => x.row.Timestamp != null);
        Assert.Equal(("PST_RX_PP", 1, "A", 0.05), (measured.Connection, measured.row.WindingIndex, measured.row.Phase, measured.row.ActualResistance!.Value));
        // The expected value is 0.05 × (75 + 234.5) / (20 + 234.5): the reference temperature and
        // the 20 °C reading, each shifted by 234.5, compared to nine decimals.
        Assert.Equal(0.05 * 309.5 / 254.5, measured.row.CorrectedResistance!.Value, 9);
    }
}
