/*
 * Loads its JSON file once on first use and serves all reads from that in-memory object; each
 * change mutates the object and then rewrites the whole file. Two locks work together. _fileLock
 * serialises loading and writing the file, and the SettingsFile object itself is locked around
 * dictionary access and serialisation, so a write never sees a half-changed dictionary. Device and
 * OS values come from ScriptRunner as a text dump parsed into name-value pairs. Values headed for
 * the script are checked before they are passed.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Peldetix.Service.Device;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Services;

/// <summary>
/// Keeps the application settings, the current profile and named configuration values in one JSON
/// file (config key "SettingsFile"), and reads or changes the device's OS settings (host name,
/// time, time zone) through the settings script of the launcher.
/// </summary>
public class SettingsService : ISettingsService, IConfigurationService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options serve the
    /// file and every configuration value.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Accepts one DNS label of 1 to 63 letters, digits or hyphens, not starting or ending with a
    /// hyphen. For example "lab-01" matches, while "-lab" and "lab.local" do not.
    /// </summary>
    private static readonly Regex HostnameRegex = new("^[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly ILogger<SettingsService> _logger;
    private readonly ISystemService _systemService;
    private readonly IDeviceInfo _deviceInfo;
    private readonly string _settingsFile;
    /// <summary>
    /// Count 1: at most one thread loads or saves the file at a time.
    /// </summary>
    private readonly SemaphoreSlim _fileLock = new(1, 1);
    /// <summary>
    /// Null until Load has run; afterwards it is the single instance all methods read and change.
    /// </summary>
    private SettingsFile? _settings;

    public SettingsService(ILogger<SettingsService> logger, IConfiguration configuration, ISystemService systemService, IDeviceInfo deviceInfo)
    {
        _logger = logger;
        _systemService = systemService;
        _deviceInfo = deviceInfo;
        // Without a configured path this is peldetix/settings.json under the local application
        // data folder; SpecialFolderOption.Create creates that folder if it is missing.
        _settingsFile = configuration.GetValue<string>("SettingsFile")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "peldetix", "settings.json");
    }

    public ApplicationSettings ApplicationSettings => Load().ApplicationSettings;

    public Task<ApplicationSettings> GetApplicationSettingsAsync()
    {
        return Task.FromResult(Load().ApplicationSettings);
    }

    public async Task UpdateApplicationSettingsAsync(ApplicationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Replaces the whole object, so any field the caller leaves at its default overwrites the
        // stored value.
        Load().ApplicationSettings = settings;
        await SaveAsync().ConfigureAwait(false);
    }

    public async Task<DeviceInformationDto> GetDeviceInformationAsync()
    {
        // Lines "name: value" as the settings script dumps them.
        var dump = await ScriptRunner.GetSettingsAsync().ConfigureAwait(false);
        // Lines without a colon are dropped, and only the first colon splits, so "time: 12:30"
        // gives name "time" and value "12:30". For a repeated name, the first line wins.
        var values = dump
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split(':', 2))
            .Where(parts => parts.Length == 2)
            .GroupBy(parts => parts[0].Trim())
            .ToDictionary(g => g.Key, g => g.First()[1].Trim());

        // A name with nothing after its colon yields null, the same as a missing name.
        string? Get(string name) => values.TryGetValue(name, out var value) && value.Length > 0 ? value : null;

        // timestamp is Unix seconds, so "60" becomes one minute past the epoch in UTC. A missing
        // or non-numeric value leaves SystemTime null.
        DateTimeOffset? systemTime = long.TryParse(Get("timestamp"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var timestamp)
            ? DateTimeOffset.FromUnixTimeSeconds(timestamp)
            : null;

        return new DeviceInformationDto
        {
            Hostname = Get("hostname"),
            SystemTime = systemTime,
            Timezone = Get("timezone"),
            IpAddress = Get("ipaddress"),
            Netmask = Get("netmask"),
            Gateway = Get("gateway"),
            OsVersion = Get("osversion"),
            OsBuild = Get("osbuild"),
            SwVersion = Get("swversion"),
            SwBuild = Get("swbuild"),
            DeviceType = _deviceInfo.Type,
            SerialNumber = _deviceInfo.SerialNumber,
            FirmwareVersion = _deviceInfo.FirmwareVersion,
            CalibrationDate = _deviceInfo.CalibrationDate,
            CalibrationDueDate = _deviceInfo.CalibrationDueDate
        };
    }

    public async Task SetDeviceSettingsAsync(DeviceSettingsDto settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A null or empty host name means no change and returns without running the script.
        if (string.IsNullOrEmpty(settings.Hostname))
            return;

        // The value reaches a shell script: only a plain host name is passed on.
        if (!HostnameRegex.IsMatch(settings.Hostname))
            throw new ArgumentException($"Invalid host name '{settings.Hostname}'.", nameof(settings));

        // A false result from the script becomes an exception here, whereas ChangeDateTimeAsync
        // returns it.
        if (!await ScriptRunner.SetSettingsAsync($"--hostname={settings.Hostname}").ConfigureAwait(false))
            throw new InvalidOperationException("Unable to set the host name.");
    }

    public async Task<bool> ChangeDateTimeAsync(string? timezone, long? systemTime)
    {
        var args = new List<string>();
        if (!string.IsNullOrEmpty(timezone))
        {
            // The value reaches a shell script: only a time zone this machine knows is passed on.
            if (!TimeZoneInfo.TryFindSystemTimeZoneById(timezone, out _) || timezone.Any(c => !(char.IsLetterOrDigit(c) || c is '/' or '_' or '-' or '+')))
                throw new ArgumentException($"Unknown time zone '{timezone}'.", nameof(timezone));
            args.Add($"--timezone={timezone}");
        }

        if (systemTime.HasValue)
        {
            // Invariant culture keeps the number as plain digits, for example --timestamp=60.
            args.Add($"--timestamp={systemTime.Value.ToString(CultureInfo.InvariantCulture)}");
        }

        // Nothing to change counts as success without running the script.
        if (args.Count == 0)
            return true;

        // Both options go in one call, separated by a space, for example "--timezone=UTC
        // --timestamp=60".
        return await ScriptRunner.SetSettingsAsync(string.Join(' ', args)).ConfigureAwait(false);
    }

    public async Task<string> GetFirwareVersionAsync()
    {
        var versions = await _systemService.GetVersionsAsync().ConfigureAwait(false);
        return versions.FirmwareFullVersion;
    }

    public async Task<string> GetSystemVersionAsync()
    {
        var versions = await _systemService.GetVersionsAsync().ConfigureAwait(false);
        return versions.SystemFullVersion;
    }

    public Task<string?> GetCurrentProfileIdAsync()
    {
        // Null until a profile id has been saved.
        return Task.FromResult(Load().CurrentProfileId);
    }

    public async Task SaveCurrentProfileIdAsync(string profileId)
    {
        Load().CurrentProfileId = profileId;
        await SaveAsync().ConfigureAwait(false);
    }

    public T GetConfigurationValueOrDefault<T>(string name, T defaultValue = default!)
    {
        var settings = Load();
        // Locks the shared SettingsFile, the same object that SetConfigurationAsync and SaveAsync
        // lock, so the dictionary is not read while it changes.
        lock (settings)
        {
            // A missing key and a stored JSON null both give the default.
            if (!settings.Configuration.TryGetValue(name, out var node) || node == null)
                return defaultValue;

            try
            {
                var value = node.Deserialize<T>(JsonOptions);
                // A value that deserialises to null also falls back to the default.
                return value is null ? defaultValue : value;
            }
            catch (JsonException e)
            {
                // A value of the wrong shape is logged and replaced by the default instead of
                // failing the caller.
                _logger.LogWarning(e, $"Invalid configuration value '{name}'.");
                return defaultValue;
            }
        }
    }

    public async Task SetConfigurationAsync<T>(string name, T value, bool save = true)
    {
        var settings = Load();
        lock (settings)
        {
            // Serialised immediately, so later changes to the caller's object do not reach the
            // stored node.
            settings.Configuration[name] = JsonSerializer.SerializeToNode(value, JsonOptions);
        }

        // With save false, only memory changes; the value reaches the file with the next save of
        // any kind, because SaveAsync writes the whole object.
        if (save)
            await SaveAsync().ConfigureAwait(false);
    }

    private SettingsFile Load()
    {
        // Fast path once loaded. The second check after Wait covers two threads racing on the
        // first load.
        if (_settings != null)
            return _settings;

        // Load is synchronous, so it blocks on the semaphore. SemaphoreSlim is not reentrant,
        // which is why SaveAsync calls Load before taking the semaphore itself.
        _fileLock.Wait();
        try
        {
            if (_settings != null)
                return _settings;

            SettingsFile? settings = null;
            try
            {
                // A missing file is not an error and gives defaults.
                if (File.Exists(_settingsFile))
                {
                    settings = JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(_settingsFile), JsonOptions);
                }
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
            {
                _logger.LogWarning(e, $"Unable to read settings file '{_settingsFile}'; defaults are used.");
            }

            // A file containing just null also deserialises to null and gets defaults. An
            // unreadable file stays on disk until the next save overwrites it.
            _settings = settings ?? new SettingsFile();
            return _settings;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    private async Task SaveAsync()
    {
        // Called before WaitAsync because Load may take the same semaphore, and taking it twice
        // would block forever.
        var settings = Load();
        await _fileLock.WaitAsync().ConfigureAwait(false);
        try
        {
            string json;
            lock (settings)
            {
                // Serialised under the object lock so a concurrent SetConfigurationAsync cannot
                // change the dictionary mid-write.
                json = JsonSerializer.Serialize(settings, JsonOptions);
            }

            var directory = Path.GetDirectoryName(_settingsFile);
            // Creates the settings folder on the first save.
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // Written beside and then moved, so a crash never leaves half a file.
            var tempFile = _settingsFile + ".tmp";
            await File.WriteAllTextAsync(tempFile, json).ConfigureAwait(false);
            // overwrite: true replaces the existing file in one move; without it, Move throws once
            // the file exists.
            File.Move(tempFile, _settingsFile, overwrite: true);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Root object of the JSON file; JsonOptions writes its property names in camelCase.
    /// </summary>
    private sealed class SettingsFile
    {
        public ApplicationSettings ApplicationSettings { get; set; } = new();

        public string? CurrentProfileId { get; set; }

        /// <summary>
        /// Values stay as JsonNode, so each reader picks the type through
        /// GetConfigurationValueOrDefault&lt;T&gt;.
        /// </summary>
        public Dictionary<string, JsonNode?> Configuration { get; set; } = new();
    }
}
