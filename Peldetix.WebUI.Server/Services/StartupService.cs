/*
 * Runs one-time startup checks and initializations when the host starts, and shuts the device
 * control adapter down when the host stops. StartAsync starts five independent steps on the thread
 * pool and awaits them together. Each step catches and logs its own failures, so a failing step
 * does not stop the others. After the host raises ApplicationStarted, settings are loaded in the
 * background and the device control adapter is initialized. Every service is resolved from the
 * injected provider at the moment it is needed.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Peldetix.Common.Async;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.Service.Device;
using Peldetix.Service.Models;
using Peldetix.Service.Repository;
using Peldetix.WebUI.Server.Services.Measurements;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.Extensions.Logging;
using static System.Environment;
using static System.Runtime.InteropServices.OSPlatform;
using static System.Runtime.InteropServices.RuntimeInformation;
using Peldetix.Service.Report;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Services
{
    internal sealed class StartupService : IHostedService
    {
        #region Fields

        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger _logger;

        #endregion

        #region Lifetime

        public StartupService(ILogger<StartupService> logger, IServiceProvider serviceProvider, IHostApplicationLifetime lifetime)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;

            // The ApplicationStarted callback fires only after every hosted service's StartAsync
            // has finished. The device initialization in OnApplicationStarted therefore runs after
            // the checks in StartAsync.
            lifetime.ApplicationStarted.Register(OnApplicationStarted);
        }

        #endregion

        #region Public methods

        public async Task StartAsync(System.Threading.CancellationToken token)
        {
            // The five steps have no ordering and may run at the same time, so none may rely on
            // another's result. The token only stops a step that has not started yet, and it does
            // not interrupt running work.
            await Task.WhenAll(
                Task.Run(CheckDatabaseAsync, token),
                Task.Run(ReadVersionsAsync, token),
                Task.Run(CheckAspKeys, token),
                Task.Run(InitializeMeasurementFactory, token),
                Task.Run(InitializeDeviceLogger, token))
            .ConfigureAwait(false);
        }

        public Task StopAsync(System.Threading.CancellationToken token)
        {
            // Resolves the same adapter instance that OnApplicationStarted initialized, because
            // the service is registered as a single instance.
            var controlAdapter = _serviceProvider.GetRequiredService<IDeviceControlAdapter>();

            // If the token is already cancelled, the returned task is cancelled and Shutdown is
            // not run.
            return Task.Run(controlAdapter.Shutdown, token);
        }

        #endregion

        #region Private methods

        private void InitializeDeviceLogger()
        {
            try
            {
                var deviceLogger = _serviceProvider.GetRequiredService<DeviceLogger>();
                deviceLogger.UpdateLogging();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to initialize device logger.");
            }
        }

        private void InitializeMeasurementFactory()
        {
            try
            {
                MeasurementServerFactory.Initialize();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to initialize measurement factory.");
            }
        }

        private async Task CheckDatabaseAsync()
        {
            try
            {
                var repositoryService = _serviceProvider.GetRequiredService<IRepositoryService>();
                // The result is discarded, so only an exception from the check matters here. It is
                // logged and not rethrown.
                var _ = await repositoryService.CheckDatabaseAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to check database.");
            }
        }

        private async Task ReadVersionsAsync()
        {
            try
            {
                var systemService = _serviceProvider.GetRequiredService<ISystemService>();
                var versions = await systemService.GetVersionsAsync().ConfigureAwait(false);

                _logger.LogInformation($"Firmware version: {versions.FirmwareFullVersion}, System version: {versions.SystemFullVersion}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to get versions.");
            }
        }

        /// <summary>
        /// Reads all data protection keys to probe the key ring. If that throws an XmlException, it
        /// deletes zero-length key-*.xml files from the key folder and reads the keys once more.
        /// Failures of the cleanup or the second read are logged as warnings, and any other
        /// first-read exception is logged as an error.
        /// </summary>
        private void CheckAspKeys()
        {
            var keyManager = _serviceProvider.GetRequiredService<IKeyManager>();


            try
            {
                //Check if the keys are valid
                keyManager.GetAllKeys();
            }
            catch (XmlException) // File not validated against XML schema
            {
                try
                {
                    // On Windows this gives LocalApplicationData\ASP.NET\DataProtection-Keys.
                    // Elsewhere MyDocuments resolves to the home folder, which gives
                    // ~/.aspnet/DataProtection-Keys.
                    var programData = IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
                        ? Path.Combine(GetFolderPath(SpecialFolder.LocalApplicationData), "ASP.NET", "DataProtection-Keys")
                        : Path.Combine(GetFolderPath(SpecialFolder.MyDocuments), ".aspnet", "DataProtection-Keys");

                    var directory = new DirectoryInfo(programData);

                    if (directory.Exists)
                    {
                        // Only empty files are removed. A non-empty but malformed key file stays,
                        // so the second read would throw again and end in the warning below.
                        var emptyFiles = directory
                            .EnumerateFiles("key-*.xml")
                            .Where(x => x.Length == 0);

                        foreach (var file in emptyFiles)
                        {
                            file.Delete();
                            _logger.LogDebug("aspnet: Delete empty key file: '" + file.Name + "'");
                        }
                    }

                    // The second read confirms that the key ring now loads. If it throws, control
                    // goes to the warning handler and not to the outer error handler.
                    keyManager.GetAllKeys();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "aspnet: Unable to delete empty key files.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to check ASP keys.");
            }
        }

        /// <summary>
        /// Loading settings is not awaited, so the adapter's Initialize starts without waiting for
        /// settings and the two may overlap. A failed settings load is logged as a warning inside
        /// LoadSettingsAsync.
        /// </summary>
        private void OnApplicationStarted()
        {
            _logger.LogDebug("Application started.");


            AsyncHelpers.FireAndForget("Load settings", _logger, LoadSettingsAsync);

            var controlAdapter = _serviceProvider.GetRequiredService<IDeviceControlAdapter>();
            controlAdapter.Initialize();
        }

        private async Task LoadSettingsAsync()
        {
            try
            {
                var settingsService = _serviceProvider.GetRequiredService<ISettingsService>();
                // The returned settings are discarded. Reaching the next line only shows that the
                // call completed without an exception.
                var _ = await settingsService.GetApplicationSettingsAsync().ConfigureAwait(false);
                _logger.LogDebug("Settings loaded.");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to get settings.");
            }
        }

        #endregion
    }
}
