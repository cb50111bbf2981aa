using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Peldetix.Instrument.Tests;

/// <summary>
/// Winding resistance of an auto-transformer as its user runs it: test object, default plan,
/// inspection, the WRA method entered, started, and the readings of the stand-in's windings.
/// </summary>
[Collection("Instrument")]
public class WraTests(InstrumentServer server)
{
    [Fact]
    public async Task SeriesAndCommonPartsOfAnAutoTransformerChargedFromHAreFiledUnderTheirParts()
    {
        using var client = await server.LoginAsync();
        await using var hub = await server.ConnectMasterHubAsync(client);
        hub.Keep("WraViewResults", "StatusFlags");

        // YN:a0:d1
        var definition = new
        {
            kind = "AutoTransformer",
            name = "WRA",
            phaseCount = 3,
            windings = new[] { Winding("StarNull", 0), Winding("StarAuto", 0), Winding("Delta", 1) }
        };
        var id = (await PostAsync(client, "/api/v1/test-objects", definition)).GetProperty("_id").GetString()!;
        var plans = await PostAsync(client, "/api/v1/test-objects/default-testplans", definition);
        var planIndex = plans.EnumerateArray().ToList().FindIndex(x => Kinds(x).Contains("WRA"));
        Assert.True(planIndex >= 0, "no default plan with WRA");
        var inspection = await PostAsync(client, $"/api/v1/test-objects/{Uri.EscapeDataString(id)}/add-inspection", new { name = "WRA", testPlans = plans });
        var selected = new
        {
            testObjectId = id,
            inspectionId = inspection.GetProperty("_id").GetString(),
            testPlanIndex = planIndex,
            measurementMethodIndex = Kinds(plans[planIndex]).IndexOf("WRA")
        };
        (await client.PostAsJsonAsync("/api/v1/measurement/enter-method", selected)).EnsureSuccessStatusCode();
        try
        {
            // The default settings: series and common parts (H_h_a_hl), charged from H.
            var start = await client.PostAsJsonAsync("/api/v1/measurement/start", new { mode = "A" });
            Assert.True(await start.Content.ReadFromJsonAsync<bool>(), await start.Content.ReadAsStringAsync());

            // The view's rows, sent on entering and again once the phase is measured.
            var rows = await hub.WaitForAsync("WraViewResults", TimeSpan.FromSeconds(90), m => m.EnumerateArray().Any(Measured));
            var row = Assert.Single(rows.EnumerateArray(), Measured);
            Assert.Equal("A", row.GetProperty("phase").GetString());
            // Channel 1 reads the series winding (the stand-in's H leg A), channel 2 the common one (X leg A).
            Assert.Equal(1, row.GetProperty("actualResistancePart1").GetDouble() / StandInResistance("r_h"), 3);
            Assert.Equal(1, row.GetProperty("actualResistancePart2").GetDouble() / StandInResistance("r_x"), 3);

            // The winding is discharged before the method is left.
            hub.Received.Clear();
            await hub.WaitForAsync("StatusFlags", TimeSpan.FromSeconds(60), m => !m.GetProperty("measurementRunning").GetBoolean());
        }
        finally
        {
            await client.PostAsync("/api/v1/measurement/leave-method", null);
        }
    }

    private static bool Measured(JsonElement row) => row.GetProperty("timestamp").ValueKind != JsonValueKind.Null;

    private static object Winding(string type, int phaseDisplacement)
        => new { enabled = true, windingType = type, phaseDisplacement, taps = new[] { new { label = "1" } } };

    private static List<string?> Kinds(JsonElement plan)
        => plan.GetProperty("measurements").EnumerateArray().Select(x => x.GetProperty("kind").GetString()).ToList();

    private static async Task<JsonElement> PostAsync(HttpClient client, string route, object body)
    {
        // An answer of the server is sent back as it came.
        using HttpContent content = body is JsonElement json ? new StringContent(json.GetRawText(), Encoding.UTF8, "application/json") : JsonContent.Create(body);
        var response = await client.PostAsync(route, content);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{route}: {(int)response.StatusCode} {text} {await content.ReadAsStringAsync()}");
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>Leg A of a side at the winding temperature (copper), as the stand-in computes it.</summary>
    private static double StandInResistance(string key)
    {
        static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
        return Number(InstrumentStandIn.Setting(key).Split(',')[0])
               * (235 + Number(InstrumentStandIn.Setting("winding_temp"))) / (235 + Number(InstrumentStandIn.Setting("r_reference_temp")));
    }
}
