using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Peldetix.Instrument.Tests;

/// <summary>
/// The built-in WR tests as their user starts them: the list of service code 9060, its tests started through the
/// route, the values the instrument measured on the master hub.
/// </summary>
[Collection("Instrument")]
public class BuiltInTestRunTests(InstrumentServer server)
{
    [Fact]
    public async Task TheBuiltInWrChecksPrintTheChannelsValues()
    {
        using var client = await server.LoginAsync();
        await using var hub = await server.ConnectMasterHubAsync(client);
        hub.Keep("SelfTestResult");

        var list = await client.PostAsJsonAsync("/api/v1/maintenance/service-code", new { serviceCode = "9060" });
        var tests = (await list.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("parameters").GetProperty("testGroups")[0]
            .GetProperty("tests").EnumerateArray().Select(t => t.GetProperty("id").GetString()!).ToArray();
        var start = await client.PostAsJsonAsync("/api/v1/device/start-self-tests", new { selfTestsToRun = tests });
        Assert.True(await start.Content.ReadFromJsonAsync<bool>(), await start.Content.ReadAsStringAsync());

        await hub.WaitForAsync("SelfTestResult", TimeSpan.FromSeconds(60), m => m.GetProperty("testFinished").GetInt32() == tests.Length);
        var lines = hub.Received.Where(r => r.Name == "SelfTestResult").Select(r => r.Message.GetProperty("line").GetString()!).ToList();
        // the zero check's offsets of all four channels, the reference check's deviation of the voltage channels, on four gains each
        string[] Records(string kind) => lines.Single(l => l.Contains(kind + ";")).Split(';').Skip(1).ToArray();
        Assert.Equal(["SumU1", "SumU2", "SumI1", "SumI2"], Records("CheckZero").Select(r => r.Split(',')[0]));
        Assert.Equal(["VrefU1", "VrefU2"], Records("CalRef").Select(r => r.Split(',')[0]));
        Assert.All(Records("CheckZero").Concat(Records("CalRef")), r => Assert.Equal(4, r.Split(',').Skip(1)
            .Count(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _))));
        for (var i = 0; i < 50 && server.Adapter.IsMeasurementRunning; i++) await Task.Delay(100);
        Assert.False(server.Adapter.IsMeasurementRunning);
    }
}
