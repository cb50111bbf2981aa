/*
 * Runs one device detection or self-test at a time on a shared DeviceControlDev. Initialize must
 * be called first. Each Query or Start method then builds a new DetectBase subclass, stores it as
 * the current run, and returns or awaits its outcome. While that run reports IsRunning, incoming
 * device messages and results are handed to it through PreProcessMessage and PreProcessResult. A
 * false measurement-running notification clears the current run. Stop cancels the current run, or
 * stops the device measurement directly when there is no run.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.WebUI.Server.Hubs;
using Peldetix.WebUI.Server.Util;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Services.Tests;

public class AutoDetect(ILogger<AutoDetect> logger, IHubController hub, Service.Device.IUpdateLogService updateLogService) : IAutoDetect
{
    private readonly ILogger<AutoDetect> _logger = logger;

    private readonly IHubController _hub = hub;

    private readonly Service.Device.IUpdateLogService _updateLogService = updateLogService;

    /// <summary>
    /// Set only by Initialize. Until then it is null, and DeviceControl throws.
    /// </summary>
    private DeviceControlDev _device;

    /// <summary>
    /// The run that receives forwarded messages and results. Each Query or Start call replaces it,
    /// and it is set back to null when measurement stops.
    /// </summary>
    private DetectBase _currentAutoDetect;

    private DeviceControlDev DeviceControl => _device ?? throw new InvalidOperationException("Device control is not initialized.");

    public void Initialize(DeviceControlDev device) => _device = device;

    public bool IsRunning => _currentAutoDetect?.IsRunning ?? false;

    /// <summary>
    /// The notification is forwarded before the run is cleared, so the run can cancel its pending
    /// wait and log its end before it is dropped.
    /// </summary>
    public void OnMeasurementRunning(bool isMeasurementRunning)
    {
        _currentAutoDetect?.OnMeasurementRunning(isMeasurementRunning);
        if (!isMeasurementRunning)
        {
            _currentAutoDetect = null;
        }
    }

    /// <summary>
    /// With a current run, Stop delegates to it, and that call also stops the device measurement.
    /// Without one, it uses _device rather than DeviceControl, so calling Stop before Initialize
    /// does nothing instead of throwing.
    /// </summary>
    public void Stop(string reason)
    {
        _logger.LogInformation($"## {_currentAutoDetect?.Name ?? "Auto detect"} stopped. ## reason: {reason}");
        if (_currentAutoDetect != null)
        {
            _currentAutoDetect.Stop();
            return;
        }

        _device?.StopMeasurement();
    }

    /// <summary>
    /// Returns true only when the running detector claimed the message. False means no active run
    /// handled it, either because no run exists or because the run has finished.
    /// </summary>
    public bool PreProcessMessage(DCMessage.Data msg)
    {
        if (_currentAutoDetect != null && IsRunning)
        {
            return _currentAutoDetect.PreProcessMessage(msg);
        }

        return false;
    }

    public bool PreProcessResult(GotResult result)
    {
        if (_currentAutoDetect != null && IsRunning)
        {
            return _currentAutoDetect.PreProcessResult(result);
        }

        return false;
    }

    #region Detect Async methods

    public async Task<double?> QueryOptimalTrTestVoltageAsync(TransformerConfiguration configuration)
    {
        // DeviceControl throws before Initialize. The detector becomes current before the await,
        // so results that arrive during the measurement are routed to it.
        var detect = new DetectTrTestVoltage(_logger, DeviceControl);
        _currentAutoDetect = detect;
        return await detect.QueryOptimalTestVoltageAsync(configuration);
    }

    public async Task<double?> QueryOptimalSciTestVoltageAsync(TransformerConfiguration configuration, double frequency)
    {
        var detect = new DetectSciTestVoltage(_logger, DeviceControl);
        _currentAutoDetect = detect;
        return await detect.QueryOptimalTestVoltageAsync(configuration, frequency);
    }

    public async Task<AutoDetectResultDto> QueryTransformerConfigurationAsync(DetectTestObjectDto testObjectInfo)
    {
        var detect = new DetectTransformerConfiguration(_logger, DeviceControl);
        _currentAutoDetect = detect;
        return await detect.QueryTransformerConfigurationAsync(testObjectInfo);
    }

    public async Task<int?> QueryTransformerVectorGroupAsync(DetectTransformerInfoDto command)
    {
        var detect = new DetectVectorGroup(_logger, DeviceControl);
        _currentAutoDetect = detect;
        return await detect.QueryVectorGroupAsync(command);
    }

    public async Task<double?> QueryTransformerPhaseShiftAsync(DetectTransformerInfoDto command)
    {
        var detect = new DetectPhaseShift(_logger, DeviceControl);
        _currentAutoDetect = detect;
        return await detect.QueryOptimalPhaseShiftAsync(command);
    }

    #endregion Detect Async methods

    #region Start test methods

    /// <summary>
    /// Starts the specified list of self tests. It does recognize built-in tests and self tests.
    /// </summary>
    public bool StartSelfTests(IList<string> selfTestsToRun)
    {
        // Check for built-in TR tests
        var builtInTrTests = BuiltInTrTestHelpers.ExtractBuiltInTrTests(selfTestsToRun);
        // Only one category runs per call. If any name parses as a built-in TR test, WR and
        // regular names in the same list are ignored. For example, ["BuiltInTrCalibCheck",
        // "BuiltInWrCheckZero"] runs only the TR check.
        if (builtInTrTests.Count > 0)
        {
            return StartBuiltInTrTests(builtInTrTests);
        }

        // Check for built-in WR tests
        var builtInWrTests = BuiltInWrTestHelpers.ExtractBuiltInWrTests(selfTestsToRun);
        if (builtInWrTests.Count > 0)
        {
            return StartBuiltInWrTests(builtInWrTests);
        }

        // Check for regular self tests
        var selfTests = SelfTestHelpers.ExtractSelfTests(selfTestsToRun);
        // Reached only when no TR or WR names were recognized, so the extracted regular list may
        // also be empty.
        return StartSelfTests(selfTests);
    }

    /// <summary>
    /// This overload takes already-parsed types. RunSelfTests also receives the hub, unlike the
    /// Query detectors.
    /// </summary>
    private bool StartSelfTests(IEnumerable<SelfTestType> selfTestTypes)
    {
        var detect = new RunSelfTests(_logger, DeviceControl, _hub);
        _currentAutoDetect = detect;
        return detect.StartSelfTests(selfTestTypes);
    }

    private bool StartBuiltInTrTests(IEnumerable<BuiltInTrTestType> builtInTestTypes)
    {
        var detect = new RunBuiltInTrTests(_logger, DeviceControl, _hub, _updateLogService);
        _currentAutoDetect = detect;
        return detect.StartBuiltInTests(builtInTestTypes);
    }

    private bool StartBuiltInWrTests(IEnumerable<BuiltInWrTestType> builtInTestTypes)
    {
        var detect = new RunBuiltInWrTests(_logger, DeviceControl, _hub, _updateLogService);
        _currentAutoDetect = detect;
        return detect.StartBuiltInTests(builtInTestTypes);
    }

    #endregion Start test methods
}
