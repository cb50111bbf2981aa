/*
 * Builds the server's service provider through ServerFactory and resolves the services used at
 * start on a background task, so a hang fails the test instead of stalling the run. It then checks
 * which of these interfaces must share one object.
 */
using Microsoft.Extensions.DependencyInjection;
using Peldetix.WebUI.Server.Authentication;
using Peldetix.WebUI.Server.Hubs;
using Peldetix.WebUI.Server.Services;
using Peldetix.WebUI.Server.Services.Measurements;

namespace Peldetix.WebUI.Server.Tests;

public sealed class StartupTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own factory,
    /// released in Dispose.
    /// </summary>
    private readonly ServerFactory _factory = new();

    public void Dispose() => _factory.Dispose();

    /// <summary>
    /// The services the start resolves build from Startup's registrations; a cycle among them
    /// (the device adapter is registered through factories, which the container can't check)
    /// would hang here.
    /// </summary>
    [Fact]
    public async Task StartServicesResolve()
    {
        var services = _factory.Services;

        // The array order sets the indexes that the Assert.Same checks below depend on.
        var resolve = Task.Run(() => new object[]
        {
            services.GetRequiredService<IDeviceControlAdapter>(),
            services.GetRequiredService<IMeasurementService>(),
            services.GetRequiredService<IDeviceInfo>(),
            services.GetRequiredService<ISettingsService>(),
            services.GetRequiredService<Peldetix.Service.Device.IConfigurationService>(),
            services.GetRequiredService<IAuthService>(),
            services.GetRequiredService<ILicenseService>(),
            services.GetRequiredService<IHubController>(),
            services.GetRequiredService<IImportExportService>(),
            services.GetRequiredService<IMaintenanceService>(),
        });

        // WaitAsync throws a TimeoutException after 30 seconds, which fails the test.
        var resolved = await resolve.WaitAsync(TimeSpan.FromSeconds(30));
        // Indexes 0, 1 and 2 are the adapter, measurement and device-info services, which must be
        // one object.
        Assert.Same(resolved[0], resolved[1]);
        Assert.Same(resolved[0], resolved[2]);
        // The settings service and the device configuration service must also resolve to one
        // object.
        Assert.Same(resolved[3], resolved[4]);
    }
}
