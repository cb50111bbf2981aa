using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Peldetix.Instrument.Tests;

/// <summary>
/// A self test as its user starts it: the route with one self test of the AC list, its lines on the master hub.
/// </summary>
[Collection("Instrument")]
public class SelfTestRunTests(InstrumentServer server)
{
    [Fact]
    public async Task TheTrAcSelfTestRunsThroughItsPointsAndEachPasses()
    {
        using var client = await server.LoginAsync();
        await using var hub = await server.ConnectMasterHubAsync(client);
        hub.Keep("SelfTestResult");

        await RunToItsEndAndPassAsync(client, hub, "TrTestAc", TimeSpan.FromSeconds(60));
    }

    /// <summary>A DC group: each point a quick WR measurement through its relays, with the relays' cleaning.</summary>
    [Fact]
    public async Task TheHSideRelayCleaningRunsThroughItsPointsAndEachPasses()
    {
        using var client = await server.LoginAsync();
        await using var hub = await server.ConnectMasterHubAsync(client);
        hub.Keep("SelfTestResult");
        await RunToItsEndAndPassAsync(client, hub, "WrCleanH", TimeSpan.FromMinutes(4));
    }

    private async Task RunToItsEndAndPassAsync(HttpClient client, MasterHubClient hub, string selfTest, TimeSpan timeout)
    {
        var start = await client.PostAsJsonAsync("/api/v1/device/start-self-tests", new { selfTestsToRun = new[] { selfTest } });
        Assert.True(await start.Content.ReadFromJsonAsync<bool>(), await start.Content.ReadAsStringAsync());

        // the last point counted ends the run
        var last = await hub.WaitForAsync("SelfTestResult", timeout,
            m => m.GetProperty("testCount").GetInt32() > 0 && m.GetProperty("testFinished").GetInt32() == m.GetProperty("testCount").GetInt32());
        var points = hub.Received.Where(r => r.Name == "SelfTestResult" && r.Message.GetProperty("testFinished").GetInt32() > 0)
            .Select(r => r.Message.GetProperty("line").GetString()!).ToList();
        Assert.Equal(last.GetProperty("testCount").GetInt32(), points.Count);
        Assert.All(points, p => Assert.EndsWith("Pass", p.TrimEnd()));
        for (var i = 0; i < 50 && server.Adapter.IsMeasurementRunning; i++) await Task.Delay(100);
        Assert.False(server.Adapter.IsMeasurementRunning);
    }
}
