/*
 * Builds turns-ratio phase configurations by looking up the relay combination for the
 * transformer's combination, vector group and delta flag, then taking the entry for the first
 * character of the phase name. The H and X relay codes from that entry are paired with the
 * transformer's side winding indices. The short-circuit impedance variant follows the same path
 * using the SCI table, and when no combination exists both variants return an empty configuration.
 * Nominal turns ratios are computed from the tap rated voltages, and null is returned when a
 * voltage is missing or the calculation yields NaN. Shared formatters for turns-ratio values are
 * exposed as static fields.
 */
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.Format;
using Peldetix.Device.TransformerTable;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod;

public static class TurnsRatioHelpers
{
    public static readonly FormatTR.TR_U FormatterURange = DrabeDexFormatter.Fmt_TR_URange;
    public static readonly FormatTR.TR_I FormatterITest = DrabeDexFormatter.Fmt_TR_Itest;
    public static readonly FormatTR.TR_Angle FormatterAngle = DrabeDexFormatter.Fmt_Angle;
    public static readonly FormatTR.TR_Ratio FormatterTurnsRatio = DrabeDexFormatter.Fmt_TRatio;
    /// <summary>
    /// Same ratio formatter type, but with a fixed D4 resolution.
    /// </summary>
    public static readonly FormatTR.TR_Ratio FormatterTurnsRatioShort = new (FormatTR.TR_Ratio.Reso.D4);
    public static readonly FormatTR.TR_diff FormatterError = DrabeDexFormatter.Fmt_TRdev;
    public static readonly FormatGeneric.Urated_kV FormatterRatedVoltage = new ();
    /// <summary>
    /// Formats a test voltage with the URange formatter and the "vpu" argument.
    /// </summary>
    public static readonly Func<double, string> FormatTestVoltageWithUnit = value => FormatterURange.Format(value, "vpu");

    public static TurnsRatioPhaseConfiguration CreateTurnsRatioPhaseConfiguration(string phase,
        TransformerMethodInfo transformerMethodInfo, bool shortCircuitHSide = false, bool shortCircuitXSide = false)
    {
        // An empty string is rejected the same way as null, because phase[0] is read below.
        if (string.IsNullOrEmpty(phase))
        {
            throw new ArgumentNullException(nameof(phase));
        }

        // Only the first character of the phase selects the entry, so "B" and "BC" map to the same
        // combination.
        var relaisCombination = Transformer.RelaisCombination.GetRelaisCombinationTR(
                transformerMethodInfo.TrafoCombination, transformerMethodInfo.VectorGroup, transformerMethodInfo.IsDelta13)
            ?.PrimSec.Phase(phase[0]);

        // A combination or vector group with no table entry produces an empty configuration
        // instead of an exception.
        if (relaisCombination is null)
        {
            return GetEmptyPhaseConfiguration(phase);
        }

        // A short-circuit flag replaces that side's relay code with a shorting code: the 2 variant
        // for single-phase transformers, the 3 variant otherwise.
        var hSideCombination = shortCircuitHSide
            ? transformerMethodInfo.IsSinglePhase ? Transformer.RelaisCodeH.H_short2 : Transformer.RelaisCodeH.H_short3
            : relaisCombination.Prim;
        var xSideCombination = shortCircuitXSide
            ? transformerMethodInfo.IsSinglePhase ? Transformer.RelaisCodeX.X_short2 : Transformer.RelaisCodeX.X_short3
            : relaisCombination.Sec;

        return CreatePhaseConfiguration(phase, transformerMethodInfo, hSideCombination, xSideCombination);
    }

    public static TurnsRatioPhaseConfiguration CreateSciPhaseConfiguration(string phase,
        TransformerMethodInfo transformerMethodInfo, bool measureHSide)
    {
        if (string.IsNullOrEmpty(phase))
        {
            throw new ArgumentNullException(nameof(phase));
        }

        // measureHSide chooses which side is measured while the other side is shorted, and the
        // table supplies both codes.
        var sciCombination = Transformer.RelaisCombination.GetRelaisCombinationSCI(transformerMethodInfo.TrafoCombination,
                transformerMethodInfo.VectorGroup, measureHSide, transformerMethodInfo.IsDelta13)
            ?.PrimSec.Phase(phase[0]);
        if (sciCombination is null)
        {
            return GetEmptyPhaseConfiguration(phase);
        }

        var hSideCombination = sciCombination.Prim;
        var xSideCombination = sciCombination.Sec;

        return CreatePhaseConfiguration(phase, transformerMethodInfo, hSideCombination, xSideCombination);
    }

    public static TurnsRatioPhaseConfiguration GetEmptyPhaseConfiguration(string phase)
    {
        return new TurnsRatioPhaseConfiguration(phase);
    }

    private static TurnsRatioPhaseConfiguration CreatePhaseConfiguration(string phase,
        TransformerMethodInfo transformerMethodInfo, Transformer.RelaisCodeH hSideCombination,
        Transformer.RelaisCodeX xSideCombination)
    {
        // The relay codes are stored by their numeric Value together with the winding each side
        // maps to.
        return new TurnsRatioPhaseConfiguration(phase, transformerMethodInfo.HSideWindingIndex,
            hSideCombination.Value, transformerMethodInfo.XSideWindingIndex, xSideCombination.Value);
    }

    public static double? GetTurnsRatio(TransformerMethodInfo transformerMethodInfo, string phase, int hSideTapIndex,
        int xSideTapIndex)
    {
        if (string.IsNullOrEmpty(phase))
        {
            throw new ArgumentNullException(nameof(phase));
        }

        var hSideRatedVoltage = transformerMethodInfo.GetHSideTap(hSideTapIndex).RatedVoltage;
        var xSideRatedVoltage = transformerMethodInfo.GetXSideTap(xSideTapIndex).RatedVoltage;

        // A tap without a rated voltage gives no nominal ratio.
        if (hSideRatedVoltage is null || xSideRatedVoltage is null)
        {
            return null;
        }

        var turnsRatio = Transformer.General.Calc_Nominal_TR(transformerMethodInfo.TrafoCombination,
            hSideRatedVoltage!.Value, xSideRatedVoltage!.Value, transformerMethodInfo.VectorGroup, phase[0]);

        // NaN from the calculation is mapped to null, so callers test for only one "no ratio"
        // case.
        if (double.IsNaN(turnsRatio))
        {
            return null;
        }

        return turnsRatio;
    }
}
