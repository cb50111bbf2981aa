/*
 * Searches the vector group of a transformer whose winding types are already known.
 * QueryVectorGroupAsync looks up their combination in the current standard and starts a ratio
 * measurement in vector-group detect mode with the group left unknown. It then awaits the clock
 * number that PreProcessMessage signals from the device's vector-group report. A failed start, a
 * report saying nothing was found, or no report within 60 s gives null.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.TransformerTable.Standard;
using Peldetix.Device.TransformerTable.Transformer;
using Peldetix.WebUI.Server.Util;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Services.Tests;

public class DetectVectorGroup : DetectBase
{
    /// <summary>
    /// 60 000 ms, so 60 s; on timeout the int? wait yields null.
    /// </summary>
    private const int Timeout_ms = 60_000;
    private readonly SyncValue<int?> _resultDetected = new(Timeout_ms);

    public DetectVectorGroup(ILogger<AutoDetect> logger, DeviceControlDev dc) : base(logger, dc)
    {
    }

    public override string Name => "Auto Detect Vector Group";

    /// <summary>
    /// Searches the vector group (clock number) of a transformer whose winding types are known.
    /// </summary>
    public async Task<int?> QueryVectorGroupAsync(DetectTransformerInfoDto command)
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

        IsRunning = true;
        // Winding types such as "YN" and "d" are resolved against StandardManager.Actual, so the
        // result depends on the current standard.
        var trafoConfig = StandardManager.Actual.GetTrafoCombination(command.PrimaryType, command.SecondaryType);
        // VectorGroups.Ukn leaves the group open for the device to search, while the winding
        // combination and phase connection are fixed.
        var result = Device.StartTRMeasure(DeviceControlDev.eTRMeasureMode.Detect_Kennzahl, parameters,
            new TrafoCombinationsKZ(trafoConfig, VectorGroups.Ukn, command.UseAlternativePhaseConnection));
        if (!result)
        {
            IsRunning = false;
            Logger.LogDebug($"## {Name}: Unable to start. ##");
            return null;
        }

        return await WaitResultAsync(_resultDetected).ConfigureAwait(false);
    }

    public override bool PreProcessMessage(DCMessage.Data msg)
    {
        if (!IsRunning)
        {
            return false;
        }

        if (msg.DeviceMessage != MAtosMessage.DataKennzahl)
        {
            return false;
        }

        // Obj: { found, vector group, candidates }
        var found = msg.Obj?.Length > 1 && msg.Obj[0] is true;
        // Example: Obj { true, group } gives that group, while Obj { false, … } gives null; if
        // Obj[1] is not a VectorGroups it is also null.
        var vectorGroup = found ? msg.Obj![1] as VectorGroups : null;
        Logger.LogInformation($"## {Name} result: vector group = {vectorGroup?.Bez ?? "not found"} ##");
        // A null group signals null right away, so the query returns "not found" without waiting
        // for the timeout.
        _resultDetected.Signal(vectorGroup?.i);
        return true;
    }
}
