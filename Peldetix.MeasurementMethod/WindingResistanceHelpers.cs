using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.Format;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod;

/// <summary>
/// What the winding resistance methods share: formatters, the instrument's nameplate, tap changer
/// and measuring mode, the temperature converter and the relay setup of a phase.
/// </summary>
public static class WindingResistanceHelpers
{
    public static readonly FormatWR.WR_I FormatterITest = DrabeDexFormatter.Fmt_WR_ITest;
    public static readonly FormatWR.WR_Rdc FormatterResistance = DrabeDexFormatter.Fmt_WR_Wid_D5;
    public static readonly FormatWR.WR_Rdc FormatterResistanceShort = DrabeDexFormatter.Fmt_WR_Wid_D4;
    public static readonly Func<double, string> FormatTestCurrentWithUnit = value => FormatterITest.Format(value, "vpu");

    /// <summary>
    /// Corrects resistances to the reference temperature with the given temperature constant.
    /// </summary>
    public static WRConverterRrefBase CreateResistanceConverter(double temperatureCoefficient, double referenceTemperature)
    {
        return new WRConverterRrefBase(temperatureCoefficient, referenceTemperature);
    }

    /// <summary>
    /// The rated voltages of every tap of the H side (primary) and the X side (secondary); a tap
    /// without rated voltage gives NaN.
    /// </summary>
    public static mAtosNameplate GetNameplate(MeasurementInfo measurementInfo)
    {
        var transformerMethodInfo = measurementInfo.TestObjectMethodInfo as TransformerMethodInfo
                                    ?? throw new ArgumentException("Invalid measurement info, only transformer.");
        return new mAtosNameplate(measurementInfo.TestObject.Name,
            transformerMethodInfo.HSideWinding.GetNameplateRatedVoltages(),
            transformerMethodInfo.XSideWinding.GetNameplateRatedVoltages());
    }

    /// <summary>
    /// The actual taps of both sides; useHSideTapChanger tells which side's tap changer is moved.
    /// </summary>
    public static mAtosTapChanger GetTapChanger(TransformerMethodInfo transformerMethodInfo, bool useHSideTapChanger)
    {
        var hSideTapIndex = transformerMethodInfo.HSideTapController.ActualTapIndex;
        var xSideTapIndex = transformerMethodInfo.XSideTapController.ActualTapIndex;
        return useHSideTapChanger
            ? new mAtosTapChanger(mAtosTapChanger.eActivTap.Prim, hSideTapIndex, xSideTapIndex)
            : new mAtosTapChanger(mAtosTapChanger.eActivTap.Sec, xSideTapIndex, hSideTapIndex);
    }

    /// <summary>
    /// Base impedance U² / S in ohms of a rated voltage in V and a rated power in kVA; NaN when
    /// either is missing.
    /// </summary>
    public static double CalculateZbase(double? ratedVoltage, double? ratedPower)
    {
        if (ratedVoltage is null || ratedPower is null)
        {
            return double.NaN;
        }

        return ratedVoltage.Value * ratedVoltage.Value / (ratedPower.Value * 1000);
    }

    /// <summary>
    /// The supplied side measures its own winding; an X-side measurement with the H side charging
    /// runs both supplies. Null for a connection the instrument has no mode for.
    /// </summary>
    public static mAtosMeasMode? GetMeasurementMode(Connection connection)
    {
        return connection.PowerSupplyMode switch
        {
            PowerSupplyMode.HSide => mAtosMeasMode.H_h_,
            PowerSupplyMode.XSide => connection.ChargeHSide == true ? mAtosMeasMode.HL_l : mAtosMeasMode._L_l,
            PowerSupplyMode.Both => mAtosMeasMode.HLhl,
            _ => null
        };
    }

    public static WindingResistancePhaseConfiguration CreateWindingResistancePhaseConfiguration(string phase,
        Transformer.ePPPN connection, TransformerMethodInfo transformerMethodInfo)
    {
        if (string.IsNullOrEmpty(phase))
        {
            throw new ArgumentNullException(nameof(phase));
        }

        var combinationsKz = transformerMethodInfo.GetWrTrafoCombinationsKz(connection);
        var relaisCombination = Transformer.RelaisCombination.GetRelaisCombinationWR(combinationsKz.TrafoCombiWR,
            combinationsKz.VG, combinationsKz.D13);
        return CreateWindingResistancePhaseConfiguration(phase, transformerMethodInfo.HSideWindingIndex,
            transformerMethodInfo.XSideWindingIndex, relaisCombination);
    }

    /// <summary>
    /// Only the first character of the phase selects the relays, so "ABC" resolves like "A". No
    /// relay combination gives an empty configuration.
    /// </summary>
    public static WindingResistancePhaseConfiguration CreateWindingResistancePhaseConfiguration(string phase,
        int hSideWindingIndex, int xSideWindingIndex, Transformer.RelaisCombination? relaisCombination)
    {
        if (string.IsNullOrEmpty(phase))
        {
            throw new ArgumentNullException(nameof(phase));
        }

        var phaseCombination = relaisCombination?.PrimSec.Phase(phase[0]);
        if (phaseCombination is null)
        {
            return GetEmptyPhaseConfiguration(phase);
        }

        return new WindingResistancePhaseConfiguration(phase, hSideWindingIndex, phaseCombination.Prim.Value,
            xSideWindingIndex, phaseCombination.Sec.Value);
    }

    public static WindingResistancePhaseConfiguration GetEmptyPhaseConfiguration(string phase)
    {
        return new WindingResistancePhaseConfiguration(phase);
    }
}
