/*
 * Declares the file access behind the web API: finding and unmounting mount points, converting
 * paths, reading and writing files and JSON, renaming, deleting and creating files and folders,
 * turning their info into FileElementDto, and checking names.
 */
using System.IO.Abstractions;
using System.Text.Json;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Services;

public interface IFileSystemService
{
    char[] InvalidFileNameChars { get; }
    char[] InvalidPathChars { get; }
    string Root { get; }

    IEnumerable<string> GetMountPoints();
    string Canonicalize(string path);
    string DeCanonicalize(string path);
    string ExtractMountPoint(string path);
    Task UnMountAsync(string mountPoint);
    /// <summary>
    /// The write work comes in as a delegate, so the implementation controls what happens around it
    /// for the given mount point. Four overloads cover synchronous and asynchronous work, with or
    /// without a result.
    /// </summary>
    Task<T> WriteToUsbAsync<T>(string mountPoint, Func<Task<T>> writeTaskAsync);
    Task WriteToUsbAsync(string mountPoint, Func<Task> writeTaskAsync);
    void WriteToUsb(string mountPoint, Action writeFunc);
    T WriteToUsb<T>(string mountPoint, Func<T> writeFunc);
    Task<int> WriteFileAsync(string location, byte[] contents);
    Task<int> WriteFileAsync(string location, string content);
    Task<byte[]> ReadFileAsync(string location);
    /// <summary>
    /// Deserializing uses the caller's options, so a round trip with WriteJsonFileAsync needs
    /// compatible options on both sides.
    /// </summary>
    Task<T> ReadJsonFileAsync<T>(string location, JsonSerializerOptions options);
    bool RenameFile(string location, string newName);
    bool DeleteFile(string location);
    IDirectoryInfo CreateDirectory(string location, string name);
    bool DeleteDirectory(string location);
    bool RenameDirectory(string location, string newName);
    Task WriteJsonFileAsync<T>(string location, T value, JsonSerializerOptions options);
    Stream CreateFile(string location);
    IFileInfo GetFileInfo(string location);
    IDirectoryInfo GetDirectoryInfo(string location);
    FileElementDto ConvertToDto(IFileInfo info);
    FileElementDto ConvertToDto(IDirectoryInfo info);
    bool ValidatePath(string folderName);
    bool ValidateFileName(string fileName);
}
