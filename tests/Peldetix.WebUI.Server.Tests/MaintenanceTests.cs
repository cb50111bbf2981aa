using System.IO.Compression;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Peldetix.WebUI.Server.Services;

namespace Peldetix.WebUI.Server.Tests;

/// <summary>
/// Maintenance service codes and the log export: the stick is a folder under the test's USB
/// root, the logs are zipped onto it by the device-OS stand-in's log collector.
/// </summary>
public sealed class MaintenanceTests : IDisposable
{
    private readonly ServerFactory _factory = new();

    public void Dispose() => _factory.Dispose();

    [Fact]
    public async Task ServiceCode3000AsksToInvertTheTrpsSignAndTheConfirmationIsStoredAndAnUnknownCodeIsRefused()
    {
        var client = await _factory.LoginAsync();

        var dialog = await client.PostOkAsync("/api/v1/maintenance/service-code", new { serviceCode = "3000" });
        Assert.Equal(("ConfirmationDialog", "trpsInvertSign"), (dialog.Str("type"), dialog.GetProperty("parameters").Str("confirmationId")));
        await client.PostOkAsync("/api/v1/maintenance/confirm-processing", new { confirmationId = "trpsInvertSign" });

        var again = await client.PostOkAsync("/api/v1/maintenance/service-code", new { serviceCode = "3000" });
        Assert.Equal("trpsRestoreSign", again.GetProperty("parameters").Str("confirmationId"));
        Assert.Contains("TrpsInvertResultSign", await File.ReadAllTextAsync(Path.Combine(_factory.Folder, "settings.json")));

        var unknown = await client.PostAsync("/api/v1/maintenance/service-code", Client.Json("""{ "serviceCode": "1234" }"""));
        Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
        Assert.Contains("Unable to run service code 1234.", await unknown.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ExportLogsWritesTheZipOnTheStick()
    {
        var client = await _factory.LoginAsync();
        var stick = Directory.CreateDirectory(Path.Combine(_factory.Folder, "usb1"));

        Assert.True((await client.PostAsync("/api/v1/maintenance/export-logs", null).OkJsonAsync()).GetBoolean());

        var zips = stick.GetFiles("drabedex-logs_*.zip");
        Assert.True(zips.Length == 1, string.Join(", ", Directory.GetFileSystemEntries(_factory.Folder, "*", SearchOption.AllDirectories)));
        using var archive = ZipFile.OpenRead(zips[0].FullName);
        Assert.Contains(archive.Entries, x => x.Name == "system-info.txt");
    }

    /// <summary>
    /// Stops nothing: refusing the stop ends the service code before the starter is run.
    /// </summary>
    private sealed class StopRefused : IHostApplicationLifetime
    {
        public CancellationToken ApplicationStarted => CancellationToken.None;
        public CancellationToken ApplicationStopping => CancellationToken.None;
        public CancellationToken ApplicationStopped => CancellationToken.None;
        public void StopApplication() => throw new OperationCanceledException("stop refused");
    }

    /// <summary>
    /// Service code 5610 stops the server to hand the screen to the console (the starter's
    /// "console", which switches the terminal, is never run here).
    /// </summary>
    [Fact]
    public async Task OpenConsoleCodeStopsTheServerForTheConsole()
    {
        var maintenance = ActivatorUtilities.CreateInstance<MaintenanceService>(_factory.Services, new StopRefused());

        var stop = await Assert.ThrowsAsync<OperationCanceledException>(() => maintenance.RunServiceCodeAsync("5610"));

        Assert.Contains("MaintenanceService.OpenConsole()", stop.StackTrace);
    }
}
