/*
 * Checks token authentication. Info routes answer without a token, and the login at
 * /api/v1/users/session issues one. A missing, wrong or altered token is refused, and so is a
 * login from another address while remote access is off.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Peldetix.WebUI.Server.Tests;

/// <summary>
/// Every action needs a token except the info routes and the login itself; the login issues one
/// for the credentials of the "Authentication" section (admin / peldetix in appsettings.json).
/// </summary>
public sealed class LoginTests : IDisposable
{
    private readonly ServerFactory _factory = new();

    public void Dispose() => _factory.Dispose();

    /// <summary>
    /// Shared with ServerFactory.LoginAsync: posts the admin credentials, throws on any non-success
    /// status and returns the token property of the JSON answer. The password parameter lets a
    /// caller try another value.
    /// </summary>
    internal static async Task<string> LoginAsync(HttpClient client, string password = "peldetix")
    {
        var response = await client.PostAsJsonAsync("/api/v1/users/session", new { username = "admin", password });
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return json.RootElement.GetProperty("token").GetString()!;
    }

    [Fact]
    public async Task InfoAnswersWithoutToken()
    {
        var client = _factory.CreateClient();

        var response = await client.GetAsync("/api/v1/info/firmware-version");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Only checks that some version text comes back; its content is covered by the
        // revision-file tests.
        Assert.False(string.IsNullOrWhiteSpace(await response.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task ProtectedCallWithoutTokenIsUnauthorized()
    {
        var client = _factory.CreateClient();

        var response = await client.GetAsync("/api/v1/settings/application");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task LoginTokenIsAcceptedByProtectedCall()
    {
        var client = _factory.CreateClient();
        var token = await LoginAsync(client);

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var response = await client.GetAsync("/api/v1/settings/application");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // With the token alone the settings are served, and a fresh factory's settings report en
        // as the language.
        Assert.Equal("en", json.RootElement.GetProperty("language").GetString());
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        var client = _factory.CreateClient();

        var response = await client.PostAsJsonAsync("/api/v1/users/session", new { username = "admin", password = "wrong" });

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task ForgedTokenIsRefused()
    {
        var client = _factory.CreateClient();
        var token = await LoginAsync(client);
        // Another signature on the same header and claims.
        var parts = token.Split('.');
        // Splits the token on dots and replaces the third part with the same number of A
        // characters, e.g. a 43-character part becomes 43 As. Header and claims stay intact, so
        // only the signature check can reject it.
        var forged = parts[0] + "." + parts[1] + "." + new string('A', parts[2].Length);

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", forged);
        var response = await client.GetAsync("/api/v1/settings/application");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task RemoteLoginIsRefusedWhileRemoteAccessIsOff()
    {
        // Every request of this factory carries that address as its remote IP. The right password
        // still gets 401 because a fresh factory starts with remote access off, as the hub test
        // also shows.
        using var remote = new ServerFactory { RemoteAddress = IPAddress.Parse("192.0.2.10") };
        var client = remote.CreateClient();

        var response = await client.PostAsJsonAsync("/api/v1/users/session", new { username = "admin", password = "peldetix" });

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}
