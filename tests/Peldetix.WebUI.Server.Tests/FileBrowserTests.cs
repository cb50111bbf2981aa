/*
 * Runs the file browser's HTTP routes against a real folder under the device's USB root and
 * compares the remount and eject requests written to the device OS's request log. Each test
 * instance makes a stick folder with a random name, so its log lines and listings stand apart from
 * any other stick, and Dispose deletes that folder. A second test uses a factory with its default
 * root and asks for a file outside that root through a relative path.
 */
using System.Net;
using System.Net.Http.Json;

namespace Peldetix.WebUI.Server.Tests;

/// <summary>
/// The file browser under the USB root that README names (/media/peldetix, made by
/// stubs/device-os/install.sh), on a stick of the test's own; every write is wrapped in the
/// remount requests that the device-OS stand-in records in its requests log.
/// </summary>
public sealed class FileBrowserTests : IDisposable
{
    private const string UsbRoot = "/media/peldetix";
    private const string RequestsLog = "/var/lib/peldetix-device-os/requests.log";
    /// <summary>
    /// Eight hex characters of a new Guid, e.g. usb-1a2b3c4d, keep concurrent or repeated runs from
    /// sharing a stick folder or its log lines.
    /// </summary>
    private readonly string _stick = "usb-" + Guid.NewGuid().ToString("N")[..8];
    private readonly ServerFactory _factory = new() { UsbRoot = UsbRoot };

    public FileBrowserTests() => Directory.CreateDirectory(Path.Combine(UsbRoot, _stick));

    public void Dispose()
    {
        _factory.Dispose();
        Directory.Delete(Path.Combine(UsbRoot, _stick), true);
    }

    /// <summary>
    /// Keeps only the log lines that name this stick and drops the first 20 characters of each
    /// line, so the comparison sees only the request text after that prefix.
    /// </summary>
    private string[] Requests() => File.ReadAllLines(RequestsLog).Where(x => x.Contains(_stick)).Select(x => x[20..]).ToArray();

    [Fact]
    public async Task FoldersAndFilesAreMadeListedRenamedReadAndDeletedAndTheStickIsEjected()
    {
        var client = await _factory.LoginAsync();
        Assert.Contains(_stick, (await client.GetAsync("/api/v1/filesystem/usb").OkJsonAsync()).EnumerateArray().Select(x => x.GetString()));

        // Folders are created with a multipart form holding path and name fields, while files are
        // posted as JSON.
        await client.PostAsync("/api/v1/filesystem/dir", new MultipartFormDataContent { { new StringContent(_stick), "path" }, { new StringContent("reports"), "name" } }).OkJsonAsync();
        await client.PostOkAsync("/api/v1/filesystem/file", new { path = $"{_stick}/reports", name = "a.txt", data = "aGVsbG8=" });
        await client.PutAsJsonAsync("/api/v1/filesystem/file", new { parent = $"{_stick}/reports", name = "a.txt", newName = "b.txt" }).OkJsonAsync();
        var listed = await client.GetAsync($"/api/v1/filesystem/dir?path={_stick}/reports").OkJsonAsync();
        Assert.Equal(new[] { "b.txt" }, listed.EnumerateArray().Select(x => x.Str("name")));
        // The route returns the file data in the same encoded form it was posted in, while the
        // file on disk holds the plain text checked on the next line.
        Assert.Equal("aGVsbG8=", await client.GetStringAsync($"/api/v1/filesystem/file?path={_stick}/reports/b.txt"));
        Assert.Equal("hello", await File.ReadAllTextAsync(Path.Combine(UsbRoot, _stick, "reports", "b.txt")));

        // the client deletes a file by the id the listing gave it
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/v1/filesystem/file?path={Uri.EscapeDataString(listed[0].Str("id"))}")).StatusCode);
        await client.PutAsJsonAsync("/api/v1/filesystem/dir", new { parent = _stick, name = "reports", newName = "old" }).OkJsonAsync();
        Assert.Equal(new[] { "old" }, (await client.GetAsync($"/api/v1/filesystem/dir?path={_stick}").OkJsonAsync()).EnumerateArray().Select(x => x.Str("name")));
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/v1/filesystem/dir?path={_stick}/old")).StatusCode);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(UsbRoot, _stick)));
        await client.PostOkAsync("/api/v1/filesystem/dir/action/eject", new { directory = _stick });

        // make dir, make file, rename file, delete file, rename dir, delete dir: each writable, then read-only again
        var remounts = Enumerable.Repeat(new[] { $"remount-usb rw {_stick}", $"remount-usb ro {_stick}" }, 6).SelectMany(x => x);
        // Six writes, each a rw then ro pair, give twelve remount lines, and the eject ends the
        // list; any extra, missing or reordered request fails the joined comparison.
        Assert.Equal(string.Join("\n", remounts.Append($"eject-usb {_stick}")), string.Join("\n", Requests()));
    }

    [Fact]
    public async Task AFolderBesideTheRootWhoseNameBeginsWithTheRootsNameIsNotRead()
    {
        using var factory = new ServerFactory();
        var client = await factory.LoginAsync();
        var sibling = factory.Folder + "-other";
        Directory.CreateDirectory(sibling);
        try
        {
            await File.WriteAllTextAsync(Path.Combine(sibling, "secret.txt"), "hello");
            // The sibling's full path begins with the root's full path, so a check by string
            // prefix alone would let it through; the assertion requires an empty body instead of
            // the file's text.
            Assert.Equal("", await client.GetStringAsync($"/api/v1/filesystem/file?path=../{Path.GetFileName(sibling)}/secret.txt"));
        }
        finally
        {
            Directory.Delete(sibling, true);
        }
    }
}
