using System.IO.Abstractions;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Peldetix.Service.Device;
using Peldetix.WebUI.Server.Configuration;
using Peldetix.WebUI.Server.Hubs;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Services;

public class FileSystemService : IFileSystemService, IDisposable
{
    private readonly ILogger<FileSystemService> _logger;
    private readonly IHubController _hub;
    private readonly IFileSystem _filesystem;
    private readonly IFileSystemWatcher _watcher;
    public char[] InvalidFileNameChars { get; init; }
    public char[] InvalidPathChars { get; init; }

    public string Root { get; }

    public FileSystemService(
        ILogger<FileSystemService> logger,
        IOptions<FileBrowserConfig> config, IFileSystem filesystem,
        IHubController hub
    )
    {
        _logger = logger;
        _filesystem = filesystem;
        _hub = hub;

        Root = Path.GetFullPath(config.Value.RootDirectory);

        InvalidPathChars = string.Empty.ToCharArray();
        InvalidFileNameChars = InvalidPathChars.Concat(@""""
            + @"<>:*?\/").ToArray();

        _watcher = _filesystem.FileSystemWatcher.New(Root);
        _watcher.Created += OnCreated;
        _watcher.Deleted += OnDeleted;
        _watcher.EnableRaisingEvents = true;
    }

    private IPath Path => _filesystem.Path;
    private IDirectory Directory => _filesystem.Directory;
    private IFile File => _filesystem.File;

    public IEnumerable<string> GetMountPoints() => GetDirectoryInfo(Root)?.GetDirectories().Select(d => d.Name).OrderBy(x => x) ??
        Enumerable.Empty<string>();

    void OnCreated(object sender, FileSystemEventArgs e)
    {
        _logger.LogDebug("Plugged in: " + e.FullPath);
        _hub.SendMountPoints(GetMountPoints());
    }

    void OnDeleted(object sender, FileSystemEventArgs e)
    {
        _logger.LogDebug("Unplugged: " + e.FullPath);
        _hub.SendMountPoints(GetMountPoints());
    }

    public void Dispose()
    {
        _watcher.Dispose();
    }

    public string Canonicalize(string path)
    {
        return Path.GetFullPath(Path.Combine(Root, path));
    }

    public string DeCanonicalize(string path)
    {
        if (path.StartsWith(Root))
        {
            path = "./" + path[Root.Length..];
        }

        return path;
    }

    public string ExtractMountPoint(string path)
    {
        var mountPoint = DeCanonicalize(path);
        if (!mountPoint.StartsWith("./") || mountPoint == "./")
        {
            return string.Empty;
        }

        var parts = mountPoint.Split(new[] { Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        return parts.Length < 2 ? string.Empty : parts[1];
    }

    public async Task UnMountAsync(string mountPoint)
    {
        mountPoint = Path.GetRelativePath(Root, mountPoint);
        _logger.LogDebug("unmounting " + mountPoint);
        await ScriptRunner.UnMountAsync(mountPoint).ConfigureAwait(false);
    }

    /// <summary>
    /// Mounts the usb writable before running <paramref name="writeTaskAsync" /> and then mounts it read only again.
    /// </summary>
    /// <param name="mountPoint">The USB mount point to write to.</param>
    /// <param name="writeTaskAsync">Method that will wirte to the mounted usb.</param>
    /// <typeparam name="T">The return type of the writable.</typeparam>
    /// <returns>A task that will execute the writable.</returns>
    public async Task<T> WriteToUsbAsync<T>(string mountPoint, Func<Task<T>> writeTaskAsync)
    {
        await ScriptRunner.SetUsbReadonlyAsync(mountPoint, readOnly: false).ConfigureAwait(false);
        try
        {
            return await writeTaskAsync().ConfigureAwait(false);
        }
        finally
        {
            await ScriptRunner.SetUsbReadonlyAsync(mountPoint, readOnly: true).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Mounts the usb writable before running <paramref name="writeTaskAsync" /> and then mounts it read only again.
    /// </summary>
    /// <param name="mountPoint">The USB mount point to write to.</param>
    /// <param name="writeTaskAsync">Method that will wirte to the mounted usb.</param>
    /// <returns>A task that will execute the writable.</returns>
    public async Task WriteToUsbAsync(string mountPoint, Func<Task> writeTaskAsync)
    {
        await ScriptRunner.SetUsbReadonlyAsync(mountPoint, readOnly: false).ConfigureAwait(false);
        try
        {
            await writeTaskAsync().ConfigureAwait(false);
        }
        finally
        {
            await ScriptRunner.SetUsbReadonlyAsync(mountPoint, readOnly: true).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Mounts the usb writable before running <paramref name="writeFunc" /> and then mounts it read only again.
    /// </summary>
    /// <param name="mountPoint">The USB mount point to write to.</param>
    /// <param name="writeFunc">Method that will wirte to the mounted usb.</param>
    public void WriteToUsb(string mountPoint, Action writeFunc)
    {
        ScriptRunner.SetUsbReadonly(mountPoint, readOnly: false);
        try
        {
            writeFunc();
        }
        finally
        {
            ScriptRunner.SetUsbReadonly(mountPoint, readOnly: true);
        }
    }

    public T WriteToUsb<T>(string mountPoint, Func<T> writeFunc)
    {
        ScriptRunner.SetUsbReadonly(mountPoint, readOnly: false);
        try
        {
            return writeFunc();
        }
        finally
        {
            ScriptRunner.SetUsbReadonly(mountPoint, readOnly: true);
        }
    }

    public async Task<int> WriteFileAsync(string location, byte[] contents)
    {
        if (IsRoot(location))
        {
            throw new ArgumentException(message: $"{nameof(location)} can not be the root folder.");
        }

        try
        {
            var path = GetFileInfo(location);
            if (path == null)
            {
                return 0;
            }

            await WriteToUsbAsync(ExtractMountPoint(location),
                async () =>
                {
                    await using var stream = path.Create();
                    await stream.WriteAsync(contents).ConfigureAwait(false);
                }).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return -1;
        }

        return contents.Length;
    }

    public async Task<int> WriteFileAsync(string location, string content)
    {
        if (IsRoot(location))
        {
            throw new ArgumentException(message: $"{nameof(location)} can not be the root folder.");
        }

        try
        {
            var path = GetFileInfo(location);
            if (path == null)
            {
                return 0;
            }

            await WriteToUsbAsync(ExtractMountPoint(location),
                async () => { await File.WriteAllTextAsync(path.FullName, content).ConfigureAwait(false); }).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return -1;
        }

        return content.Length;
    }

    public async Task<byte[]> ReadFileAsync(string location)
    {
        if (IsRoot(location))
        {
            throw new ArgumentException(message: $"{nameof(location)} can not be the root folder.");
        }

        var path = GetFileInfo(location);
        if (path is not { Exists: true })
        {
            return Array.Empty<byte>();
        }
        var contents = new byte[path.Length];
        {
            await using var stream = path.OpenRead();

            await stream.ReadAsync(contents, 0, contents.Length).ConfigureAwait(false);
        }

        return contents;
    }

    public async Task<T> ReadJsonFileAsync<T>(string location, JsonSerializerOptions options)
    {
        if (IsRoot(location))
        {
            throw new ArgumentException(message: $"{nameof(location)} can not be the root folder.");
        }

        try
        {
            var path = GetFileInfo(location);
            if (path is not { Exists: true })
            {
                return default;
            }

            await using var stream = path.OpenRead();

            return await JsonSerializer.DeserializeAsync<T>(stream, options).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Unable to read Json file: '{location}'");
        }

        return default;
    }

    public bool RenameFile(string location, string newName)
    {
        if (IsRoot(location))
        {
            throw new ArgumentException(message: $"{nameof(location)} can not be the root folder.");
        }

        try
        {
            if (!ValidateFileName(newName))
            {
                return false;
            }

            var path = GetFileInfo(location);
            if (path?.DirectoryName == null || !path.Exists)
            {
                return false;
            }

            var newLocation = Validate(Path.Combine(path.DirectoryName, newName));
            if (newLocation == null)
            {
                return false;
            }

            WriteToUsb(ExtractMountPoint(location), () => path.MoveTo(newLocation));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, message: $"Unable to rename file: '{location}' to '{newName}");
            return false;
        }

        return true;
    }

    public bool DeleteFile(string location)
    {
        if (IsRoot(location))
        {
            throw new ArgumentException(message: $"{nameof(location)} can not be the root folder.");
        }

        try
        {
            var path = GetFileInfo(location);
            if (path is not { Exists: true })
            {
                return false;
            }

            WriteToUsb(ExtractMountPoint(location), () => path.Delete());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, message: $"Unable to delete file: '{location}'");
            return false;
        }

        return true;
    }

    #region Directory Operations

    public IDirectoryInfo CreateDirectory(string location, string name)
    {
        if (IsRoot(location))
        {
            throw new ArgumentException(message: $"{nameof(location)} can not be the root folder.");
        }

        if (!ValidatePath(name))
        {
            throw new IOException(message: $"Invalid directory name ${name}");
        }

        var fullPath = Path.Combine(location, name);
        var file = GetFileInfo(fullPath);
        if (file is { Exists: true })
        {
            throw new IOException(message: $"cannot create directory '{name}' because file already exists");
        }

        var dir = GetDirectoryInfo(fullPath);
        if (dir is { Exists: true })
        {
            throw new IOException($"cannot create directory '{name}' because it already exists");
        }

        var newDir = GetDirectoryInfo(location);
        if (newDir != null)
        {
            return WriteToUsb(ExtractMountPoint(location), () => newDir.CreateSubdirectory(name));
        }

        throw new IOException($"directory not found: '{location}'");
    }

    public bool DeleteDirectory(string location)
    {
        if (IsRoot(location))
        {
            throw new ArgumentException(message: $"{nameof(location)} can not be the root folder.");
        }

        var dir = GetDirectoryInfo(location);
        if (dir == null)
        {
            return false;
        }

        WriteToUsb(ExtractMountPoint(location), () => dir.Delete(true));
        return true;
    }

    public bool RenameDirectory(string location, string newName)
    {
        if (IsRoot(location))
        {
            throw new ArgumentException(message: $"{nameof(location)} can not be the root folder.");
        }

        try
        {
            if (!ValidatePath(newName))
            {
                return false;
            }

            var path = GetDirectoryInfo(location);
            if (path?.Parent?.FullName == null)
            {
                return false;
            }

            var newLocation = Validate(Path.Combine(path.Parent.FullName, newName));
            if (newLocation == null)
            {
                return false;
            }

            WriteToUsb(ExtractMountPoint(location), () => path.MoveTo(newLocation));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, message: $"Unable to rename directory: '{location}' to '{newName}'");
            return false;
        }

        return true;
    }

    #endregion

    public async Task WriteJsonFileAsync<T>(string location, T value, JsonSerializerOptions options)
    {
        if (IsRoot(location))
        {
            throw new ArgumentException(message: $"{nameof(location)} can not be the root folder.");
        }

        try
        {
            var path = GetFileInfo(location);
            if (path == null)
            {
                _logger.LogWarning(message: $"Invalid filename: '{location}'");
                throw new ArgumentException("Invalid filename.");
            }

            await WriteToUsbAsync(ExtractMountPoint(location),
                async () =>
                {
                    await using var stream = path.Create();
                    await JsonSerializer.SerializeAsync(stream, value, options).ConfigureAwait(false);
                }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Unable to save Json file: '{location}'");
            throw new IOException("Unable to save Json file.", ex);
        }
    }

    public Stream CreateFile(string location)
    {
        if (IsRoot(location))
        {
            throw new ArgumentException(message: $"{nameof(location)} can not be the root folder.");
        }

        var path = Validate(location);
        if (path == null)
        {
            throw new ArgumentException("Invalid file name.", nameof(location));
        }

        return File.Create(path);
    }

    #region file Info

    /// <summary>
    /// Returns file listing information for the file at <paramref name="location"/>
    /// </summary>
    /// <param name="location">Relative path based on <see cref="FileBrowserConfig.RootDirectory"/>.</param>
    /// <returns>The <see cref="IFileInfo"/> of the specified <paramref name="location"/>.</returns>
    /// <exception cref="ArgumentException" />
    /// <seealso cref="Validate" />
    public IFileInfo GetFileInfo(string location)
    {
        if (IsRoot(location))
        {
            throw new ArgumentException(message: $"{nameof(location)} can not be the root folder.");
        }

        var path = Validate(location);
        return string.IsNullOrEmpty(path) ? null : _filesystem.FileInfo.New(path);
    }

    /// <summary>
    /// Returns file listing information for the file at <paramref name="location"/>
    /// </summary>
    /// <param name="location">Relative path based on <see cref="FileBrowserConfig.RootDirectory"/>.</param>
    /// <returns>The <see cref="IDirectoryInfo"/> of the specified <paramref name="location"/>.</returns>
    /// <exception cref="ArgumentException" />
    /// <seealso cref="Validate" />
    public IDirectoryInfo GetDirectoryInfo(string location)
    {
        if (IsRoot(location))
        {
            throw new ArgumentException(message: $"{nameof(location)} can not be the root folder.");
        }

        var path = Validate(location);
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        var dir = _filesystem.DirectoryInfo.New(path);
        return dir is not { Exists: true } ? null : dir;
    }

    #endregion

    #region File Element Conversions

    /// <summary>
    /// Converts an <see cref="IFileInfo"/> to a <see cref="FileElementDto"/>.
    /// </summary>
    /// <param name="info">File information to convert.</param>
    /// <returns>The <see cref="FileElementDto"/> from <paramref name="info"/></returns>
    public FileElementDto ConvertToDto(IFileInfo info)
    {
        return new FileElementDto
        {
            Id = DeCanonicalize(info.FullName),
            IsFolder = false,
            Parent = DeCanonicalize(info.Directory?.FullName ?? string.Empty),
            Name = info.Name
        };
    }

    /// <summary>
    /// Converts an <see cref="IDirectoryInfo"/> to a <see cref="FileElementDto"/>.
    /// </summary>
    /// <param name="info">Directory information to convert.</param>
    /// <returns>The <see cref="FileElementDto"/> from <paramref name="info"/></returns>
    public FileElementDto ConvertToDto(IDirectoryInfo info)
    {
        return new FileElementDto
        {
            Id = DeCanonicalize(info.FullName),
            IsFolder = true,
            Parent = DeCanonicalize(info.Parent?.FullName ?? string.Empty),
            Name = info.Name
        };
    }

    #endregion

    #region name validation

    public bool ValidatePath(string folderName)
    {
        if (string.IsNullOrWhiteSpace(folderName))
        {
            return false;
        }

        return ValidateString(folderName, InvalidPathChars);
    }

    public bool ValidateFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        return ValidateString(fileName, InvalidFileNameChars);
    }

    private bool ValidateString(string input, char[] invalidChars)
    {
        return input.All(x => !invalidChars.Contains(x));
    }

    #endregion

    #region Path Validation

    /// <summary>
    /// Validates the full path by ensuring it is within configured available path, <see cref="Root"/>.
    /// </summary>
    /// <param name="location">Relative path based on <see cref="FileBrowserConfig.RootDirectory"/>.</param>
    /// <returns>A rooted path appended to <see cref="Root"/> or null if invalid.</returns>
    private string Validate(string location)
    {
        if (string.IsNullOrEmpty(location))
        {
            return null;
        }

        // test if malformed
        if (!ValidatePath(location))
        {
            return null;
        }

        if (!Path.IsPathRooted(location))
        {
            location = Path.Combine(Root, location);
        }

        var canonicalPath = Path.GetFullPath(location);
        // Root itself or a path below it; a sibling whose name only begins with Root's name is outside.
        var rootWithSeparator = Root.EndsWith(Path.DirectorySeparatorChar) ? Root : Root + Path.DirectorySeparatorChar;
        return canonicalPath.Equals(Root, StringComparison.OrdinalIgnoreCase) || canonicalPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) ? canonicalPath : null;
    }

    private bool IsRoot(string location)
    {
        return false;
    }

    #endregion
}
