using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Peldetix.Service.Device;

/// <summary>
/// Script Runner for .\scripts
/// All scripts must be started by 'Launcher /script params"'. Only this program has sudo rights.
/// </summary>
public static class ScriptRunner
{
    /// <summary>
    /// Full path of the launcher
    /// </summary>
    private static readonly string Launcher = "/opt/firmware/act/Starter";

    /// <summary>
    /// Read from settings file
    /// </summary>
    public static async Task<string> GetSettingsAsync()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var timestamp = DateTimeOffset.Now.ToUnixTimeSeconds();
            return "hostname: drabedex\r\ntimestamp: " + timestamp +
                   "\r\ntimezone: Europe/Zurich\r\nipaddress: 10.20.86.168\r\nnetmask: 255.255.0.0\r\ngateway: 10.20.0.1\r\nosversion:  ?.?.?\r\nosbuild:  20001231000000\r\nswversion:  ?.?.?\r\nswbuild: 20001231000000";
        }

        return await RunAndGetOuputAsync("setting", "--dump").ConfigureAwait(false);
    }

    /// <summary>
    /// Save settings
    /// </summary>
    /// <param name="args"></param>
    /// <returns></returns>
    public static async Task<bool> SetSettingsAsync(string args)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return true;

        return await RunAsync("setting", args).ConfigureAwait(false) == 0;
    }

    /// <summary>
    /// Start update program
    /// </summary>
    /// <returns></returns>
    public static void StartUpdate(string file = "")
    {
        StartProcessWithoutWaiting("upgrade", string.IsNullOrWhiteSpace(file) ? string.Empty : "\"" + file + "\"");
    }

    /// <summary>
    /// Unmount usb drive
    /// </summary>
    public static async Task<bool> UnMountAsync(string mountPoint)
    {
        return await RunAsync("eject-usb", mountPoint).ConfigureAwait(false) == 0;
    }

    /// <summary>
    /// Set usb drive to readonly or readwrite
    /// </summary>
    public static async Task<bool> SetUsbReadonlyAsync(string mountPoint, bool readOnly)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return true;

        if (string.IsNullOrEmpty(mountPoint))
            return true;

        var args = (readOnly ? "ro" : "rw") + " " + mountPoint;
        return await RunAsync("remount-usb", args).ConfigureAwait(false) == 0;
    }

    /// <summary>
    /// Set usb drive to readonly or readwrite (synchron / no async)
    /// </summary>
    public static bool SetUsbReadonly(string mountPoint, bool readOnly)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return true;

        var args = (readOnly ? "ro" : "rw") + " " + mountPoint;
        return Run("remount-usb", args) == 0;
    }

    /// <summary>
    /// Enable trace log and device comm log
    /// </summary>
    public static async Task<bool> EnableDebugLoggingAsync(bool enable)
    {
        var args = enable ? "--trace --commlog" : "--off --nocommlog";
        return await RunAsync("logging", args).ConfigureAwait(false) == 0;
    }

    /// <summary>
    /// Collect log files and zip them
    /// </summary>
    public static async Task<bool> CollectLogFilesAsync(string outputFilename)
    {
        return await RunAsync("collect-logs", "\"" + outputFilename + "\"").ConfigureAwait(false) == 0;
    }

    /// <summary>
    /// Bypass all settings
    /// </summary>
    public static void StartBypass()
    {
        StartProcessWithoutWaiting("start-bypass", "");
    }

    /// <summary>
    /// Network state from the connection manager: connected when an ethernet service is ready or
    /// online
    /// </summary>
    public static async Task<EthernetSettings> GetNetworkSettingsAsync()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return new EthernetSettings { IsConnected = true };

        var (output, exitCode) = await StartAsync("network", "services").ConfigureAwait(false);
        if (exitCode != 0)
            throw new InvalidOperationException($"Unable to get network services, exit code {exitCode}.");

        // Each service line starts with its flags, e.g. "*AO Wired  ethernet_0800271b6a0f_cable":
        // the third flag is R (ready) or O (online) once the service has a connection.
        var isConnected = output
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Any(line => line.Length > 2 && line[2] is ('R' or 'O') && line.Contains("ethernet_", StringComparison.Ordinal));

        return new EthernetSettings { IsConnected = isConnected };
    }

    /// <summary>
    /// Switch the device screen to the console
    /// </summary>
    public static void OpenConsole()
    {
        StartProcessWithoutWaiting("console", "");
    }

    /// <summary>
    /// Restart the device
    /// </summary>
    public static void Reboot()
    {
        StartProcessWithoutWaiting("reboot", "");
    }

    /// <summary>
    /// Run script and wait for it
    /// </summary>
    private static async Task<int> RunAsync(string program, string args)
    {
        var (_, exitCode) = await StartAsync(program, args).ConfigureAwait(false);

        return exitCode;
    }

    /// <summary>
    /// Run script and wait for it (no async)
    /// </summary>
    private static int Run(string program, string args)
    {
        var (_, exitCode) = Start(program, args);

        return exitCode;
    }

    /// <summary>
    /// Run script and wait for it
    /// </summary>
    private static async Task<string> RunAndGetOuputAsync(string program, string args)
    {
        var (output, _) = await StartAsync(program, args).ConfigureAwait(false);

        return output;
    }

    /// <summary>
    /// Run process and wait for it
    /// </summary>
    private static async Task<(string Output, int ExitCode)> StartAsync(string program, string args)
    {
        using var process = StartProcess(program, args);

        var result =  await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
        await process.WaitForExitAsync().ConfigureAwait(false);

        Console.WriteLine($"Run Exit Code: {process.ExitCode}");
        Console.WriteLine($"Run Output: {result}");

        return (result, process.ExitCode);
    }

    /// <summary>
    /// Run process and wait for it (no async)
    /// </summary>
    private static (string Output, int ExitCode) Start(string program, string args)
    {
        using var process = StartProcess(program, args);

        var result = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Console.WriteLine($"Run Exit Code: {process.ExitCode}");
        Console.WriteLine($"Run Output: {result}");

        return (result, process.ExitCode);
    }

    /// <summary>
    /// Run process and do not wait for it
    /// </summary>
    private static Process StartProcessWithoutWaiting(string program, string args)
    {
        var process = StartProcess(program, args);
        process.BeginOutputReadLine();

        return process;
    }

    /// <summary>
    /// Start process
    /// </summary>
    private static Process StartProcess(string program, string args)
    {
        Console.WriteLine("Run: " + program + " " + args);

        var newArgs = args.Replace("\"", "\\\"");

        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = Launcher,
                Arguments = program + " " + newArgs,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        process.Start();

        return process;
    }
}
