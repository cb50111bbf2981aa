/*
 * Decides whether the measuring relays run normal or inverted for each measurement, keeping its
 * memory in static fields shared by all callers. OptimalDirection compares the current relays or
 * phase with the previous ones and passes the result to SetRelaisReverse. SetRelaisReverse then
 * updates the RelaisInvers flag according to the chosen policy. A call that follows one in Initial
 * mode clears this memory first, so calls must come in measurement order.
 */
using System;
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices;

public class WRTrafoMagOptimizer
{
    public static Lib.DeviceControl.BoolFlag RelaisInvers = new Lib.DeviceControl.BoolFlag(0, 0, 0, "RelaisInvers");

    private static mAtosMeasMode.eTrafoMag Last_Mode = mAtosMeasMode.eTrafoMag.Nothing;

    private static WRRelais Last_Relais = null;
    private static string Last_Phase = null;


    /// <summary>
    /// The Nothing check looks at the mode of the previous call, so the reset happens on the call
    /// after one without magnetisation. Optimized and AlwaysChange then start inverted and the other policies
    /// start non-inverted before the policy is applied.
    /// </summary>
    public static void OptimalDirection(bool CheckPhase, WRMeasureParameter parameters, string sPhase)
    {
        if (Last_Mode == mAtosMeasMode.eTrafoMag.Nothing)
        {
            Last_Relais = null;
            // Reset to an empty string, not null, so the next phase check counts any non-empty
            // phase as a change, while the cleared relay makes the next relay check report no
            // change.
            Last_Phase = "";
            RelaisInvers.SetValue(parameters.RelaisReverser.ReverseState == WRRelaisReverser.eWRRelaisRev.Optimized || parameters.RelaisReverser.ReverseState == WRRelaisReverser.eWRRelaisRev.AlwaysChange);
        }

        Last_Mode = parameters.MeasMode.TrafoMag;

        bool rChange = false;
        if (CheckPhase)
        {
            rChange = Check(sPhase);
        }
        else
        {

            // Modes other than Trafo_H, Trafo_HX and Trafo_X report no change.
            switch (parameters.MeasMode.TrafoMag)
            {
                case mAtosMeasMode.eTrafoMag.Trafo_H:
                case mAtosMeasMode.eTrafoMag.Trafo_HX:
                    rChange = Check(parameters.RelH);
                    break;
                case mAtosMeasMode.eTrafoMag.Trafo_X:
                    rChange = Check(parameters.RelX);
                    break;
            }
        }

        SetRelaisReverse(parameters.RelaisReverser.ReverseState, rChange);
    }

    /// <summary>
    /// Optimized flips the flag when the relays changed, NotOptimized flips it when they did not,
    /// and AlwaysChange flips it on every call. For example, Optimized starts inverted after a
    /// reset and switches to normal at the first relay change.
    /// </summary>
    public static void SetRelaisReverse(WRRelaisReverser.eWRRelaisRev Revers, bool Change)
    {
        switch (Revers)
        {
            case WRRelaisReverser.eWRRelaisRev.Normal:
                RelaisInvers.SetValue(false);
                break;
            case WRRelaisReverser.eWRRelaisRev.Invers:
                RelaisInvers.SetValue(true);
                break;
            case WRRelaisReverser.eWRRelaisRev.Optimized:
                RelaisInvers.SetValue(RelaisInvers.Value ^ Change);
                break;
            case WRRelaisReverser.eWRRelaisRev.NotOptimized:
                RelaisInvers.SetValue(RelaisInvers.Value ^ !Change);
                break;
            case WRRelaisReverser.eWRRelaisRev.AlwaysChange:
                RelaisInvers.SetValue(!RelaisInvers.Value);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(Revers), Revers, null);
        }
    }

    /// <summary>
    /// Compares only the power pair and ignores the sense relays; the first call after a reset
    /// returns false.
    /// </summary>
    static bool Check(WRRelais rel_new)
    {
        bool Change = false;
        if (Last_Relais != null)
        {
            Change = rel_new.PwrH != Last_Relais.PwrH || rel_new.PwrL != Last_Relais.PwrL;
        }

        Last_Relais = rel_new;

        return Change;
    }

    static bool Check(string phase_new)
    {
        bool Change = false;
        if (Last_Phase != null)
        {
            Change = phase_new != Last_Phase;
        }

        Last_Phase = phase_new;

        return Change;
    }
}
