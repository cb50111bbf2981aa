using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Peldetix.Instrument.Tests;

/// <summary>
/// A self test as its user starts it: the route with one self test of the AC or DC list, its lines on the master hub
/// (points measured through the TR check, procedural points, points with protection commands; quick WR measurements
/// through the relays with their cleaning; the channel test's points from the instrument's records and stored
/// calibration).
/// </summary>
[Collection("Instrument")]
public class SelfTestRunTests(InstrumentServer server)
{
    [Theory]
    [InlineData("TrTestAc")]
    [InlineData("TrTestAcNoise")]
    [InlineData("TrTestProtH")]
    [InlineData("WrCleanH")]
    public async Task ASelfTestRunsThroughItsPointsAndEachPasses(string selfTest)
    {
        using var client = await server.LoginAsync();
        await using var hub = await server.ConnectMasterHubAsync(client);
        hub.Keep("SelfTestResult");

        var start = await client.PostAsJsonAsync("/api/v1/device/start-self-tests", new { selfTestsToRun = new[] { selfTest } });
        Assert.True(await start.Content.ReadFromJsonAsync<bool>(), await start.Content.ReadAsStringAsync());

        // the last point counted ends the run
        var last = await hub.WaitForAsync("SelfTestResult", TimeSpan.FromMinutes(4),
            m => m.GetProperty("testCount").GetInt32() > 0 && m.GetProperty("testFinished").GetInt32() == m.GetProperty("testCount").GetInt32());
        var points = hub.Received.Where(r => r.Name == "SelfTestResult" && r.Message.GetProperty("testFinished").GetInt32() > 0)
            .Select(r => r.Message.GetProperty("line").GetString()!).ToList();
        Assert.Equal(last.GetProperty("testCount").GetInt32(), points.Count);
        // a noise point reports its level with no verdict (?)
        Assert.All(points, p => Assert.Matches(@"(Pass|\?)$", p.TrimEnd()));
        for (var i = 0; i < 50 && server.Adapter.IsMeasurementRunning; i++) await Task.Delay(100);
        Assert.False(server.Adapter.IsMeasurementRunning);
    }

    [Fact]
    public async Task TheChannelTestEndsWithAValueAndAVerdictForEachPoint()
    {
        using var client = await server.LoginAsync();
        await using var hub = await server.ConnectMasterHubAsync(client);
        hub.Keep("SelfTestResult");

        var start = await client.PostAsJsonAsync("/api/v1/device/start-self-tests", new { selfTestsToRun = new[] { "WrUUChannels" } });
        Assert.True(await start.Content.ReadFromJsonAsync<bool>(), await start.Content.ReadAsStringAsync());

        // the offset and gain points wait for the zero and reference checks' records; the stored calibration's points come last
        await hub.WaitForAsync("SelfTestResult", TimeSpan.FromMinutes(1), m => m.GetProperty("line").GetString()!.Contains("CalVal.I2.Shunt1"));
        var lines = hub.Received.Where(r => r.Name == "SelfTestResult").Select(r => r.Message.GetProperty("line").GetString()!.TrimEnd()).ToList();
        var points = lines.Where(l => l.StartsWith("OfsMeas.") || l.StartsWith("GainMeas.") || l.StartsWith("CalVal.")).ToList();
        Assert.Equal(16 + 8 + 40, points.Count);
        Assert.All(points, p => Assert.Matches(@"(Ofs|Diff)=\s*-?\d+\.\d+ ?(uV|uA|%).*Pass$", p));
        // a stored offset as the instrument reports it
        var offset = double.Parse(InstrumentStandIn.Setting("wr_cal_ofs").Split(',')[0], CultureInfo.InvariantCulture);
        Assert.Contains($"{offset:F1} uV", Assert.Single(points, p => p.StartsWith("CalVal.U1.Ofs.G0")));
        for (var i = 0; i < 50 && server.Adapter.IsMeasurementRunning; i++) await Task.Delay(100);
        Assert.False(server.Adapter.IsMeasurementRunning);
    }
}
