/*
 * Drives a three-phase turns-ratio run through the HTTP routes and checks what the master hub
 * reports. The test creates a 17-tap transformer, keeps only TrRatio in its plan, adds an
 * inspection, enters the method, sets the H-side tap to index 8, starts ABC and steps through the
 * phases, then waits for the adapter to go idle. The live readings, the re-entered view and the
 * TR-Table rows must all carry tap index 8, a near-zero error and a pass. The outer finally leaves
 * the method even on failure, so later tests in the collection start outside it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Peldetix.Instrument.Tests;

/// <summary>
/// A turns-ratio run as its user makes it: a D:yn11 power transformer (10 kV / 1 kV, 17 H-side
/// taps), an inspection with TR, the H-side tap chosen, start ABC, Next per phase and Stop at the
/// last, then the results. The stand-in measures its winding turns ratio, 17.32 at the middle tap.
/// </summary>
[Collection("Instrument")]
public class TurnsRatioTests(InstrumentServer server)
{
    [Fact]
    public async Task AnAbcRunIsStoredAtTheChosenTapAndJudgedAgainstItsRatedTurnsRatio()
    {
        using var client = await server.LoginAsync();
        await using var hub = await server.ConnectMasterHubAsync(client);
        hub.Keep("TrResult", "TrViewResults", "ResultView");

        // Rated voltage is 9000 + 125·i: index 0 is 9000 V, index 8 is 10000 V (the middle, 10 kV)
        // and index 16 is 11000 V.
        var taps = Enumerable.Range(0, 17).Select(i => new { label = $"{i + 1}", ratedVoltage = 9000.0 + 125 * i }).ToArray();
        var testObject = await PostAsync(client, "/api/v1/test-objects", new
        {
            kind = "PowerTransformer", name = "T1", phaseCount = 3, maxRatedPower = 1000.0,
            windings = new object[]
            {
                new { enabled = true, windingType = "Delta", taps },
                new { enabled = true, windingType = "StarNull", phaseDisplacement = 11, taps = new[] { new { label = "1", ratedVoltage = 1000.0 } } },
            },
        });
        var testObjectId = testObject["_id"]!.GetValue<string>();
        // all-methods returns an array of plans; the first one is taken.
        var plan = (await client.GetFromJsonAsync<JsonArray>($"/api/v1/test-objects/{testObjectId}/all-methods"))![0]!;
        var tr = plan["measurements"]!.AsArray().First(x => x!["kind"]!.GetValue<string>() == "TrRatio")!;
        // Only a clone of TrRatio is kept, so measurementMethodIndex 0 selects it; DeepClone is
        // needed because a JsonNode that already has a parent cannot be added to another array.
        plan["measurements"] = new JsonArray(tr.DeepClone());
        // The plan is cloned for the same reason, since it still belongs to the array read above.
        var inspection = await PostAsync(client, $"/api/v1/test-objects/{testObjectId}/add-inspection", new JsonObject { ["name"] = "I1", ["testPlans"] = new JsonArray(plan.DeepClone()) });
        // The same selection is reused for enter-method and for the results view request.
        var selected = new { testObjectId, inspectionId = inspection["_id"]!.GetValue<string>(), testPlanIndex = 0, measurementMethodIndex = 0 };

        try
        {
            (await client.PostAsJsonAsync("/api/v1/measurement/enter-method", selected)).EnsureSuccessStatusCode();
            (await client.PostAsync("/api/v1/measurement/taps/change-positions?hSideTapIndex=8", null)).EnsureSuccessStatusCode();
            // The start route answers with a bool that must be true.
            Assert.True(await (await client.PostAsJsonAsync("/api/v1/measurement/start", new { mode = "ABC" })).Content.ReadFromJsonAsync<bool>());
            try
            {
                foreach (var phase in new[] { "A", "B", "C" })
                {
                    // Waits for this phase's reading that has a numeric voltageRatio; messages
                    // whose voltageRatio is not a number are passed over.
                    await hub.WaitForAsync("TrResult", TimeSpan.FromSeconds(60), x => x.GetProperty("phase").GetString() == phase && x.GetProperty("voltageRatio").ValueKind == JsonValueKind.Number);
                    // The last phase has no Next: Stop ends the run and stores its reading.
                    (await client.PostAsync(phase == "C" ? "/api/v1/measurement/stop" : "/api/v1/measurement/go-next", null)).EnsureSuccessStatusCode();
                }

                // Polls up to 60 s for the adapter to go idle after Stop.
                var end = DateTime.Now.AddSeconds(60);
                while (server.Adapter.IsMeasurementRunning && DateTime.Now < end)
                    await Task.Delay(100);
                Assert.False(server.Adapter.IsMeasurementRunning);
            }
            finally
            {
                // A run still going here, e.g. after a timed-out wait, is stopped before the outer
                // finally leaves the method.
                if (server.Adapter.IsMeasurementRunning)
                    await client.PostAsync("/api/v1/measurement/stop", null);
            }

            // Live: every reading carries the tap it was measured at and its error against 17.32.
            var live = hub.Received.Where(x => x.Name == "TrResult" && x.Message.GetProperty("voltageRatio").ValueKind == JsonValueKind.Number).Select(x => x.Message).ToList();
            // Every numeric live reading is checked, not only the last of each phase.
            Assert.All(live, x => AssertJudged(x, 8));

            // Entering again shows the stored results of the chosen tap, and the table holds them there.
            (await client.PostAsync("/api/v1/measurement/leave-method", null)).EnsureSuccessStatusCode();
            // Clearing drops the TrViewResults from the first entry, so the wait below sees only
            // the one sent on re-entry.
            hub.Received.Clear();
            (await client.PostAsJsonAsync("/api/v1/measurement/enter-method", selected)).EnsureSuccessStatusCode();
            var view = await hub.WaitForAsync("TrViewResults", TimeSpan.FromSeconds(30));
            // Exactly one tap entry may carry index 8.
            var tap8 = view.GetProperty("tapResults").EnumerateArray().Single(x => x.GetProperty("hSideTapIndex").GetInt32() == 8);
            // AssertJudged returns true, so Count both asserts each phase result and counts them;
            // 3 means A, B and C.
            Assert.Equal(3, tap8.GetProperty("phaseResults").EnumerateArray().Count(x => AssertJudged(x, 8)));

            (await client.PostAsJsonAsync("/api/v1/measurement/results/views", selected)).EnsureSuccessStatusCode();
            // The views request yields several ResultView messages; only TR-Table is used.
            var table = await hub.WaitForAsync("ResultView", TimeSpan.FromSeconds(30), x => x.GetProperty("name").GetString() == "TR-Table");
            // Rows without a numeric voltageRatio, i.e. taps not measured, are left out.
            var rows = table.GetProperty("tableData").GetProperty("rows").EnumerateArray().Where(x => x.GetProperty("voltageRatio").ValueKind == JsonValueKind.Number).ToList();
            Assert.Equal(3, rows.Count(x => AssertJudged(x, 8)));
        }
        finally
        {
            await client.PostAsync("/api/v1/measurement/leave-method", null);
        }
    }

    /// <summary>
    /// Always returns true so it can serve as a predicate in Count; a failing check throws instead.
    /// </summary>
    private static bool AssertJudged(JsonElement result, int hSideTapIndex)
    {
        Assert.Equal(hSideTapIndex, result.GetProperty("hSideTapIndex").GetInt32());
        // The error must lie within ±0.001 of zero.
        Assert.InRange(result.GetProperty("error").GetDouble(), -0.001, 0.001);
        Assert.True(result.GetProperty("testPassed").GetBoolean());
        return true;
    }

    /// <summary>
    /// Posts the body as JSON, throws HttpRequestException on a non-success status, and returns the
    /// parsed answer.
    /// </summary>
    private static async Task<JsonNode> PostAsync(HttpClient client, string route, object body)
    {
        var response = await client.PostAsJsonAsync(route, body);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonNode>())!;
    }
}
