using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Peldetix.Service.Repository;
using Xunit;

namespace Peldetix.Services.Tests;

/// <summary>
/// A database of its own on the CouchDB server that the server's settings name (started by
/// stubs/couchdb/start.sh), removed again after the tests.
/// </summary>
public sealed class CouchDbFixture : IAsyncLifetime
{
    private readonly HttpClient _httpClient = new();

    public CouchDbFixture()
    {
        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        var couchDb = settings.RootElement.GetProperty("CouchDb");
        var serverUrl = new Uri(couchDb.GetProperty("DatabaseUrl").GetString()!).GetLeftPart(UriPartial.Authority);

        Config = new CouchDbConfig
        {
            DatabaseUrl = $"{serverUrl}/peldetix_tests_{Guid.NewGuid():N}",
            Username = couchDb.GetProperty("Username").GetString()!,
            Password = couchDb.GetProperty("Password").GetString()!
        };

        var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Config.Username}:{Config.Password}"));
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
    }

    public CouchDbConfig Config { get; }

    /// <summary>
    /// Every service made here has a cache of its own, so what it reads comes from the server.
    /// </summary>
    public RepositoryService CreateService() =>
        new(NullLogger<RepositoryService>.Instance, Options.Create(Config), new RepositoryCache());

    public Task<HttpResponseMessage> GetAsync(string path) => _httpClient.GetAsync($"{Config.DatabaseUrl}/{path}");

    public async Task InitializeAsync()
    {
        var response = await _httpClient.PutAsync(Config.DatabaseUrl, null);
        response.EnsureSuccessStatusCode();
    }

    public async Task DisposeAsync()
    {
        await _httpClient.DeleteAsync(Config.DatabaseUrl);
        _httpClient.Dispose();
    }
}
