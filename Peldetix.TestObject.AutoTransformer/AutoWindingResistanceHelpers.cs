/*
 * Translates a measurement choice into what the instrument and the wiring tables need. That means
 * the first and second winding parts, the connection kind used to pick a table entry, and the
 * instrument mode for charging from the H or X side. The choice also fills a per-phase assignment
 * from a table entry. Unknown enum values throw ArgumentOutOfRangeException throughout.
 */
using System;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.TransformerTable.Transformer;
using Peldetix.TestObject.AutoTransformer.DbModels;

namespace Peldetix.TestObject.AutoTransformer;

public class AutoWindingResistanceHelpers
{
    /// <summary>
    /// For the two combined measurements, this returns the first named part; for example,
    /// RSerieAndRCommon gives RSerie.
    /// </summary>
    public static AutoWindingPart GetWindingPart1(AutoMeasure measure)
    {
        return measure switch
        {
            AutoMeasure.None => AutoWindingPart.None,
            AutoMeasure.RSerie => AutoWindingPart.RSerie,
            AutoMeasure.RCommon => AutoWindingPart.RCommon,
            AutoMeasure.RInline => AutoWindingPart.RInline,
            AutoMeasure.RSerieAndRCommon => AutoWindingPart.RSerie,
            AutoMeasure.RCommonAndRInline => AutoWindingPart.RCommon,
            AutoMeasure.RH => AutoWindingPart.RH,
            AutoMeasure.RHX => AutoWindingPart.RHX,
            AutoMeasure.RX => AutoWindingPart.RX,
            _ => throw new ArgumentOutOfRangeException(nameof(measure), measure, null)
        };
    }

    /// <summary>
    /// Only the two combined measurements have a second part (RCommon or RInline); every single
    /// measurement gives None.
    /// </summary>
    public static AutoWindingPart GetWindingPart2(AutoMeasure measure)
    {
        return measure switch
        {
            AutoMeasure.None => AutoWindingPart.None,
            AutoMeasure.RSerie => AutoWindingPart.None,
            AutoMeasure.RCommon => AutoWindingPart.None,
            AutoMeasure.RInline => AutoWindingPart.None,
            AutoMeasure.RSerieAndRCommon => AutoWindingPart.RCommon,
            AutoMeasure.RCommonAndRInline => AutoWindingPart.RInline,
            AutoMeasure.RH => AutoWindingPart.None,
            AutoMeasure.RHX => AutoWindingPart.None,
            AutoMeasure.RX => AutoWindingPart.None,
            _ => throw new ArgumentOutOfRangeException(nameof(measure), measure, null)
        };
    }

    /// <summary>
    /// Series, common and their combination map to AH1H0_Rs_Rc, while inline and its combination map to
    /// AX1X0_Rc_Ri. None maps to unkn, which no wiring table contains, so the method info returns an empty
    /// assignment for it.
    /// </summary>
    public static ePPPN GetConnection(AutoMeasure measure)
    {
        return measure switch
        {
            AutoMeasure.RSerieAndRCommon => ePPPN.AH1H0_Rs_Rc,
            AutoMeasure.RSerie => ePPPN.AH1H0_Rs_Rc,
            AutoMeasure.RCommon => ePPPN.AH1H0_Rs_Rc,
            AutoMeasure.RCommonAndRInline => ePPPN.AX1X0_Rc_Ri,
            AutoMeasure.RInline => ePPPN.AX1X0_Rc_Ri,
            AutoMeasure.RH => ePPPN.AH1H0_Rsc,
            AutoMeasure.RX => ePPPN.AX1X0_Rci,
            AutoMeasure.RHX => ePPPN.AH1X1_Rsi,
            AutoMeasure.None => ePPPN.unkn,
            _ => throw new ArgumentOutOfRangeException(nameof(measure), measure, null)
        };
    }

    /// <summary>
    /// Neither switch has an arm for None, so None throws in both branches and callers must filter
    /// it out first.
    /// </summary>
    public static mAtosMeasMode GetMeasurementMode(AutoMeasure measure, bool chargeHSide)
    {
        if (chargeHSide)
        {
            return measure switch
            {
                AutoMeasure.RSerieAndRCommon => mAtosMeasMode.H_h_a_hl,
                AutoMeasure.RCommon => mAtosMeasMode.H_h_a__l,
                AutoMeasure.RSerie => mAtosMeasMode.H_h_a_h_,
                AutoMeasure.RCommonAndRInline => mAtosMeasMode.H__la_hl,
                AutoMeasure.RInline => mAtosMeasMode.H__la__l,
                AutoMeasure.RH => mAtosMeasMode.H_h_,
                AutoMeasure.RX => mAtosMeasMode.H__l,
                AutoMeasure.RHX => mAtosMeasMode.H_hla_hl,
                _ => throw new ArgumentOutOfRangeException(nameof(measure), measure, null)
            };
        }

        return measure switch
        {
            AutoMeasure.RSerieAndRCommon => mAtosMeasMode._Lh_a_hl,
            AutoMeasure.RCommon => mAtosMeasMode._Lh_a__l,
            AutoMeasure.RSerie => mAtosMeasMode._Lh_a_h_,
            AutoMeasure.RCommonAndRInline => mAtosMeasMode._L_la_hl,
            AutoMeasure.RInline => mAtosMeasMode._L_la__l,
            AutoMeasure.RH => mAtosMeasMode._Lh_,
            AutoMeasure.RX => mAtosMeasMode._L_l,
            AutoMeasure.RHX => mAtosMeasMode._Lhla_hl,
            _ => throw new ArgumentOutOfRangeException(nameof(measure), measure, null)
        };
    }

    /// <summary>
    /// Reads the per-phase pair selected by the first character of phase, so an empty phase throws
    /// here. The method info checks for that before calling.
    /// </summary>
    public static AutoPhaseConfiguration CreateAutoPhaseConfiguration(string phase, AutoMeasure measure, TerminalCombination combination)
    {
        // The energized pair is filled even for None, unlike GetEmptyAutoPhaseConfiguration, which
        // leaves it empty.
        TerminalConnection energized = combination.EnergizedTerminals.Phase(phase[0]);
        string measured1 = string.Empty;
        string measured2 = string.Empty;
        
        switch (measure)
        {
            case AutoMeasure.None:
                break;
            case AutoMeasure.RSerie:
            case AutoMeasure.RH:
            case AutoMeasure.RHX:
                // Series-side single measurements use channel 1. For example, RSerie on the S-sa
                // table reads from H1-X1 and leaves measured2 empty.
                measured1 = combination.Channel1MeasuredTerminals.Phase(phase[0]).Value;
                break;
            case AutoMeasure.RCommon:
            case AutoMeasure.RInline:
            case AutoMeasure.RX:
                // Common, inline and RX use channel 2. For example, RX on the S-sa table reads
                // from X1-X2.
                measured1 = combination.Channel2MeasuredTerminals.Phase(phase[0]).Value;
                break;
            case AutoMeasure.RSerieAndRCommon:
            case AutoMeasure.RCommonAndRInline:
                // Combined measurements fill both channels, in the same order as GetWindingPart1
                // and GetWindingPart2.
                measured1 = combination.Channel1MeasuredTerminals.Phase(phase[0]).Value;
                measured2 = combination.Channel2MeasuredTerminals.Phase(phase[0]).Value;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(measure), measure, null);
        }
        
        return new AutoPhaseConfiguration(phase, energized.Value, measured1, measured2);
    }

    /// <summary>
    /// Sets only the phase; all three terminal strings stay empty.
    /// </summary>
    public static AutoPhaseConfiguration GetEmptyAutoPhaseConfiguration(string phase)
    {
        return new AutoPhaseConfiguration(phase);
    }
}
