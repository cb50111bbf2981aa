/*
 * Turns stored phase configurations into PhaseInfo and SinglePhaseInfo values whose H-side and
 * X-side connection strings are built from a transformer's terminal names. The public overloads
 * fetch TerminalNames once from the TransformerModel and pass it to private overloads. The private
 * overloads differ only in which TerminalNames method they call: the direct, inverted or
 * normalized description. The normalized one also receives the phase. The list builders walk the
 * transformer's available phases in order and emit one entry per phase, with a placeholder built
 * from the phase alone when no configuration exists for it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Peldetix.Common;
using Peldetix.Device.TransformerTable.Standard;
using Peldetix.Device.TransformerTable.Transformer;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;

namespace Peldetix.MeasurementMethod;

public static class PhaseConfigurationExtension
{
    /// <summary>
    /// Chooses only between the inverted and direct descriptions; the normalized form is never
    /// reached through this flag and has to be requested through ToNormalizedPhaseInfo.
    /// </summary>
    public static PhaseInfo ToPhaseInfo(this DbModels.PhaseConfiguration phaseConfiguration, TransformerModel transformer, bool inverted)
    {
        return inverted ? phaseConfiguration.ToInvertedPhaseInfo(transformer) : phaseConfiguration.ToDirectPhaseInfo(transformer);
    }

    public static PhaseInfo ToDirectPhaseInfo(this DbModels.PhaseConfiguration phaseConfiguration, TransformerModel transformer)
    {
        return phaseConfiguration.ToDirectPhaseInfo(transformer.GetTerminalNames());
    }

    public static PhaseInfo ToNormalizedPhaseInfo(this DbModels.PhaseConfiguration phaseConfiguration, TransformerModel transformer)
    {
        return phaseConfiguration.ToNormalizedPhaseInfo(transformer.GetTerminalNames());
    }

    public static PhaseInfo ToInvertedPhaseInfo(this DbModels.PhaseConfiguration phaseConfiguration, TransformerModel transformer)
    {
        return phaseConfiguration.ToInvertedPhaseInfo(transformer.GetTerminalNames());
    }

    /// <summary>
    /// The H side and X side are resolved independently against the same terminal names, each from
    /// its own terminal config and winding index.
    /// </summary>
    private static PhaseInfo ToDirectPhaseInfo(this DbModels.PhaseConfiguration phaseConfiguration, TerminalNames terminalNames)
    {
        return new PhaseInfo(phaseConfiguration.Phase,
            GetDirectConnection(terminalNames, phaseConfiguration.HSideTerminalConfig, phaseConfiguration.HSideWindingIndex),
            GetDirectConnection(terminalNames, phaseConfiguration.XSideTerminalConfig, phaseConfiguration.XSideWindingIndex));
    }

    /// <summary>
    /// The stored winding index is zero-based while WS starts one higher, so index 0 maps to (WS)1
    /// and index 1 to (WS)2. WS.Secondary is always passed as the fixed second argument.
    /// </summary>
    private static string GetDirectConnection(TerminalNames terminalNames, string terminalConfig, int windingIndex)
    {
        return terminalNames.GetRelaisDescription(terminalConfig, (WS)(windingIndex + 1), WS.Secondary);
    }

    /// <summary>
    /// Same shape as the direct form, except the phase is also handed to the description method.
    /// </summary>
    private static PhaseInfo ToNormalizedPhaseInfo(this DbModels.PhaseConfiguration phaseConfiguration, TerminalNames terminalNames)
    {
        return new PhaseInfo(phaseConfiguration.Phase,
            GetNormalizedConnection(terminalNames, phaseConfiguration.Phase, phaseConfiguration.HSideTerminalConfig, phaseConfiguration.HSideWindingIndex),
            GetNormalizedConnection(terminalNames, phaseConfiguration.Phase, phaseConfiguration.XSideTerminalConfig, phaseConfiguration.XSideWindingIndex));
    }

    /// <summary>
    /// Uses the same index-plus-one winding mapping as GetDirectConnection, so winding index 1
    /// becomes (WS)2 here as well.
    /// </summary>
    private static string GetNormalizedConnection(TerminalNames terminalNames, string phase, string terminalConfig, int windingIndex)
    {
        return terminalNames.GetNormalizedRelaisDescription(phase, terminalConfig, (WS)(windingIndex + 1), WS.Secondary);
    }

    private static PhaseInfo ToInvertedPhaseInfo(this DbModels.PhaseConfiguration phaseConfiguration, TerminalNames terminalNames)
    {
        return new PhaseInfo(phaseConfiguration.Phase,
            GetInvertedConnection(terminalNames, phaseConfiguration.HSideTerminalConfig, phaseConfiguration.HSideWindingIndex),
            GetInvertedConnection(terminalNames, phaseConfiguration.XSideTerminalConfig, phaseConfiguration.XSideWindingIndex));
    }

    /// <summary>
    /// Same winding mapping as GetDirectConnection; only the TerminalNames method called differs.
    /// </summary>
    private static string GetInvertedConnection(TerminalNames terminalNames, string terminalConfig, int windingIndex)
    {
        return terminalNames.GetInvertedRelaisDescription(terminalConfig, (WS)(windingIndex + 1), WS.Secondary);
    }

    public static List<PhaseInfo> ToTurnsRatioPhaseInfos(this Dictionary<string, DbModels.TurnsRatioPhaseConfiguration> phaseConfigurations, TransformerModel transformer)
    {
        // Terminal names are read once here and reused for every phase rather than fetched per
        // entry.
        var terminalNames = transformer.GetTerminalNames();
        // The result has exactly one entry per available phase, in the transformer's order.
        // Dictionary keys that are not among the available phases are dropped, and a phase with no
        // entry yields a PhaseInfo built from the phase alone.
        return transformer.GetAvailablePhases()
            .Select(phase => phaseConfigurations.TryGetValue(phase, out var phaseConfiguration)
                ? phaseConfiguration.ToDirectPhaseInfo(terminalNames)
                : new PhaseInfo(phase))
            .ToList();
    }

    public static List<PhaseInfo> ToNormalizedWindingResistancePhaseInfos(this List<DbModels.WindingResistancePhaseConfiguration> phaseConfigurations, TransformerModel transformer)
    {
        var terminalNames = transformer.GetTerminalNames();
        // SingleOrDefault throws InvalidOperationException when the list holds two configurations
        // for the same phase. No match gives null, which the ?? turns into a phase-only PhaseInfo.
        return transformer.GetAvailablePhases()
            .Select(phase => phaseConfigurations.SingleOrDefault(x => x.Phase == phase)?.ToNormalizedPhaseInfo(terminalNames)
                             ?? new PhaseInfo(phase))
            .ToList();
    }

    public static List<SinglePhaseInfo> ToNormalizedWindingResistanceSinglePhaseInfos(this List<DbModels.WindingResistancePhaseConfiguration> phaseConfigurations, TransformerModel transformer, DbModels.WrMeasure wrMeasure)
    {
        var terminalNames = transformer.GetTerminalNames();
        // Same lookup as the normalized winding-resistance list, but only one connection is kept,
        // chosen by wrMeasure. An unsupported wrMeasure throws only for phases that actually have
        // a configuration, because the conversion is skipped when the lookup returns null.
        return transformer.GetAvailablePhases()
            .Select(phase => phaseConfigurations.SingleOrDefault(x => x.Phase == phase)?.ToNormalizedSinglePhaseInfo(terminalNames, wrMeasure)
                             ?? new SinglePhaseInfo(phase))
            .ToList();
    }

    private static SinglePhaseInfo ToNormalizedSinglePhaseInfo(this DbModels.PhaseConfiguration phaseConfiguration, TerminalNames terminalNames, DbModels.WrMeasure wrMeasure)
    {
        string connection;
        // RH and RHX both take the H-side terminal config and winding index, while RX takes the X
        // side; any other value throws ArgumentOutOfRangeException.
        switch (wrMeasure)
        {
            case DbModels.WrMeasure.RH:
                connection = GetNormalizedConnection(terminalNames, phaseConfiguration.Phase, phaseConfiguration.HSideTerminalConfig, phaseConfiguration.HSideWindingIndex);
                break;
            case DbModels.WrMeasure.RX:
                connection = GetNormalizedConnection(terminalNames, phaseConfiguration.Phase, phaseConfiguration.XSideTerminalConfig, phaseConfiguration.XSideWindingIndex);
                break;
            case DbModels.WrMeasure.RHX:
                connection = GetNormalizedConnection(terminalNames, phaseConfiguration.Phase, phaseConfiguration.HSideTerminalConfig, phaseConfiguration.HSideWindingIndex);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(wrMeasure), wrMeasure, null);
        }
        return new SinglePhaseInfo(phaseConfiguration.Phase, connection);
    }
}
