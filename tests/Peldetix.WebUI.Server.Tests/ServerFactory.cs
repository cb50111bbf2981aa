using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Peldetix.WebUI.Server.Tests;

/// <summary>
/// The program as Program.CreateHostBuilder builds it, with its Startup, served in memory. The
/// settings file and update log go to a folder of the test; a remote address, when given, is
/// set on every request as if it came from another machine. The start-up work (database check,
/// opening the instrument's serial port) is left out: the port belongs to the instrument tests;
/// the measurement factory it initializes is initialized here. Each factory has a CouchDB database
/// of its own (on the server the settings name), removed again with it.
/// </summary>
internal sealed class ServerFactory : WebApplicationFactory<Startup>
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "peldetix-webui-tests-" + Guid.NewGuid().ToString("N"));

    // The measurement factory's registries are static: the start-up work fills them once a process.
    private static readonly Lazy<bool> MeasurementFactoryInitialized = new(() =>
    {
        Peldetix.WebUI.Server.Services.Measurements.MeasurementServerFactory.Initialize();
        return true;
    });
    private readonly HttpClient _couchDb = new();
    private string _databaseUrl = "";

    public IPAddress? RemoteAddress { get; init; }

    /// <summary>The file browser's USB root; the test's folder unless given.</summary>
    public string? UsbRoot { get; init; }

    public string Folder => _folder;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        Directory.CreateDirectory(_folder);
        _ = MeasurementFactoryInitialized.Value;
        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        var couchDb = settings.RootElement.GetProperty("CouchDb");
        _databaseUrl = $"{new Uri(couchDb.GetProperty("DatabaseUrl").GetString()!).GetLeftPart(UriPartial.Authority)}/peldetix_tests_{Guid.NewGuid():N}";
        var credentials = $"{couchDb.GetProperty("Username").GetString()}:{couchDb.GetProperty("Password").GetString()}";
        _couchDb.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
        _couchDb.PutAsync(_databaseUrl, null).GetAwaiter().GetResult().EnsureSuccessStatusCode();

        // Added after appsettings.json, so these win over its values.
        builder.ConfigureAppConfiguration(configuration => configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["CouchDb:DatabaseUrl"] = _databaseUrl,
            ["SettingsFile"] = Path.Combine(_folder, "settings.json"),
            ["UpdateLogFile"] = Path.Combine(_folder, "update.log"),
            ["FileBrowser:RootDirectory"] = UsbRoot ?? _folder,
        }));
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

    /// <summary>A client logged in (Bearer) with LoginTests' login.</summary>
    public async Task<HttpClient> LoginAsync()
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await LoginTests.LoginAsync(client));
        return client;
    }

    /// <summary>A connection to one of the server's hubs, not yet started.</summary>
    public HubConnection CreateHubConnection(string path, string? token = null) =>
        new HubConnectionBuilder()
            .WithUrl(new Uri(Server.BaseAddress, path), options =>
            {
                options.Transports = HttpTransportType.LongPolling;
                options.HttpMessageHandlerFactory = _ => Server.CreateHandler();
                options.AccessTokenProvider = () => Task.FromResult(token);
            })
            .Build();

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing && _databaseUrl != "")
        {
            _couchDb.DeleteAsync(_databaseUrl).GetAwaiter().GetResult();
        }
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
