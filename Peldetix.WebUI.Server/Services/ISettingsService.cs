/*
 * Declares access to the stored application settings, device and OS information, version strings
 * and the saved current profile id.
 */
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Services;

public interface ISettingsService
{
    /// <summary>
    /// The settings as last loaded or saved.
    /// </summary>
    ApplicationSettings ApplicationSettings { get; }

    Task<ApplicationSettings> GetApplicationSettingsAsync();
    /// <summary>
    /// In SettingsService this replaces the whole settings object and writes the file before the
    /// task completes.
    /// </summary>
    Task UpdateApplicationSettingsAsync(ApplicationSettings settings);
    Task<DeviceInformationDto> GetDeviceInformationAsync();
    Task SetDeviceSettingsAsync(DeviceSettingsDto settings);
    /// <summary>
    /// In SettingsService, null or empty arguments are skipped, and passing neither returns true
    /// without changing anything.
    /// </summary>
    Task<bool> ChangeDateTimeAsync(string? timezone, long? systemTime);
    Task<string> GetFirwareVersionAsync();
    Task<string> GetSystemVersionAsync();
    Task<string?> GetCurrentProfileIdAsync();
    Task SaveCurrentProfileIdAsync(string profileId);
}
