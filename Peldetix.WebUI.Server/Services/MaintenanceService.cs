/*
 * Runs maintenance actions chosen by four-digit service codes and exports logs to a USB stick.
 * RunServiceCodeAsync maps a code to one action. Some stop the host with exit code 0 and hand over
 * to a script, one prints a test page, and one returns a confirmation dialog whose answer comes
 * back through ConfirmProcessingAsync. The rest return self-test groups for the client to run. The
 * actions that stop the application, and the log export, refuse to run on Windows.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using System.Runtime.InteropServices;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.MeasurementMethod;
using Peldetix.Service.Device;
using Peldetix.WebUI.Server.Services.Tests;
using Peldetix.Service.Models;
using Peldetix.WebUI.Server.Properties;
using Peldetix.WebUI.Server.WebAPI.Models;
using IConfigurationService = Peldetix.Service.Device.IConfigurationService;
using IFileSystem = System.IO.Abstractions.IFileSystem;

namespace Peldetix.WebUI.Server.Services;

public class MaintenanceService : IMaintenanceService
{
  private const string EXIT = "0000";
  private const string EXIT_WITH_ERROR = "0001";
  private const string REBOOT = "0008";
  private const string TOGGLE_TRPS_RESULT_SIGN = "3000";
  private const string OPEN_CONSOLE = "5610";
  private const string START_BYPASS = "5620";
  private const string PRINTER_TEST = "8000";
  private const string SELF_TEST = "9000";
  private const string SELF_TEST_CLEAN_RELAIS = "9010";
  private const string BUILTIN_TR_TESTS = "9050";
  private const string BUILTIN_TR_CALIB = "9051";
  private const string BUILTIN_WR_TESTS = "9060";
  private const string BUILTIN_WR_CALIB = "9061";
  private const string trpsInvertSignConfirmId = "trpsInvertSign";
  private const string trpsRestoreSignConfirmId = "trpsRestoreSign";
  private readonly ILogger<MaintenanceService> _logger;
  private readonly IFileSystemService _fileSystemService;
  private readonly IFileSystem _fileSystem;
  private readonly IDeviceInfo _deviceInfo;
  private readonly IPrintingService _printingService;
  private readonly IHostApplicationLifetime _appLifetime;
  private readonly IConfigurationService _configurationService;

  public MaintenanceService(ILogger<MaintenanceService> logger, IFileSystemService fileSystemService, IFileSystem fileSystem, IDeviceInfo deviceInfo, IPrintingService printingService, IHostApplicationLifetime appLifetime, IConfigurationService configurationService)
  {
    _logger = logger;
    _fileSystemService = fileSystemService;
    _fileSystem = fileSystem;
    _deviceInfo = deviceInfo;
    _printingService = printingService;
    _appLifetime = appLifetime;
    _configurationService = configurationService;
  }

  /// <summary>
  /// Returns a ProcessingDto that tells the client what to do next, or ProcessingDto.Done when the
  /// action has finished on the server.
  /// </summary>
  public Task<ProcessingDto> RunServiceCodeAsync(string code)
  {
    _logger.LogInformation("Run service code " + code + ".");

    // An unknown code throws here, synchronously, not through the returned task. Only the printer
    // test runs asynchronously; the others are wrapped with Task.FromResult.
    return code switch
    {
      TOGGLE_TRPS_RESULT_SIGN => Task.FromResult(ToggleTrpsResultSign()),
      OPEN_CONSOLE => Task.FromResult(OpenConsole()),
      START_BYPASS => Task.FromResult(StartBypass()),
      PRINTER_TEST => PrinterTestAsync(),
      SELF_TEST => Task.FromResult(InitiateSelfTest()),
      SELF_TEST_CLEAN_RELAIS => Task.FromResult(InitiateCleanRelais()),
      BUILTIN_TR_TESTS => Task.FromResult(InitiateBuiltInTrTest()),
      BUILTIN_WR_TESTS => Task.FromResult(InitiateBuiltInWrTest()),
      REBOOT => Task.FromResult(Reboot()),
      _ => throw new NotSupportedException("Wrong service code.")
    };
  }

  /// <summary>
  /// Refused on Windows. Otherwise it sets exit code 0 and requests host shutdown before it starts
  /// the update script with the given file path.
  /// </summary>
  public void StartUpdate(string updateFilePath)
  {
    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
    {
      throw new NotSupportedException("This function is not supported on windows.");
    }

    _logger.LogInformation("Start Update.");

    Environment.ExitCode = 0;
    _appLifetime.StopApplication();

    ScriptRunner.StartUpdate(updateFilePath);
  }

  public void UpdateCalibrationDueDate(DateTimeOffset date)
  {
    _deviceInfo.UpdateCalibrationDueDate(date);
  }

  public Task<bool> ExportLogsAsync()
  {
    return SaveLogFilesToUsbStickAsync();
  }

  /// <summary>
  /// Changes no setting; it only asks the client to confirm a flip. With TrpsInvertResultSign
  /// currently true, the dialog offers to restore the sign and carries trpsRestoreSign as its id.
  /// </summary>
  private ProcessingDto ToggleTrpsResultSign()
  {
    var trpsInvertSign = _configurationService.GetConfigurationValueOrDefault<bool>("TrpsInvertResultSign");

    var message = trpsInvertSign ? Resources.MessageTrpsRestoreSign : Resources.MessageTrpsInvertSign;
    var confirmId = trpsInvertSign ? trpsRestoreSignConfirmId : trpsInvertSignConfirmId;

    var parameters = ParametersHelpers.GetProcessingConfirmDialog(confirmId, message);

    return new ProcessingDto(ProcessingType.ConfirmationDialog, parameters);
  }

  /// <summary>
  /// Takes the id from the dialog that ToggleTrpsResultSign built, and the matching branch stores
  /// the opposite of the value read there. Any other id is ignored without error.
  /// </summary>
  public async Task ConfirmProcessingAsync(string confirmId)
  {
    switch (confirmId)
    {
      case trpsInvertSignConfirmId:
        await _configurationService.SetConfigurationAsync("TrpsInvertResultSign", true);
        break;
      case trpsRestoreSignConfirmId:
        await _configurationService.SetConfigurationAsync("TrpsInvertResultSign", false);
        break;
    }
  }

  private ProcessingDto StartBypass()
  {
    // Follows the StartUpdate pattern: Windows is refused, and exit code 0 is set and the host is
    // stopped before the script starts, as in OpenConsole and Reboot.
    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
    {
      throw new NotSupportedException("This function is not supported on windows.");
    }

    Environment.ExitCode = 0;
    _appLifetime.StopApplication();

    ScriptRunner.StartBypass();
    return ProcessingDto.Done;
  }

  private ProcessingDto OpenConsole()
  {
    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
    {
      throw new NotSupportedException("This function is not supported on windows.");
    }

    Environment.ExitCode = 0;
    _appLifetime.StopApplication();

    ScriptRunner.OpenConsole();
    return ProcessingDto.Done;
  }

  private ProcessingDto Reboot()
  {
    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
    {
      throw new NotSupportedException("This function is not supported on windows.");
    }

    Environment.ExitCode = 0;
    _appLifetime.StopApplication();

    ScriptRunner.Reboot();
    return ProcessingDto.Done;
  }

  private ProcessingDto Stop(byte exitcode)
  {
    Environment.ExitCode = exitcode;
    _appLifetime.StopApplication();
    return ProcessingDto.Done;
  }

  private async Task<ProcessingDto> PrinterTestAsync()
  {
    // Initialization is awaited before the test page prints: a device command, then a reset, with
    // at least 1.2 s of delays.
    await _printingService.InitializePrinterAsync().ConfigureAwait(false);
    _printingService.PrintTestPage();
    return ProcessingDto.Done;
  }

  private ProcessingDto InitiateSelfTest()
  {
    // The self-test and clean-relay codes both start a SelfTest run and differ only in the groups
    // passed.
    return InitiateSelfTest(ProcessingType.SelfTest, SelfTestHelpers.GetSelfTestGroups());
  }

  private ProcessingDto InitiateCleanRelais()
  {
    return InitiateSelfTest(ProcessingType.SelfTest, SelfTestHelpers.GetCleanRelaisGroups());
  }

  private ProcessingDto InitiateBuiltInTrTest()
  {
    // The built-in TR and WR test codes start a BuiltInTest run, each with its own groups.
    return InitiateSelfTest(ProcessingType.BuiltInTest, BuiltInTrTestHelpers.GetBuiltInTrTestGroups());
  }
  private ProcessingDto InitiateBuiltInWrTest()
  {
    return InitiateSelfTest(ProcessingType.BuiltInTest, BuiltInWrTestHelpers.GetBuiltInWrTestGroups());
  }

  private ProcessingDto InitiateBuiltInTrCalib()
  {
    if (_deviceInfo.SerialNumber != "411-106" && !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
    {
      throw new NotSupportedException("Wrong service code.");
    }

    return InitiateSelfTest(ProcessingType.BuiltInTest, BuiltInTrTestHelpers.GetBuiltInTrCalibGroups());
  }

  private ProcessingDto InitiateBuiltInWrCalib()
  {
    if (_deviceInfo.SerialNumber != "431-129" && !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
    {
      throw new NotSupportedException("Wrong service code.");
    }

    return InitiateSelfTest(ProcessingType.BuiltInTest, BuiltInWrTestHelpers.GetBuiltInWrCalibGroups());
  }

  /// <summary>
  /// Refuses while a measurement is running. Otherwise the groups go to the client under the key
  /// testGroups, and the type tells it which kind of run to start.
  /// </summary>
  private ProcessingDto InitiateSelfTest(ProcessingType type, List<SelfTestGroupDto> selfTestsGroups)
  {
    if (_deviceInfo.IsMeasurementRunning)
    {
      throw new InvalidOperationException("Measurement is running.");
    }

    var parameters = new ParametersDictionary
    {
      ["testGroups"] = selfTestsGroups
    };

    return new ProcessingDto(type, parameters);
  }

  private async Task<bool> SaveLogFilesToUsbStickAsync()
  {
    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
    {
      throw new NotSupportedException("This function is not supported on windows.");
    }

    ////// 1. Get USB-Stick mount point  
    var mountPoint = _fileSystemService.GetMountPoints().FirstOrDefault();
    // Only the first mount point reported is used. With none, the export fails with
    // DirectoryNotFoundException.
    if (mountPoint == null)
    {
      throw new DirectoryNotFoundException("No USB-Stick found.");
    }

    // The archive path is built from the canonical form of the mount point, while WriteToUsbAsync
    // is handed the raw mount point.
    var targetDir = _fileSystemService.Canonicalize(mountPoint);

    var workingDirectory = "/var/www/drabedex-log";

    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
    {
      workingDirectory = _fileSystem.Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "drabedex-log");
    }
    

    var systemInfoFile = _fileSystem.Path.Join(workingDirectory,"system-info.txt");
    // Overwrites system-info.txt in the working directory with the current system information
    // before the archive is created.
    await _fileSystem.File.WriteAllTextAsync(systemInfoFile, _deviceInfo.SystemInformation).ConfigureAwait(false);

    // The name holds the local time as yyyyMMdd-HHmmss and the device serial number, e.g.
    // drabedex-logs_<date>-140509_<serial>.zip for an export at 14:05:09.
    var baseFileName = $"drabedex-logs_{DateTime.Now:yyyyMMdd-HHmmss}_{_deviceInfo.SerialNumber}";
    var ext = ".zip";
    var targetFilename = _fileSystem.Path.Join(targetDir, baseFileName + ext);

    var count = 1;
    // Avoids overwriting an archive. count starts at 1 and is pre-incremented, so the first
    // alternative is "name (2).zip", then "(3)", until a free name turns up.
    while (_fileSystem.File.Exists(targetFilename))
    {
      targetFilename = _fileSystem.Path.Join(targetDir, $"{baseFileName} ({++count}){ext}");
    }

    ////// 2. Request File handle for log archive
    var success = await _fileSystemService.WriteToUsbAsync(
        mountPoint,
        async () => await ScriptRunner.CollectLogFilesAsync(targetFilename).ConfigureAwait(false)
      ).ConfigureAwait(false);

    // The result comes from WriteToUsbAsync, which receives the mount point and a callback that
    // runs the log collection script into targetFilename.
    return success;
  }
}
