/*
 * Runs demagnetization end to end through the shared server fixture. Each test logs in, creates a
 * three-phase transformer with a delta H winding and a star X winding, and adds an inspection that
 * holds one demagnetization method. It then drives the measurement routes. The first test follows
 * a run to its last cycle, then checks the flux, the saved inspection and the stored view. The
 * second test stops a winding-resistance run started on the driver itself and then starts and
 * stops a demagnetization run. Both tests wait on Adapter.IsMeasurementRunning before moving on,
 * because the fixture's driver state carries over between tests.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Xunit;

namespace Peldetix.Instrument.Tests;

/// <summary>
/// Demagnetization (012) on the instrument stand-in as its user runs it: a D:yn11 power transformer, an
/// inspection with a demagnetization method, the measurement routes and the master hub.
/// </summary>
[Collection("Instrument")]
public class DemagnetizationTests(InstrumentServer server)
{
    /// <summary>
    /// Used both as the method's setting in CreateInspectionAsync and in the expected flux, so the
    /// two stay in step.
    /// </summary>
    private const double StartCurrent = 2.0;

    [Fact]
    public async Task ADemagnetizationRunsItsCyclesToTheEndAndIsStoredInTheInspection()
    {
        using var client = await server.LoginAsync();
        await using var hub = await server.ConnectMasterHubAsync(client);
        // Handlers are registered before enter-method and start, so messages sent early in the run
        // are already queued.
        hub.Keep("DemagResult", "DemagViewResults");
        var (testObjectId, inspectionId) = await CreateInspectionAsync(client);

        await PostAsync(client, "measurement/enter-method", new { testObjectId, inspectionId });
        await PostAsync(client, "measurement/start", new { mode = "B" });
        // Earlier messages may carry a non-numeric cycleNr, and the pattern check keeps GetInt32
        // from throwing on them; only the message where cycleNr equals totalCycles ends the wait.
        var last = await hub.WaitForAsync("DemagResult", TimeSpan.FromSeconds(120),
            m => m.GetProperty("cycleNr") is { ValueKind: JsonValueKind.Number } cycle && cycle.GetInt32() == m.GetProperty("totalCycles").GetInt32());
        await WaitUntilEndedAsync();

        // the flux of the charging cycles: the magnetising inductance of the stand-in's H winding
        // between the phase's two delta terminals (one leg beside two in series: 2/3) times the start current
        var flux = double.Parse(InstrumentStandIn.Setting("l_dc_h")) * 2 / 3 * StartCurrent;
        // The tolerance is 5% of the expected flux: if l_dc_h were 3, the flux would be 3 × 2/3 ×
        // 2.0 = 4 with a tolerance of 0.2.
        Assert.Equal(flux, last.GetProperty("maximalFlux").GetDouble(), flux * 0.05);
        // the inspection is saved with the last result, as the run ends
        var end = DateTime.Now.AddSeconds(10);
        while (true)
        {
            using var inspection = JsonDocument.Parse(await client.GetStringAsync($"/api/v1/inspections/{Uri.EscapeDataString(inspectionId)}"));
            var method = inspection.RootElement.GetProperty("testPlans")[0].GetProperty("measurements")[0];
            // The loop ends on success or after 10 s, and the assertion then reports the actual
            // count.
            if (method.GetProperty("testsCompleted").GetInt32() == 1 || DateTime.Now > end)
            {
                Assert.Equal(1, method.GetProperty("testsCompleted").GetInt32());
                break;
            }
            await Task.Delay(200);
        }

        // entering the method again shows the stored run
        await PostAsync(client, "measurement/leave-method", new { });
        // Clearing the queue drops the DemagViewResults message that the first enter may have
        // sent, so the wait below sees only the message from re-entering.
        hub.Received.Clear();
        await PostAsync(client, "measurement/enter-method", new { testObjectId, inspectionId });
        var view = await hub.WaitForAsync("DemagViewResults", TimeSpan.FromSeconds(10));
        Assert.Equal(last.GetProperty("totalCycles").GetInt32(), view.GetProperty("cycleNr").GetInt32());
        await PostAsync(client, "measurement/leave-method", new { });
    }

    [Fact]
    public async Task StopEndsARunThatGetsNoResultAndTheNextRunStarts()
    {
        using var client = await server.LoginAsync();
        var (testObjectId, inspectionId) = await CreateInspectionAsync(client);

        // a winding-resistance run whose measuring mode stays idle: the instrument sends no result
        Assert.True(server.Device.StartWRMeasure(DeviceControlDev.eWRMeasureMode.RelH_RelX, new WRMeasureParameter
        {
            MeasureTime = WRMeasureTime.Single,
            GoParameter = mAtosGoParameter.Go_B,
            Caption = new mAtosCaption("WR")
        }));
        await WaitUntilAsync(() => server.Adapter.IsMeasurementRunning);
        // Lets the idle run stay active for a while, so the stop hits a run that has started and
        // has no result.
        await Task.Delay(1000);
        await PostAsync(client, "measurement/stop", new { });
        await WaitUntilEndedAsync();

        await PostAsync(client, "measurement/enter-method", new { testObjectId, inspectionId });
        // Started after the stopped run has ended, this checks that a new run is accepted; the
        // route answers a JSON boolean.
        var started = await PostAsync(client, "measurement/start", new { mode = "A" });
        Assert.True(started.GetBoolean());
        await WaitUntilAsync(() => server.Adapter.IsMeasurementRunning);
        await PostAsync(client, "measurement/stop", new { });
        await WaitUntilEndedAsync();
        await PostAsync(client, "measurement/leave-method", new { });
    }

    private static async Task<(string TestObjectId, string InspectionId)> CreateInspectionAsync(HttpClient client)
    {
        var testObject = await PostAsync(client, "test-objects", new
        {
            kind = "PowerTransformer",
            name = "Demag",
            phaseCount = 3,
            inspectionIds = Array.Empty<string>(),
            namingScheme = new { name = "IEC", primary = new[] { "1U", "1V", "1W", "1N" }, secondary = new[] { "2U", "2V", "2W", "2N" }, tertiary = new[] { "3U", "3V", "3W", "3N" } },
            windings = new[]
            {
                new { enabled = true, windingType = "Delta", phaseDisplacement = 0, taps = new[] { new { label = "1", ratedVoltage = 20000.0 } } },
                new { enabled = true, windingType = "StarNull", phaseDisplacement = 11, taps = new[] { new { label = "1", ratedVoltage = 400.0 } } }
            }
        });
        var testObjectId = testObject.GetProperty("_id").GetString()!;
        var inspection = await PostAsync(client, $"test-objects/{Uri.EscapeDataString(testObjectId)}/add-inspection", new
        {
            name = "Demag",
            testPlans = new[]
            {
                new
                {
                    // Index 0 is the delta winding (20 kV) and index 1 is the star winding (400
                    // V), in the order of the windings array above.
                    hSideWindingIndex = 0,
                    xSideWindingIndex = 1,
                    measurements = new[] { new { kind = "Demagnetization", title = "DM", settings = new { step = "Fine70A", startCurrent = StartCurrent } } }
                }
            }
        });
        return (testObjectId, inspection.GetProperty("_id").GetString()!);
    }

    private static async Task<JsonElement> PostAsync(HttpClient client, string route, object body)
    {
        var response = await client.PostAsJsonAsync($"/api/v1/{route}", body);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{route}: {(int)response.StatusCode} {text}");
        // An empty body yields default, so GetProperty or GetBoolean on it would throw. Clone
        // gives an element that does not depend on the parsed document.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    private async Task WaitUntilEndedAsync() => await WaitUntilAsync(() => !server.Adapter.IsMeasurementRunning);

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        var end = DateTime.Now.AddSeconds(60);
        while (!condition())
        {
            // Once 60 s have passed with the condition still false, the test fails with "timed
            // out" instead of waiting forever.
            Assert.True(DateTime.Now < end, "timed out");
            await Task.Delay(100);
        }
    }
}
