using System.Net.Http.Json;
using System.Text.Json;
using Peldetix.MeasurementMethod.Dtos;
using Xunit;

namespace Peldetix.Instrument.Tests;

/// <summary>
/// A magnetic balance run as its user starts it: a D:yn11 test object and an inspection through the
/// routes, the method entered and started, the readings on the master hub.
/// </summary>
[Collection("Instrument")]
public class MagneticBalanceRunTests(InstrumentServer server)
{
    private static object Winding(string type, double voltage, int displacement = 0) =>
        new { enabled = true, windingType = type, phaseDisplacement = displacement, taps = new[] { new { label = "1", ratedVoltage = voltage } } };

    private static async Task<string> PostAsync(HttpClient client, string route, object body)
    {
        var response = await client.PostAsJsonAsync(route, body);
        Assert.True(response.IsSuccessStatusCode, $"{route}: {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("_id").GetString()!;
    }

    [Fact]
    public async Task AnInjectedDeltaLegInducesInTheOtherLegsTheShareOfTheirMagnetisingReactances()
    {
        using var client = await server.LoginAsync();
        await using var hub = await server.ConnectMasterHubAsync(client);
        hub.Keep("MbResult");

        var testObjectId = await PostAsync(client, "/api/v1/test-objects", new
        {
            kind = "PowerTransformer", name = "Dyn11", phaseCount = 3,
            windings = new[] { Winding("Delta", 20000), Winding("StarNull", 400, 11) }
        });
        var inspectionId = await PostAsync(client, $"/api/v1/test-objects/{Uri.EscapeDataString(testObjectId)}/add-inspection", new
        {
            name = "MB",
            testPlans = new[] { new { hSideWindingIndex = 0, xSideWindingIndex = 1, measurements = new[] { new { kind = "MB", title = "MB", settings = new { voltage = 10.0, frequency = 55.0 } } } } }
        });
        (await client.PostAsJsonAsync("/api/v1/measurement/enter-method", new SelectedMeasurement { TestObjectId = testObjectId, InspectionId = inspectionId })).EnsureSuccessStatusCode();
        try
        {
            var start = await client.PostAsJsonAsync("/api/v1/measurement/start", new StartMeasurementParameters { Mode = "A" });
            Assert.True(await start.Content.ReadFromJsonAsync<bool>(), await start.Content.ReadAsStringAsync());
            var row = await hub.WaitForAsync("MbResult", TimeSpan.FromSeconds(60),
                m => m.GetProperty("phase").GetString() == "A" && m.GetProperty("voltageRelatives")[1].ValueKind == JsonValueKind.Number);

            // Phase A fed across the delta leg 1-2: the legs 2-3 and 3-1 in series share its voltage
            // as their magnetising reactances (instrument.conf) do; the reading is across 2-3.
            var xm = InstrumentStandIn.Setting("xm").Split(',').Select(double.Parse).ToArray();
            Assert.Equal(xm[1] / (xm[1] + xm[2]), row.GetProperty("voltageRelatives")[1].GetDouble(), 3);
            // 10 V at 55 Hz into that leg's reactance beside the other two
            double x = xm[0] * (xm[1] + xm[2]) / xm.Sum() * 55.0 / 50.0;
            Assert.Equal(10.0 / x, row.GetProperty("iTest").GetDouble(), 1e-7);
        }
        finally
        {
            (await client.PostAsync("/api/v1/measurement/leave-method", null)).EnsureSuccessStatusCode();
        }
    }
}
