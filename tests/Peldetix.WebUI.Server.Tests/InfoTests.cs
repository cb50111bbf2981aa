namespace Peldetix.WebUI.Server.Tests;

public sealed class InfoTests : IDisposable
{
    private readonly ServerFactory _factory = new();

    public void Dispose() => _factory.Dispose();

    private static string Revision(string folder) =>
        $"{File.ReadAllText(Path.Combine(folder, "REVISION")).Trim()} ({File.ReadAllText(Path.Combine(folder, "REVBUILD")).Trim()})";

    /// <summary>
    /// The firmware version is this program's REVISION and REVBUILD beside it, the system version
    /// the device system's /REVISION and /REVBUILD (stubs/device-os/install.sh writes them).
    /// </summary>
    [Fact]
    public async Task VersionsComeFromTheRevisionFiles()
    {
        var client = _factory.CreateClient();

        Assert.Equal(Revision(AppContext.BaseDirectory), await client.GetStringAsync("/api/v1/info/firmware-version"));
        Assert.Equal(Revision("/"), await client.GetStringAsync("/api/v1/info/system-version"));
    }
}
