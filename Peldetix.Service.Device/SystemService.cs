/*
 * Reports operating-system and firmware version and build strings, each computed once and then
 * cached in a field for the life of the instance. On Windows the values come from the host: the OS
 * version, the entry assembly version and the process start time. Elsewhere they are read from
 * revision files, the system ones at fixed root paths and the firmware ones in the application
 * directory. A failed read is logged as a warning and replaced by a placeholder string.
 * GetVersionsAsync combines all four into one cached Versions object, while network state is
 * queried on every call and a failure is reported as disconnected.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Peldetix.Common.Reflection;

namespace Peldetix.Service.Device
{
    public class SystemService : ISystemService
    {
        private const string SystemRevisionFile = "/REVISION";
        private const string SystemRevisionBuildFile = "/REVBUILD";
        /// <summary>
        /// These paths depend on the application directory, so they are set in the constructor
        /// rather than declared as constants like the system paths.
        /// </summary>
        private readonly string _firmwareRevisionFile;
        private readonly string _firmwareRevisionBuildFile;

        private readonly ILogger<SystemService> _logger;
        /// <summary>
        /// Null means not yet computed; each Get method fills its field once and returns the stored
        /// value on every later call.
        /// </summary>
        private string _systemVersion;
        private string _systemBuildVersion;
        private string _firmwareVersion;
        private string _firmwareBuildVersion;

        private Versions _versions;

        private readonly string _applicationPath = AssemblyHelpers.GetApplicationPath();

        public SystemService(ILogger<SystemService> logger)
        {
            _logger = logger;
            _firmwareRevisionFile = Path.Combine(_applicationPath, "REVISION");
            _firmwareRevisionBuildFile = Path.Combine(_applicationPath, "REVBUILD");
        }

        public async Task<string> GetSystemVersionAsync()
        {
            if (_systemVersion != null)
            {
                return _systemVersion;
            }

            // On Windows no revision file is read and the host OS version is used directly.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                _systemVersion = Environment.OSVersion.Version.ToString();
                return _systemVersion;
            }

            try
            {
                var systemVersion = await File.ReadAllTextAsync(SystemRevisionFile);
                // Only trailing '\n' characters are removed, so "1.2\n\n" becomes "1.2" but a
                // trailing '\r' or space is kept.
                _systemVersion = systemVersion.TrimEnd('\n');
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Unable to read system version.");
                // The placeholder is cached as well, so a failed read is not retried on later
                // calls.
                _systemVersion = "-.--.--";
            }

            return _systemVersion;
        }

        public async Task<string> GetSystemBuildAsync()
        {
            if (_systemBuildVersion != null)
            {
                return _systemBuildVersion;
            }

            // The placeholder is the result on Windows and when the read throws; it is stored
            // only once the outcome is known.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                _systemBuildVersion = "x";
                return _systemBuildVersion;
            }

            try
            {
                var systemVersion = await File.ReadAllTextAsync(SystemRevisionBuildFile);
                _systemBuildVersion = systemVersion.TrimEnd('\n');
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Unable to read system version build.");
                _systemBuildVersion = "x";
            }

            return _systemBuildVersion;
        }

        public async Task<string> GetFirmwareVersionAsync()
        {
            if (_firmwareVersion != null)
            {
                return _firmwareVersion;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var version = Assembly.GetEntryAssembly()?.GetName().Version;

                _firmwareVersion = version == null
                    ? "0.00.00"
                    : $"{version.Major}.{version.Minor:D2}.{version.Build:D2}";
                return _firmwareVersion;
            }

            try
            {
                var firmwareVersion = await File.ReadAllTextAsync(_firmwareRevisionFile);
                _firmwareVersion = firmwareVersion.TrimEnd('\n');
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Unable to read firmware version.");
                _firmwareVersion = "-.--.--";
            }

            return _firmwareVersion;
        }

        public async Task<string> GetFirmwareBuildAsync()
        {
            if (_firmwareBuildVersion != null)
            {
                return _firmwareBuildVersion;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var startTime = Process.GetCurrentProcess().StartTime;
                // The local start time is converted to UTC and formatted as a 14-digit timestamp,
                // so the value stays the same for the whole process.
                _firmwareBuildVersion = startTime.ToUniversalTime().ToString("yyyyMMddHHmmss");
                return _firmwareBuildVersion;
            }

            try
            {
                var firmwareBuildVersion = await File.ReadAllTextAsync(_firmwareRevisionBuildFile);
                _firmwareBuildVersion = firmwareBuildVersion.TrimEnd('\n');
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Unable to read firmware version build.");
                _firmwareBuildVersion = "x";
            }

            return _firmwareBuildVersion;
        }

        public async Task<Versions> GetVersionsAsync()
        {
            if (_versions != null)
            {
                return _versions;
            }

            // All four calls start before any await, so their file reads can overlap; the order of
            // the awaits below does not change the results.
            var getSystemVersionTask = GetSystemVersionAsync();
            var getSystemBuildTask = GetSystemBuildAsync();
            var getFirmwareVersionTask = GetFirmwareVersionAsync();
            var getFirmwareBuildTask = GetFirmwareBuildAsync();

            var firmwareVersion = await getFirmwareVersionTask.ConfigureAwait(false);
            var firmwareBuild = await getFirmwareBuildTask.ConfigureAwait(false);
            var systemVersion = await getSystemVersionTask.ConfigureAwait(false);
            var systemBuild = await getSystemBuildTask.ConfigureAwait(false);

            // The Versions constructor takes the firmware values first, then the system values.
            _versions = new Versions(firmwareVersion, firmwareBuild, systemVersion, systemBuild);

            return _versions;
        }

        public async Task<EthernetSettings> GetEthernetSettingsAsync()
        {
            try
            {
                // Unlike the version values, these settings are not cached and are fetched again
                // on each call.
                return await ScriptRunner.GetNetworkSettingsAsync();
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Unable to get network settings.");
                // Only IsConnected is set here; every other property keeps its default value.
                var noConnection = new EthernetSettings
                {
                    IsConnected = false
                };

                return noConnection;
            }
        }
    }
}
