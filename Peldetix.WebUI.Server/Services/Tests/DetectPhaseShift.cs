/*
 * Finds a transformer's phase shift from a single ratio measurement, using the angle of the final
 * phase A result. QueryOptimalPhaseShiftAsync starts the measurement and waits for up to 60
 * seconds. PreProcessResult, which AutoDetect feeds, signals either the rounded angle or null. If
 * the measurement cannot start, the method returns null at once.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.WebUI.Server.Util;
using Peldetix.WebUI.Server.WebAPI.Models;
using Peldetix.Device.TransformerTable.Standard;
using Peldetix.Device.TransformerTable.Transformer;

namespace Peldetix.WebUI.Server.Services.Tests;

public class DetectPhaseShift : DetectBase
{
    /// <summary>
    /// Timeout in milliseconds for the SyncValue wait, which is 60 seconds.
    /// </summary>
    private const int Timeout_ms = 60_000;
    private readonly SyncValue<double?> _resultDetected = new(Timeout_ms);

    public DetectPhaseShift(ILogger<AutoDetect> logger, DeviceControlDev dc) : base(logger, dc)
    {
    }

    public override string Name => "Auto Detect Phase Shift";

    public async Task<double?> QueryOptimalPhaseShiftAsync(DetectTransformerInfoDto command)
    {
        Logger.LogInformation($"## {Name} started. ##");

        var parameters = new TRMeasureParameter
        {
            MeasureTime = new TRMeasureTime(TRMeasureTime.eMeasMode.Single, TRMeasureTime.Normal),
            TRMeasureSetup = TRMeasureSetup.TR_H_hl,
            Freq = mATOS.Freq_55Hz,
            TRMeasMode = TRMeasureMode.Ratio,
            GainN = TRGainMode.Gain_Nauto,
            GainX = TRGainMode.Gain_Xauto,
            GainI = TRGainMode.Gain_Itauto,
            TRTestVolt = new TRTestVoltage(10),
            TRNorInv = TRNorInvMode.NorInv_Auto,
            GoParameter = new mAtosGoParameter("Go", "A", true)
        };

        // Set before the measurement starts, so a result arriving right after StartTRMeasure is
        // not rejected by the IsRunning check in PreProcessResult.
        IsRunning = true;
        // Looks up the winding combination for the primary and secondary winding types given in
        // the command.
        var trafoConfig = StandardManager.Actual.GetTrafoCombination(command.PrimaryType, command.SecondaryType);
        // Windings with no clock-0 wiring (e.g. D/yn) are measured with the three-phase wiring,
        // whose angle is the whole shift.
        if (RelaisCombination.GetRelaisCombinationTR(trafoConfig, VectorGroups.V0, command.UseAlternativePhaseConnection) == null)
            trafoConfig = Tables.Gen_Combi_3P3p;
        // The measurement uses vector group V0, so the reported angle is the shift relative to
        // clock 0.
        var result = Device.StartTRMeasure(DeviceControlDev.eTRMeasureMode.MeasureRatio, parameters,
            new TrafoCombinationsKZ(trafoConfig, VectorGroups.V0, 
                command.UseAlternativePhaseConnection));
        if (!result)
        {
            IsRunning = false;
            Logger.LogDebug($"## {Name}: Unable to start. ##");
            return null;
        }

        // Completes when PreProcessResult signals, or when the wait ends through timeout or Stop.
        return await WaitResultAsync(_resultDetected).ConfigureAwait(false);
    }

    public override bool PreProcessResult(GotResult result)
    {
        if (!IsRunning)
        {
            return false;
        }

        bool handled = false;

        // Every TR result is claimed while the run is active, even results that only get logged.
        if (result is GotResultTR gotResult)
        {
            Logger.LogTrace($"## {Name}: New Result: Phase='{gotResult.Phase}', Flags='{gotResult.MeasFlgs}', VoltageRatio={gotResult.Turnsratio}, Angle={gotResult.Angle_deg}");

            // Only the phase A result flagged as last, shown and stored carries the answer.
            // Earlier results are only logged.
            if (gotResult.MeasFlgs.bLast && gotResult.MeasFlgs.bShow &&
                gotResult.MeasFlgs.bStore && gotResult.Phase == "A")
            {
                if (double.IsNaN(gotResult.Angle_deg))
                {
                    Logger.LogInformation($"## {Name} result: phase shift not found  ##");
                    _resultDetected.Signal(null);
                }
                else
                {
                    var  angle = Math.Round(gotResult.Angle_deg, 1);
                    Logger.LogInformation($"## {Name} result: phase shift = {angle}°  ##");
                    // The angle is rounded to one decimal place, and a magnitude of 360 or more
                    // becomes null. For example, 30.04 gives 30.0, -150.0 is kept, and 360.0 gives
                    // null.
                    _resultDetected.Signal(Math.Abs(angle) < 360 ? angle : null);
                }
            }

            handled = true;
        }

        return handled;
    }
}
