using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Peldetix.WebUI.Server.Tests;

/// <summary>
/// The program as Program.CreateHostBuilder builds it, with its Startup, served in memory. The
/// settings file and update log go to a folder of the test; a remote address, when given, is
/// set on every request as if it came from another machine. The start-up work (database check,
/// opening the instrument's serial port) is left out: the port belongs to the instrument tests.
/// </summary>
internal sealed class ServerFactory : WebApplicationFactory<Startup>
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "peldetix-webui-tests-" + Guid.NewGuid().ToString("N"));

    public IPAddress? RemoteAddress { get; init; }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        Directory.CreateDirectory(_folder);
        builder.UseSetting("SettingsFile", Path.Combine(_folder, "settings.json"));
        builder.UseSetting("UpdateLogFile", Path.Combine(_folder, "update.log"));
        builder.UseSetting("FileBrowser:RootDirectory", _folder);
        builder.ConfigureServices(services =>
        {
            var startup = services.Single(x => x.ServiceType == typeof(IHostedService) && x.ImplementationType == typeof(Services.StartupService));
            services.Remove(startup);
        });
        if (RemoteAddress != null)
        {
            builder.ConfigureServices(services => services.AddSingleton<IStartupFilter>(new RemoteAddressFilter(RemoteAddress)));
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing && Directory.Exists(_folder))
        {
            Directory.Delete(_folder, true);
        }
    }

    private sealed class RemoteAddressFilter(IPAddress address) : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        {
            return app =>
            {
                app.Use((context, nextMiddleware) =>
                {
                    context.Connection.RemoteIpAddress = address;
                    return nextMiddleware(context);
                });
                next(app);
            };
        }
    }
}
