using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.TestObject.DbModels;
using Peldetix.WebUI.Server;
using Peldetix.WebUI.Server.Services;
using Peldetix.WebUI.Server.WebAPI.Models;
using Xunit;

namespace Peldetix.Instrument.Tests;

/// <summary>
/// The server as its user starts it, on Kestrel at a free local port: Startup with its start-up work, so the
/// program's DeviceControlAdapter opens the instrument stand-in's port and brings the driver to
/// Ready. It has a CouchDB database of its own (on the stand-in the settings name) and a folder
/// for its settings file. One per test process: the driver is one instance per process.
/// </summary>
public sealed class InstrumentServer : IAsyncLifetime
{
    private readonly Factory _factory = new();
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "peldetix-instrument-tests-" + Guid.NewGuid().ToString("N"));
    private readonly HttpClient _couchDb = new();
    private string _databaseUrl = "";

    public IServiceProvider Services => _factory.Services;

    public IDeviceControlAdapter Adapter => Services.GetRequiredService<IDeviceControlAdapter>();

    public DeviceControlDev Device => DeviceControlDev.GetInstance();

    /// <summary>The file browser's USB root, a folder of the fixture.</summary>
    public string UsbRoot => _folder;

    private sealed class Factory : WebApplicationFactory<Startup>
    {
        public Dictionary<string, string> Settings { get; } = new();

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // after the program's own settings files, so these win
            builder.ConfigureAppConfiguration(configuration => configuration.AddInMemoryCollection(Settings!));
            builder.ConfigureTestServices(services =>
            {
                services.AddSingleton<LicenseService>();
                services.AddSingleton<TestLicenseService>();
                services.AddSingleton<ILicenseService>(x => x.GetRequiredService<TestLicenseService>());
            });
        }
    }

    public async Task InitializeAsync()
    {
        InstrumentStandIn.EnsureRunning();
        Directory.CreateDirectory(_folder);

        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        var couchDb = settings.RootElement.GetProperty("CouchDb");
        _databaseUrl = $"{new Uri(couchDb.GetProperty("DatabaseUrl").GetString()!).GetLeftPart(UriPartial.Authority)}/peldetix_tests_{Guid.NewGuid():N}";
        var credentials = $"{couchDb.GetProperty("Username").GetString()}:{couchDb.GetProperty("Password").GetString()}";
        _couchDb.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
        (await _couchDb.PutAsync(_databaseUrl, null)).EnsureSuccessStatusCode();

        _factory.Settings["SettingsFile"] = Path.Combine(_folder, "settings.json");
        _factory.Settings["UpdateLogFile"] = Path.Combine(_folder, "update.log");
        _factory.Settings["CouchDb:DatabaseUrl"] = _databaseUrl;
        _factory.Settings["FileBrowser:RootDirectory"] = _folder;
        _factory.UseKestrel(0);
        _factory.StartServer(); // the adapter opens the port once the application has started
        var end = DateTime.Now.AddSeconds(30);
        while (!Device.ActState.isReady() && DateTime.Now < end)
            await Task.Delay(50);
        Assert.True(Device.ActState.isReady(), $"device state {Device.ActState}");
    }

    /// <summary>The JSON options of the server's routes.</summary>
    public JsonSerializerOptions Json => Services.GetRequiredService<IOptions<Microsoft.AspNetCore.Mvc.JsonOptions>>().Value.JsonSerializerOptions;

    /// <summary>
    /// Makes the option valid until disposed, on top of the instrument's licences; test code only.
    /// </summary>
    public IDisposable Grant(LicenseOption option)
    {
        var granted = Services.GetRequiredService<TestLicenseService>().Granted;
        granted.Add(option);
        return new Revoke(() => granted.Remove(option));
    }

    private sealed class Revoke(Action revoke) : IDisposable
    {
        public void Dispose() => revoke();
    }

    /// <summary>Posts the body as JSON of its declared type, whose converter writes its kind.</summary>
    public Task<HttpResponseMessage> PostAsync<T>(HttpClient client, string route, T body) =>
        client.PostAsync(route, new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json"));

    public async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        return JsonSerializer.Deserialize<T>(text, Json)!;
    }

    /// <summary>
    /// As a client does: saves the test object, adds an inspection with the test plans that
    /// all-methods offers for it (the licences decide), adds the given method to the first plan
    /// (add-method), and enters the first method of the kind.
    /// </summary>
    public async Task<SelectedMeasurement> EnterMethodAsync(HttpClient client, TestObjectModel testObject, MeasurementKind kind, MeasurementMethodBase? added = null)
    {
        var saved = await ReadAsync<TestObjectModel>(await PostAsync(client, "/api/v1/test-objects", testObject));
        var id = Uri.EscapeDataString(saved.Id!);
        var plans = await ReadAsync<TestPlan[]>(await client.GetAsync($"/api/v1/test-objects/{id}/all-methods"));
        var inspection = await ReadAsync<InspectionModel>(await PostAsync(client, $"/api/v1/test-objects/{id}/add-inspection", new InspectionModel { Name = kind.ToString(), TestPlans = plans }));
        if (added != null)
            inspection = await ReadAsync<InspectionModel>(await PostAsync(client, "/api/v1/measurement/add-method", new AddMeasurementMethodDto { Inspection = inspection, MeasurementMethod = added }));
        var plan = Array.FindIndex(inspection.TestPlans, x => x.Measurements.Any(m => m.Kind == kind));
        Assert.True(plan >= 0, $"no {kind} method offered");
        var selected = new SelectedMeasurement
        {
            TestObjectId = saved.Id!,
            InspectionId = inspection.Id!,
            TestPlanIndex = plan,
            MeasurementMethodIndex = inspection.TestPlans[plan].Measurements.FindIndex(m => m.Kind == kind)
        };
        Assert.Equal(200, (int)(await PostAsync(client, "/api/v1/measurement/enter-method", selected)).StatusCode);
        return selected;
    }

    /// <summary>A client logged in with the credentials of the "Authentication" section.</summary>
    public async Task<HttpClient> LoginAsync()
    {
        var client = _factory.CreateClient();
        var response = await client.PostAsJsonAsync("/api/v1/users/session", new { username = "admin", password = "peldetix" });
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", json.RootElement.GetProperty("token").GetString());
        return client;
    }

    /// <summary>
    /// A client of the master hub that keeps every message it receives, by name, as JSON.
    /// </summary>
    public async Task<MasterHubClient> ConnectMasterHubAsync(HttpClient loggedIn)
    {
        var token = loggedIn.DefaultRequestHeaders.Authorization!.Parameter;
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(loggedIn.BaseAddress!, "/hubs/_master"), options =>
            {
                options.AccessTokenProvider = () => Task.FromResult(token);
            })
            .Build();
        var client = new MasterHubClient(connection);
        await connection.StartAsync();
        return client;
    }

    public async Task DisposeAsync()
    {
        _factory.Dispose();
        await _couchDb.DeleteAsync(_databaseUrl);
        _couchDb.Dispose();
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }
}

/// <summary>Messages a master-hub client received, in order, with their first argument as JSON.</summary>
public sealed class MasterHubClient : IAsyncDisposable
{
    private readonly HubConnection _connection;

    public MasterHubClient(HubConnection connection)
    {
        _connection = connection;
    }

    public ConcurrentQueue<(string Name, JsonElement Message)> Received { get; } = new();

    /// <summary>Keeps the messages of these names from now on.</summary>
    public void Keep(params string[] names)
    {
        foreach (var name in names)
            _connection.On<JsonElement>(name, message => Received.Enqueue((name, message)));
    }

    /// <summary>Waits until a message of that name is received and answers the first one.</summary>
    public async Task<JsonElement> WaitForAsync(string name, TimeSpan timeout, Func<JsonElement, bool>? where = null)
    {
        var end = DateTime.Now + timeout;
        while (DateTime.Now < end)
        {
            foreach (var (n, m) in Received)
                if (n == name && (where == null || where(m)))
                    return m;
            await Task.Delay(50);
        }
        throw new TimeoutException($"no {name} message in {timeout}");
    }

    public ValueTask DisposeAsync() => _connection.DisposeAsync();
}

[CollectionDefinition("Instrument")]
public sealed class InstrumentCollection : ICollectionFixture<InstrumentServer>
{
}
