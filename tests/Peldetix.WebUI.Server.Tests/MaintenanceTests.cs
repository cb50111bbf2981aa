using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Peldetix.WebUI.Server.Services;

namespace Peldetix.WebUI.Server.Tests;

public sealed class MaintenanceTests : IDisposable
{
    private readonly ServerFactory _factory = new();

    public void Dispose() => _factory.Dispose();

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
