using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Peldetix.Instrument.Tests;

/// <summary>
/// The detect routes as the client calls them, against the stand-in's transformer
/// (instrument.conf: a delta H side and a star X side with its neutral, wired as D:yn11).
/// </summary>
[Collection("Instrument")]
public class AutoDetectTests(InstrumentServer server)
{
    private async Task<JsonElement> DetectAsync(HttpClient client, string route, object body)
    {
        // the route answers once the result is in; the instrument ends its run just after
        for (var end = DateTime.Now.AddSeconds(10); server.Adapter.IsMeasurementRunning && DateTime.Now < end;)
            await Task.Delay(50);
        var response = await client.PostAsJsonAsync($"/api/v1/device/detect/{route}", body);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task TheStandInsTransformerIsFoundAsDyn11WithItsPhaseShift()
    {
        Assert.Equal(("D", "Y"), (InstrumentStandIn.Setting("connection_h"), InstrumentStandIn.Setting("connection_x")));
        using var client = await server.LoginAsync();

        var windings = await DetectAsync(client, "winding-configurations", new { kind = "PowerTransformer" });
        Assert.Equal(("D", "yn", 11), (windings.GetProperty("primaryType").GetString(), windings.GetProperty("secondaryType").GetString(),
            windings.GetProperty("vector").ValueKind == JsonValueKind.Number ? windings.GetProperty("vector").GetInt32() : -1));

        var vectorGroup = await DetectAsync(client, "vector-group", new { primaryType = "D", secondaryType = "yn" });
        Assert.Equal(11, vectorGroup.GetProperty("vector").GetInt32());

        // the X side lags the H side by 11 x 30°
        var phaseShift = await DetectAsync(client, "phase-shift", new { primaryType = "D", secondaryType = "yn" });
        Assert.Equal(-30.0, phaseShift.GetProperty("phaseShift").GetDouble(), 0.5);
    }
}
