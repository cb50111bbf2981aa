/*
 * Steers a smooth discharge through static state: Init stores cable resistance, test object
 * resistance (0 when none is given) and the negated maximum set voltage, switches the DU stage
 * high, builds a voltage curve and runs the first step. Each Step derives voltage drops from the
 * measured current and sends a DU voltage limit, a supply test voltage and a current setpoint.
 * CheckPolarity returns (false, false) whatever it is given.
 */
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.TransformerTable;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl;

public class SmoothDischarge
{
    private static double Rcable;
    private static double Rdut;
    private static double Udis;
    private static UduCurve? L_High;

    public static void Init(GotResultStatus.Stat statusLast, GotResultWR result, char ps, mAtosMeasMode.eTrafoMag trafomag, double? Rx)
    {
        Rcable = DeviceControlDev.Option.Rtot.H;
        Rdut = Rx ?? 0;
        Udis = -DeviceControlDev.TestObject.WR_GetUset_Max(ps, trafomag);
        DeviceControlDev.LogMessage($"SmoothDischarge() Udis={Udis:F2}; Rcab={Rcable:F3}; Rdut={Rdut:F4}");
        WRPSDU.PSL_DU_High.ExecCommand();
        L_High = new UduCurve(15, 50, 100, 100);
        Step(statusLast, result, true);
    }

    public static bool Step(GotResultStatus.Stat statusLast, GotResultWR result, bool PS_CD_On)
    {
        // With Iout 2, Rcable 0.5, Rdut 1 and Udis -10: Uc 1, Ud 2, U2_exp -8, U2_0 -7, so Ups is
        // 1 when on and Uss is the curve value capped at 8.
        var Uc = statusLast.Iout * Rcable;
        var Ud = statusLast.Iout * Rdut;
        var U2_exp = Udis + Ud;
        var U2_0  = U2_exp + Uc;
        // L_High is set only in Init, so calling Step first throws.
        var Udu = L_High!.CalcU(statusLast.Iout);
        // The returned flag drops to false once the expected voltage at the supply falls below
        // zero.
        var PS_CD_On1 = PS_CD_On && U2_0 >= 0;
        var Ups = PS_CD_On ? Math.Max(1, U2_0) : 0;
        var Uss = Math.Max(0, Math.Min(Udu, Ups - U2_0));
        var Pups = Ups * statusLast.Iout;
        var Puss = Uss * statusLast.Iout;
        var U2__ = Ups - Uss - Uc - Ud;
        DeviceControlDev.LogMessage($"SmoothDischarge(); Iout={statusLast.Iout:F2}; Uout={statusLast.Uout}; U2={result.CHR_2.U:F2}; Ups={Ups:F2}; Udu={Uss:F2}; U2est={U2_exp:F2}; Pdu={Puss:F1}; Pps={Pups:F1}; Udis_est={U2__:F2}; On={PS_CD_On1}");

        new WRPSDUUmaxL("U", Uss).ExecCommand();
        new WRPSUtest_L{Utest = Ups}.ExecCommand();
        // The current setpoint is 95 % of the measured output current.
        new WRPSTestCurrent_L(statusLast.Iout * 0.95) {NoCorr = true}.ExecCommand();

        return PS_CD_On1;
    }

    public (bool PS_CD_Orientation, bool DU_Orientation) CheckPolarity(GotResultWR res)
    {
        return (false, false);
    }
}
