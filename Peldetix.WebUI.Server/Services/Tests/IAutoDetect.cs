/*
 * Lists what the auto-detect service offers. It is given the device through Initialize, is told
 * when a measurement runs, and is handed device messages and results to preprocess. It starts
 * detection queries for test voltages, transformer configuration, vector group and phase shift,
 * starts self tests, and can be stopped with a reason.
 */
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Services.Tests;

public interface IAutoDetect
{
    bool IsRunning { get; }

    void Initialize(DeviceControlDev device);
    void OnMeasurementRunning(bool isMeasurementRunning);
    void Stop(string reason);
    bool PreProcessMessage(DCMessage.Data msg);
    bool PreProcessResult(GotResult result);
    Task<double?> QueryOptimalTrTestVoltageAsync(TransformerConfiguration configuration);
    Task<double?> QueryOptimalSciTestVoltageAsync(TransformerConfiguration configuration, double frequency);
    Task<AutoDetectResultDto> QueryTransformerConfigurationAsync(DetectTestObjectDto testObjectInfo);
    Task<int?> QueryTransformerVectorGroupAsync(DetectTransformerInfoDto command);
    Task<double?> QueryTransformerPhaseShiftAsync(DetectTransformerInfoDto command);
    bool StartSelfTests(IList<string> selfTestsToRun);
}
