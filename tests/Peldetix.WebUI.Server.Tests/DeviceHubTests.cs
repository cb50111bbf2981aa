/*
 * Drives the device hub over SignalR with a logged-in client. Activation fails with a HubException
 * while the application settings leave remote access disabled. After a settings PUT enables it,
 * activate and deactivate change the reported status. Every RemoteStatus push is queued and read
 * back as an (isEnabled, isActive) pair.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;

namespace Peldetix.WebUI.Server.Tests;

/// <summary>
/// The local device's hub: it switches remote access on and off once the application settings
/// allow it, and tells its client the remote status.
/// </summary>
public sealed class DeviceHubTests : IDisposable
{
    private readonly ServerFactory _factory = new();

    public void Dispose() => _factory.Dispose();

    [Fact]
    public async Task RemoteAccessIsSwitchedOnAndOffOnlyWhenTheSettingsEnableIt()
    {
        var client = await _factory.LoginAsync();
        var statuses = new BlockingCollection<JsonElement>();
        await using var hub = _factory.CreateHubConnection("/hubs/_device");
        hub.On<JsonElement>("RemoteStatus", statuses.Add);
        await hub.StartAsync();
        // Empties the queue first, so a RemoteStatus pushed by an earlier activate or deactivate
        // is not taken as the answer to this request. Then it waits up to ten seconds for a fresh
        // push.
        async Task<(bool, bool)> StatusAsync()
        {
            while (statuses.TryTake(out _)) { }
            await hub.InvokeAsync("UpdateRemoteStatus");
            Assert.True(statuses.TryTake(out var status, TimeSpan.FromSeconds(10)), "no RemoteStatus");
            return (status.GetProperty("isEnabled").GetBoolean(), status.GetProperty("isActive").GetBoolean());
        }

        await Assert.ThrowsAsync<HubException>(() => hub.InvokeAsync("ActivateRemoteAccess"));
        Assert.Equal((false, false), await StatusAsync());

        await client.PutAsJsonAsync("/api/v1/settings/application", new { enableRemoteAccess = true, language = "en" }).OkJsonAsync();
        await hub.InvokeAsync("ActivateRemoteAccess");
        Assert.Equal((true, true), await StatusAsync());
        await hub.InvokeAsync("DeactivateRemoteAccess");
        Assert.Equal((true, false), await StatusAsync());
    }
}
