using System.Net;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.PowerTransformer.DbModels;
using Xunit;

namespace Peldetix.Instrument.Tests;

/// <summary>
/// The kinds sold as options run only behind the licence check: a test grants the option, then
/// runs the job through the server's routes, the driver and the instrument stand-in.
/// </summary>
[Collection("Instrument")]
public class LicensedKindsTests(InstrumentServer server)
{
    /// <summary>The stand-in's transformer: D:yn11, 10 kV / 1 kV.</summary>
    private static PowerTransformerModel Transformer() => new()
    {
        Name = "T-Dyn11",
        PhaseCount = 3,
        MaxRatedPower = 1000,
        ReferenceTemperature = 75.0,
        Windings =
        [
            new TransformerWinding { Enabled = true, WindingType = WindingType.Delta, TemperatureCoefficient = 235.0, Taps = [new TransformerTap { Label = "1", RatedVoltage = 10000 }] },
            new TransformerWinding { Enabled = true, WindingType = WindingType.StarNull, PhaseDisplacement = 11, TemperatureCoefficient = 235.0, Taps = [new TransformerTap { Label = "1", RatedVoltage = 1000 }] }
        ]
    };

    private async Task<string> RunAsync(HttpClient client, SelectedMeasurement selected, MeasurementSettingsUpdate settings, string mode, string lastMessage)
    {
        await using var hub = await server.ConnectMasterHubAsync(client);
        hub.Keep(lastMessage);
        Assert.Equal(HttpStatusCode.OK, (await server.PostAsync(client, "/api/v1/measurement/update-settings", settings)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await server.PostAsync(client, "/api/v1/measurement/start", new StartMeasurementParameters { Mode = mode })).StatusCode);
        await hub.WaitForAsync(lastMessage, TimeSpan.FromSeconds(120));
        var end = DateTime.Now.AddSeconds(30);
        while (server.Adapter is Peldetix.WebUI.Server.Services.Measurements.IMeasurementService { IsMeasurementRunning: true } && DateTime.Now < end)
            await Task.Delay(100);
        var csv = await client.PostAsync("/api/v1/measurement/results/csv-download", System.Net.Http.Json.JsonContent.Create(new { name = "r.csv", selectedMeasurement = selected }, options: server.Json));
        Assert.Equal(HttpStatusCode.OK, csv.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/v1/measurement/leave-method", null)).StatusCode);
        return await csv.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task FrslSweepsTheShortCircuitImpedance()
    {
        var client = await server.LoginAsync();
        using var _ = server.Grant(LicenseOption.FrequencyResponseOfStrayLosses);
        var selected = await server.EnterMethodAsync(client, Transformer(), MeasurementKind.FRSL);

        var csv = await RunAsync(client, selected,
            new FrslSettingsUpdateDto { Kind = MeasurementKind.FRSL, Settings = new FrslMethodSettings { TestFrequencies = [50.0, 100.0] } },
            "A", "FrslViewResults");

        Assert.Contains("1.95", csv);
    }
}
