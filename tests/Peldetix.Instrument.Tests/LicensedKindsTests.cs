using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Dtos;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;
using Peldetix.MeasurementMethod.HeatRunTest.DbModels;
using Peldetix.MeasurementMethod.HeatRunTest.Dtos;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.DbModels;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.Dtos;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.PowerTransformer.DbModels;
using Xunit;

namespace Peldetix.Instrument.Tests;

/// <summary>
/// The kinds sold as options run only behind the licence check: a test grants the option, then
/// runs the job through the server's routes, the driver and the instrument stand-in, and reads
/// the stored result back as the CSV a client downloads.
/// </summary>
[Collection("Instrument")]
public class LicensedKindsTests(InstrumentServer server)
{
    /// <summary>The stand-in's transformer: D:yn11, 10 kV / 1 kV, an on-load tap changer on the H side.</summary>
    internal static PowerTransformerModel Transformer() => new()
    {
        Name = "T-Dyn11",
        PhaseCount = 3,
        MaxRatedPower = 1000,
        ReferenceTemperature = 75.0,
        Windings =
        [
            new TransformerWinding
            {
                Enabled = true, WindingType = WindingType.Delta, TemperatureCoefficient = 235.0,
                Taps = [new TransformerTap { Label = "1", RatedVoltage = 10125 }, new TransformerTap { Label = "2", RatedVoltage = 10000 }],
                TapChanger = new TapChanger { Type = TapChangerType.OnLoad, IsAutomatic = true }
            },
            new TransformerWinding { Enabled = true, WindingType = WindingType.StarNull, PhaseDisplacement = 11, TemperatureCoefficient = 235.0, Taps = [new TransformerTap { Label = "1", RatedVoltage = 1000 }] }
        ]
    };

    internal static double Conf(string key, int leg) =>
        double.Parse(InstrumentStandIn.Setting(key).Split(',')[leg], CultureInfo.InvariantCulture);

    /// <summary>The rows of the stored results' CSV that carry a value in the column, by column name.</summary>
    internal static List<Dictionary<string, string>> Rows(string csv, string column)
    {
        var lines = csv.Split('\n').Select(x => x.Split(';').Select(c => c.Trim().Trim('"')).ToArray()).ToList();
        var header = lines.First(x => x.Contains(column));
        return lines.SkipWhile(x => x != header).Skip(1)
            .Select(x => header.Zip(x).Where(p => p.First != "").ToDictionary(p => p.First, p => p.Second))
            .Where(x => x.TryGetValue(column, out var v) && v != "").ToList();
    }

    internal static double Value(Dictionary<string, string> row, string column) => double.Parse(row[column], CultureInfo.InvariantCulture);

    /// <summary>Starts the entered method, waits until it has run and answers the stored results as CSV.</summary>
    internal async Task<string> RunAsync(HttpClient client, SelectedMeasurement selected, MeasurementSettingsUpdate settings, StartMeasurementParameters start)
    {
        await using var hub = await server.ConnectMasterHubAsync(client);
        hub.Keep("StatusFlags");
        Assert.Equal(HttpStatusCode.OK, (await server.PostAsync(client, "/api/v1/measurement/update-settings", settings)).StatusCode);
        try
        {
            var started = await server.PostAsync(client, "/api/v1/measurement/start", start);
            Assert.True(started.IsSuccessStatusCode, await started.Content.ReadAsStringAsync());
            await hub.WaitForAsync("StatusFlags", TimeSpan.FromSeconds(10), x => x.GetProperty("measurementRunning").GetBoolean());
            hub.Received.Clear();
            await hub.WaitForAsync("StatusFlags", TimeSpan.FromSeconds(120), x => !x.GetProperty("measurementRunning").GetBoolean());
            var csv = await client.PostAsync("/api/v1/measurement/results/csv-download", JsonContent.Create(new { name = "r.csv", selectedMeasurement = selected }, options: server.Json));
            Assert.Equal(HttpStatusCode.OK, csv.StatusCode);
            return await csv.Content.ReadAsStringAsync();
        }
        finally
        {
            // leaving stops a run that did not end, so the next test finds the instrument idle
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/v1/measurement/leave-method", null)).StatusCode);
        }
    }

    [Fact]
    public async Task FrslSweepsTheShortCircuitImpedanceOverItsFrequencies()
    {
        var client = await server.LoginAsync();
        var grant = server.Grant(LicenseOption.FrequencyResponseOfStrayLosses);
        var selected = await server.EnterMethodAsync(client, Transformer(), MeasurementKind.FRSL);
        grant.Dispose();
        var refused = await server.PostAsync(client, "/api/v1/measurement/start", new StartMeasurementParameters { Mode = "A" });
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

        using var _ = server.Grant(LicenseOption.FrequencyResponseOfStrayLosses);
        var csv = await RunAsync(client, selected,
            new FrslSettingsUpdateDto { Kind = MeasurementKind.FRSL, Settings = new FrslMethodSettings { TestFrequencies = [50.0, 100.0] } },
            new StartMeasurementParameters { Mode = "A" });

        var rows = Rows(csv, "R [Ω]");
        Assert.Equal(["50", "100"], rows.Select(x => x["Frequency [Hz]"]));
        // Between two terminals of the delta, one leg's short-circuit impedance lies parallel to the other two.
        Assert.Equal(2.0 / 3.0 * Conf("zsc_r", 0), Value(rows[0], "R [Ω]"), 0.02);
        Assert.Equal(2.0 / 3.0 * Conf("zsc_x", 0), Value(rows[0], "X [Ω]"), 0.2);
        // The leakage inductance does not depend on the test frequency.
        Assert.Equal(Value(rows[0], "L [H]"), Value(rows[1], "L [H]"), 1e-4);
    }

    [Fact]
    public async Task SciMeasuresTheShortCircuitImpedanceOfEachPhase()
    {
        var client = await server.LoginAsync();
        using var _ = server.Grant(LicenseOption.ShortCircuitImpedance);
        var selected = await server.EnterMethodAsync(client, Transformer(), MeasurementKind.SciShortCircuitImpedance);

        var csv = await RunAsync(client, selected,
            new SciSettingsUpdate { Kind = MeasurementKind.SciShortCircuitImpedance, Settings = new SciMethodSettings { TestVoltage = 10.0, TestFrequency = 50.0 } },
            new StartMeasurementParameters { Mode = "ABC" });

        var rows = Rows(csv, "Z [Ohm]");
        Assert.Equal(["A", "B", "C"], rows.Select(x => x["Phase"]));
        Assert.Equal(2.0 / 3.0 * Conf("zsc_r", 0), Value(rows[0], "R [Ohm]"), 0.02);
        Assert.Equal(2.0 / 3.0 * Conf("zsc_x", 0), Value(rows[0], "X [Ohm]"), 0.2);
    }

    [Fact]
    public async Task SciBelow50HzFeedsEachPhaseTheSameReducedVoltage()
    {
        var client = await server.LoginAsync();
        using var _ = server.Grant(LicenseOption.ShortCircuitImpedance);
        var selected = await server.EnterMethodAsync(client, Transformer(), MeasurementKind.SciShortCircuitImpedance);

        var csv = await RunAsync(client, selected,
            new SciSettingsUpdate { Kind = MeasurementKind.SciShortCircuitImpedance, Settings = new SciMethodSettings { TestVoltage = 10.0, TestFrequency = 25.0 } },
            new StartMeasurementParameters { Mode = "ABC" });

        // below 50 Hz the test voltage is scaled by f / 50, for every phase from the set voltage
        var rows = Rows(csv, "U [V]");
        Assert.Equal(["A", "B", "C"], rows.Select(x => x["Phase"]));
        Assert.All(rows, x => Assert.Equal(5.0, Value(x, "U [V]"), 0.1));
    }

    [Fact]
    public async Task HeatRunStoresTheWindingResistanceOfEachInterval()
    {
        var client = await server.LoginAsync();
        using var _ = server.Grant(LicenseOption.AutomaticHeatRunTest);
        var selected = await server.EnterMethodAsync(client, Transformer(), MeasurementKind.HeatRunTest);

        var csv = await RunAsync(client, selected,
            new HrtSettingsUpdateDto { Kind = MeasurementKind.HeatRunTest, Settings = new HrtMethodSettings { MeasurementInterval = 2, MeasurementCount = 3 } },
            new StartMeasurementParameters { Mode = "A" });

        var rows = Rows(csv, "Pri RMeas [Ω]");
        Assert.Equal(3, rows.Count);
        // Between two terminals of the delta, one leg lies parallel to the other two; copper at the winding temperature.
        var resistance = 2.0 / 3.0 * Conf("r_h", 0) * (235.0 + Conf("winding_temp", 0)) / (235.0 + Conf("r_reference_temp", 0));
        Assert.All(rows, x => Assert.Equal(resistance, Value(x, "Pri RMeas [Ω]"), resistance / 100));
    }

    [Fact]
    public async Task DynamicResistanceRecordsATapChange()
    {
        var client = await server.LoginAsync();
        using var _ = server.Grant(LicenseOption.DynamicResistanceMeasurement);
        // No test plan offers it: the client adds the method to the inspection.
        var selected = await server.EnterMethodAsync(client, Transformer(), MeasurementKind.DynamicResistanceMeasurement, new DrmMethodModel());

        var start = new StartMeasurementParameters { Mode = "Taps" };
        start.Parameters["tapsControl"] = new TapsControlParameters { TapMode = "A", DirectionUp = true, ChangeAutomatically = true, ReverseAutomatically = true };
        var csv = await RunAsync(client, selected,
            new DrmSettingsUpdateDto { Settings = DrmMethodSettings.DefaultSettings },
            start);

        // The recorded transition: the test current dips by the share the stand-in's diverter switch takes.
        var row = Rows(csv, "Idrop [%]")[0];
        Assert.Equal(("A", "1", "2"), (row["Phase"], row["Tap From"], row["Tap To"]));
        Assert.Equal(100.0 * (1.0 - Conf("tap_current_dip", 0)), Value(row, "Idrop [%]"), 1.0);
    }
}
