using System.Net;
using System.Net.Http.Json;

namespace Peldetix.WebUI.Server.Tests;

/// <summary>
/// Settings the client reads and writes: the application's (in the settings file), the device's
/// host name and software version (through the starter's `setting`, recorded by the device-OS stand-in), tap labels;
/// the versions and the profiles.
/// </summary>
public sealed class SettingsTests : IDisposable
{
    private readonly ServerFactory _factory = new();

    public void Dispose() => _factory.Dispose();

    [Fact]
    public async Task ApplicationSettingsAndTheHostNameAreReadBackAndTapLabelsAreGenerated()
    {
        var client = await _factory.LoginAsync();

        await client.PutAsJsonAsync("/api/v1/settings/application", new { enableRemoteAccess = true, startWithRemoteAccessActive = false, language = "de" }).OkJsonAsync();
        var application = await client.GetAsync("/api/v1/settings/application").OkJsonAsync();
        Assert.Equal((true, "de"), (application.GetProperty("enableRemoteAccess").GetBoolean(), application.Str("language")));

        var current = await client.GetAsync("/api/v1/settings/device").OkJsonAsync();
        var hostname = current.Str("hostname");
        // the software's version and build, read through the device OS as the server reads its own
        Assert.Equal(await client.GetStringAsync("/api/v1/info/firmware-version"), $"{current.Str("swVersion")} ({current.Str("swBuild")})");
        try
        {
            var device = await client.PutAsJsonAsync("/api/v1/settings/device", new { hostname = "peldetix-test" }).OkJsonAsync();
            Assert.Equal("peldetix-test", device.Str("hostname"));
        }
        finally
        {
            await client.PutAsJsonAsync("/api/v1/settings/device", new { hostname }).OkJsonAsync();
        }

        var labels = await client.PostOkAsync("/api/v1/settings/taps", new { tapSchema = 0, changeOverSchema = 0, tapCount = 3, minVoltage = 9500, maxVoltage = 10500 });
        Assert.Equal(new[] { ("1", 9500.0), ("2", 10000.0), ("3", 10500.0) }, labels.EnumerateArray().Select(x => (x.Str("label"), x.GetProperty("voltage").GetDouble())));
    }

    [Fact]
    public async Task ProfilesAreListedAndTheCurrentOneIsSet()
    {
        var client = await _factory.LoginAsync();

        var profiles = await client.GetAsync("/api/v1/profiles").OkJsonAsync();
        var id = profiles.GetProperty("items")[0].Str("id");
        await client.PutAsync($"/api/v1/profiles/current/{Uri.EscapeDataString(id)}", null).OkJsonAsync();

        Assert.Equal(id, (await client.GetAsync("/api/v1/profiles/current").OkJsonAsync()).Str("id"));
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PutAsync("/api/v1/profiles/current/unknown", null)).StatusCode);
    }
}
