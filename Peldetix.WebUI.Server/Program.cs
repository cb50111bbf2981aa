/*
 * Starts the web host with NLog as its logging backend. It can first wait for a debugger, then
 * loads the NLog configuration, logs unhandled exceptions and runs the host with Startup between
 * start and stop banners. The built host is kept in a static field so that a later NLog
 * configuration change can resolve DeviceLogger from it and make it update its logging. Exit code
 * 1 means the host failed; exit code 2 means logging setup itself failed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Web;
using Peldetix.WebUI.Server.Services;

namespace Peldetix.WebUI.Server;

internal class Program
{
    private static IHost? _host;

    private static Logger? _logger;

    /// <summary>
    /// Returns null before the host is built and after it is disposed, because a configuration
    /// change event can arrive at either time.
    /// </summary>
    private static T? GetService<T>() where T : class
    {
        try
        {
            return _host?.Services.GetService<T>();
        }
        catch (ObjectDisposedException)
        {
            return null;
        }
    }

    public static void Main(string[] args)
    {
        if (args.Contains("--debug"))
        {
            Console.WriteLine("Attach debugger...");
            // With --debug, startup blocks here and polls every 100 ms until a debugger attaches.
            while (true)
            {
                if (Debugger.IsAttached)
                {
                    Console.WriteLine("Debugger attached.");
                    break;
                }
                Thread.Sleep(100);
            }
        }

        try
        {
            _logger = InitializeLogger();
            AppDomain.CurrentDomain.UnhandledException += (sender, eventArgs) =>
            {
                var e = (Exception)eventArgs.ExceptionObject;
                // Terminating exceptions are logged at Fatal level, all others at Error level.
                _logger.Log(eventArgs.IsTerminating ? NLog.LogLevel.Fatal : NLog.LogLevel.Error, e, "Unhandled exception occurs.");
            };

            try
            {
                _logger.Info("********************** FIRMWARE STARTED **********************");
                _host = CreateHostBuilder(args).Build();
                _logger.Trace("Host configured.");
                _host.Run();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Stopped program because of exception.");
                Environment.ExitCode = 1;
            }
            finally
            {
                _logger.Info("Application is stopping. ExitCode = {exitCode}.", Environment.ExitCode);
                _logger.Info("********************** FIRMWARE STOPPED **********************" + Environment.NewLine);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Exception occurs: " + e);
            // Reached when creating or using the NLog logger throws, so the console is the only
            // output used here.
            Environment.ExitCode = 2;
        }
    }

    private static IHostBuilder CreateHostBuilder(string[] args)
    {
        return Host.CreateDefaultBuilder(args)
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.UseStartup<Startup>();
            })
            .ConfigureLogging(logging =>
            {
                // Drops the default providers and lets every level down to Trace through, which
                // leaves filtering to the NLog configuration.
                logging.ClearProviders();
                logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
            })
            .UseNLog(new NLogAspNetCoreOptions() { ShutdownOnDispose = false });
    }

    private static NLog.Logger InitializeLogger()
    {
        var logger = LogManager
            .Setup()
            .LoadConfigurationFromFile("server.nlog.config")
            .GetCurrentClassLogger();
        LogManager.ConfigurationChanged += OnLoggerConfigurationChanged;
        return logger;
    }

    private static void OnLoggerConfigurationChanged(object? sender, LoggingConfigurationChangedEventArgs args)
    {
        // There is nothing to pass on when the configuration was removed rather than replaced.
        if (args.ActivatedConfiguration == null)
            return;

        var logger = GetService<DeviceLogger>();
        logger?.UpdateLogging();
    }
}
