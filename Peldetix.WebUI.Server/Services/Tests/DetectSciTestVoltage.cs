/*
 * Asks the device for the optimal SCI/FRSL test voltage at a single frequency.
 * QueryOptimalTestVoltageAsync starts a Detect_SCIOptimalVoltage measurement with automatic test
 * voltage and waits for up to 30 seconds. PreProcessMessage catches the selected-voltage device
 * message and signals its value. If the measurement cannot start, the method returns -1.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.TransformerTable.Transformer;
using Peldetix.WebUI.Server.Util;

namespace Peldetix.WebUI.Server.Services.Tests;

public class DetectSciTestVoltage : DetectBase
{
    private const int Timeout_ms = 30000;
    private readonly SyncValue<double?> _resultDetected = new(Timeout_ms);

    public DetectSciTestVoltage(ILogger<AutoDetect> logger, DeviceControlDev dc) : base(logger, dc)
    {
    }

    public override string Name => "Auto Detect Voltage SCI/FRSL";

    /// <summary>
    /// Queries the optimal SCI/FRSL test voltage with the given setup.
    /// </summary>
    public async Task<double?> QueryOptimalTestVoltageAsync(TransformerConfiguration configuration, double frequency)
    {
        Logger.LogInformation($"## {Name} started. ##");

        // The configuration supplies both the winding combination and the calculation mode used
        // when the measurement starts.
        var (trafoConfig, calcMode) = configuration.GetTrafoConfiguration();

        // Freq is null because the one-entry FrequencySweep supplies the measurement frequency
        // instead.
        var parameters = new TRMeasureParameter
        {
            // General
            TRMeasureSetup = TRMeasureSetup.Imp_H,
            TRMeasMode = TRMeasureMode.Ratio,
            GainN = TRGainMode.Gain_Nauto,
            GainX = TRGainMode.Gain_Xauto,
            GainI = TRGainMode.Gain_Itauto,
            TRTestVolt = TRTestVoltage.Ut_Auto,
            TRNorInv = TRNorInvMode.NorInv_Normal,

            // specific
            TempCalc = WRTempCalc.WRTemp_None,
            Freq = null, 
            FrequencySweep = new TRFrequencySweep([ frequency ]),
        };

        // Set before starting, so the voltage message is not ignored if it arrives quickly.
        IsRunning = true;
        bool result = Device.StartTRMeasure(DeviceControlDev.eTRMeasureMode.Detect_SCIOptimalVoltage, parameters,
            new TrafoCombinationsKZ(trafoConfig, calcMode, configuration.UseAlternativePhaseConnection));

        if (!result)
        {
            IsRunning = false;
            Logger.LogDebug($"## {Name}: Unable to start. ##");
            // Returns -1 rather than null, so a failed start stays distinct from a run that
            // signaled no voltage.
            return -1;
        }

        return await WaitResultAsync(_resultDetected).ConfigureAwait(false);
    }

    public override bool PreProcessMessage(DCMessage.Data msg)
    {
        if (!IsRunning)
        {
            return false;
        }

        bool handled = false;

        // Only the selected-voltage Go message carries the answer. All other messages pass through
        // unclaimed.
        if (msg.Kat == DCMessage.eMessageCat.GoMessage &&
            msg.DeviceMessage == MAtosMessage.DataSelectedVolt)
        {
            // The first element of the message's object array holds the voltage. If that element
            // is not a TRTestVoltage, the run signals null.
            double? voltage = ((object[])msg.Obj)[0] is TRTestVoltage testVoltage ? testVoltage.Utest_V : null;
            Logger.LogInformation($"## {Name} result: voltage = {voltage} V ##");
            _resultDetected.Signal(voltage);
            handled = true;
        }

        return handled;
    }
}
