/*
 * Lets the instrument find the winding types and vector group of an unknown transformer.
 * QueryTransformerConfigurationAsync starts a ratio measurement in transformer-detect mode without
 * a known combination. For an auto transformer it adds the "AutoTrafo" info, then awaits the
 * candidate list that PreProcessMessage signals. PreProcessMessage takes every transformer-detect
 * message while a search runs and logs each one. Only the "LF" step, carrying the final list, and
 * the "Earth" step, carrying an empty list, end the wait. The query maps exactly one candidate to
 * a result DTO; in every other case the DTO's fields stay null.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.TransformerTable.Transformer;
using Peldetix.TestObject.DbModels;
using Peldetix.WebUI.Server.Util;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Services.Tests;

public class DetectTransformerConfiguration : DetectBase
{
    /// <summary>
    /// 120 000 ms, so 2 minutes; on timeout the wait yields null, which later gives an empty result
    /// DTO.
    /// </summary>
    private const int Timeout_ms = 120_000;
    private readonly SyncValue<List<WindingCombiKZ>?> _resultDetected = new(Timeout_ms);

    public DetectTransformerConfiguration(ILogger<AutoDetect> logger, DeviceControlDev dc) : base(logger, dc)
    {
    }

    public override string Name => "Auto Detect Transformer Configuration";

    /// <summary>
    /// Lets the device find the winding types and the vector group of the connected transformer.
    /// </summary>
    public async Task<AutoDetectResultDto> QueryTransformerConfigurationAsync(DetectTestObjectDto testObjectInfo)
    {
        Logger.LogInformation($"## {Name} started. ##");

        var goParameter = new mAtosGoParameter("Go", "A", true);
        if (testObjectInfo.Kind == TestObjectKind.AutoTransformer)
        {
            // The device looks for auto transformer windings when told so.
            goParameter.AddInfo = "AutoTrafo";
        }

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
            GoParameter = goParameter
        };

        IsRunning = true;
        // No TrafoCombinationsKZ is passed here, unlike the voltage and vector-group detections,
        // because the configuration is what is being searched.
        var result = Device.StartTRMeasure(DeviceControlDev.eTRMeasureMode.Detect_Transformer, parameters);
        if (!result)
        {
            IsRunning = false;
            Logger.LogDebug($"## {Name}: Unable to start. ##");
            // A DTO with every property null tells the caller nothing was found, just like a
            // failed search.
            return new AutoDetectResultDto();
        }

        var combinations = await WaitResultAsync(_resultDetected).ConfigureAwait(false);
        // Only a single remaining combination is a result; several are ambiguous.
        if (combinations is not { Count: 1 })
        {
            // Reached on timeout (null), on an "Earth" report or an "LF" report without a list
            // (empty), and when several candidates remain.
            return new AutoDetectResultDto();
        }

        var combination = combinations[0];
        // Vector stays null when the combination has no KZ or its KZ is unknown (isUnk); otherwise
        // it is the clock number KZ.i.
        return new AutoDetectResultDto
        {
            PrimaryType = combination.WindingCombi.TypPrim.PrimId,
            SecondaryType = combination.WindingCombi.TypSec.SecId,
            Vector = combination.KZ == null || combination.KZ.isUnk ? null : combination.KZ.i
        };
    }

    public override bool PreProcessMessage(DCMessage.Data msg)
    {
        if (!IsRunning)
        {
            return false;
        }

        if (msg.DeviceMessage != MAtosMessage.DataTrafoDetect)
        {
            return false;
        }

        // Obj: { step code, text, combinations }. "LF<n>" carries the final list, "Earth…" ends the
        // search without a result.
        var code = msg.Obj?.Length > 0 ? msg.Obj[0] as string : null;
        Logger.LogTrace($"## {Name}: {msg.Message}");
        if (code != null && code.StartsWith("LF", StringComparison.Ordinal))
        {
            // If Obj has fewer than three items, or its third item is not a list, an empty list is
            // signaled and the query returns the empty DTO.
            var combinations = msg.Obj!.Length > 2 ? msg.Obj[2] as List<WindingCombiKZ> : null;
            Logger.LogInformation($"## {Name} result: {(combinations == null ? "none" : WindingCombiKZ.ListToString(combinations))} ##");
            _resultDetected.Signal(combinations ?? new List<WindingCombiKZ>());
        }
        else if (code != null && code.StartsWith("Earth", StringComparison.Ordinal))
        {
            Logger.LogInformation($"## {Name} result: {code} ##");
            _resultDetected.Signal(new List<WindingCombiKZ>());
        }

        // True even for intermediate steps, so while a search runs no other handler gets any
        // transformer-detect message.
        return true;
    }
}
