/*
 * Asks the instrument for the best TR test voltage for a transformer the client describes.
 * QueryOptimalTestVoltageAsync builds a single ratio measurement with automatic gains and
 * automatic test voltage, starts it in optimal-voltage detect mode and then awaits
 * _resultDetected. PreProcessMessage fills that value when the device reports the voltage it
 * selected. The two methods share IsRunning, which must be true before the start so that the
 * report is accepted. The query yields null if the start fails, if no report arrives within 30 s,
 * or if the report carries no voltage.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.TransformerTable.Transformer;
using Peldetix.WebUI.Server.Util;

namespace Peldetix.WebUI.Server.Services.Tests;

public class DetectTrTestVoltage : DetectBase
{
    /// <summary>
    /// 30 000 ms, so 30 s; after that the wait yields null, which is the default of double?.
    /// </summary>
    private const int Timeout_ms = 30000;
    /// <summary>
    /// Signal uses TrySetResult, so only the first value given to this instance completes the wait.
    /// </summary>
    private readonly SyncValue<double?> _resultDetected = new(Timeout_ms);

    public DetectTrTestVoltage(ILogger<AutoDetect> logger, DeviceControlDev dc) : base(logger, dc)
    {
    }

    public override string Name => "Auto Detect Voltage TR";

    /// <summary>
    /// Queries the optimal TR test voltage for the given transformer.
    /// </summary>
    public async Task<double?> QueryOptimalTestVoltageAsync(TransformerConfiguration configuration)
    {
        Logger.LogInformation($"## {Name} started. ##");

        var (trafoConfig, calcMode) = configuration.GetTrafoConfiguration();

        var parameters = new TRMeasureParameter
        {
            MeasureTime = new TRMeasureTime(TRMeasureTime.eMeasMode.Single, TRMeasureTime.Normal),
            TRMeasureSetup = TRMeasureSetup.TR_H_hl,
            Freq = mATOS.Freq_55Hz,
            TRMeasMode = TRMeasureMode.Ratio,
            GainN = TRGainMode.Gain_Nauto,
            GainX = TRGainMode.Gain_Xauto,
            GainI = TRGainMode.Gain_Itauto,
            TRTestVolt = TRTestVoltage.Ut_Auto,
            TRNorInv = TRNorInvMode.NorInv_Auto,
            GoParameter = new mAtosGoParameter("Go", "A", true)
        };

        // Set before the start so the IsRunning check in PreProcessMessage already lets through a
        // report the device sends right away.
        IsRunning = true;
        bool result = Device.StartTRMeasure(DeviceControlDev.eTRMeasureMode.Detect_OptimalVoltage, parameters,
            new TrafoCombinationsKZ(trafoConfig, calcMode, configuration.UseAlternativePhaseConnection));

        if (!result)
        {
            // Cleared so PreProcessMessage stops taking messages for a detection that never began.
            IsRunning = false;
            Logger.LogDebug($"## {Name}: Unable to start. ##");
            return null;
        }

        return await WaitResultAsync(_resultDetected).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true only for a selected-voltage report that arrives while a detection runs; every
    /// other message gets false.
    /// </summary>
    public override bool PreProcessMessage(DCMessage.Data msg)
    {
        if (!IsRunning)
        {
            return false;
        }

        if (msg.DeviceMessage != MAtosMessage.DataSelectedVolt)
        {
            return false;
        }

        // If Obj is empty or its first item is not a TRTestVoltage, null is signaled, so the query
        // ends with null at once instead of waiting for the timeout.
        double? voltage = msg.Obj?.Length > 0 && msg.Obj[0] is TRTestVoltage testVoltage ? testVoltage.Utest_V : null;
        Logger.LogInformation($"## {Name} result: voltage = {voltage} V ##");
        _resultDetected.Signal(voltage);
        return true;
    }
}
