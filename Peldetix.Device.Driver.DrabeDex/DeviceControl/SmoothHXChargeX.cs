using System;
using Peldetix.Device.Driver.DrabeDex.Devices;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl;

public class SmoothHXChargeX {

  
  /// <summary>
  /// Fetched once when the class is first used; the device singleton must already exist by then.
  /// </summary>
  readonly static DeviceControlDev _dc = DeviceControlDev.GetInstance();
  
  /// <summary>
  /// The first current setpoint is capped at 1 A, or at Ix_end if that is lower.
  /// </summary>
  const double Ix_start = 1.0;
  
  static double Ui_X, Ix_end;
  static int SubState;
  static GotResultWR? last;

  /// <summary>
  /// nach dem 20A-Pulsen die Spule auf die Prüfspannung laden
  /// und zwar sanfter als die Strömpulsung es könnte bei kleineren
  /// Rmag/Lmag-Verhätnissen den Trafo sättigen.
  /// Der Strom steigt langsamer als vorberechnet,
  /// die Spannung muss dann mit der U/I-SetPointAdjust angepasst werden
  /// </summary>
  public static void Start() {
    Ui_X = DeviceControlDev.TestObject.WR_GetUset_Max('L', Devices.mAtosMeasMode.eTrafoMag.Trafo_HX);
    Ix_end = _dc.ActualParameterWR.ItestL.Itest;
    DeviceControlDev.LogMessage($"SmoothHXChargeX.Start UL={Ui_X:F3}");
    var Rtot = DeviceControlDev.Option.Rtot.L;

    // The voltage and current limits both ramp over 1 s, with the diode bypassed, so the winding
    // charges slowly.
    WRPSDU.PSL_DU_PS.ExecCommand();
    _dc.SetParameterWR(new WRPSUtest_L() {
      Utest = Ui_X,
      Rcomp_Ohm = Rtot,
      TimeRampEnd_s = 1
    }, true);
    _dc.SetParameterWR(new WRPSTestCurrent_L(Math.Min(Ix_start, Ix_end), false) {
      TimeRampEnd = 1
    }, true);
    WRPSDiode.PSL_Diode_Byp.ExecCommand();
    SubState = 1;
  }

  /// <summary>
  /// Stromrampe bis zum Nennstrom, danach Anpassung von Rtot
  /// </summary>
  /// <param name="results">aktuelle Messergebnisse</param>
  /// <returns>True sobald der Strom fließt und der Nennstrom vorgegeben wird</returns>
  public static bool Ramp(GotResultWR results) {
    // Step 1 waits for more than 0.05 A to flow before the full test current is set; from then
    // on it returns true.
    var Iout = _dc.ResultStatus.Status['L'].Iout;
    switch (SubState) {
      case 1: 
        if (Iout > 0.05) {
          DeviceControlDev.LogMessage($"SmoothHXChargeX.Ramp Ix={results.CHR_2.I:F3}");
          _dc.SetParameterWR(new WRPSTestCurrent_L(Ix_end, false) {
            TimeRampEnd = 1
          }, true);
          SubState = 2;
          last = results;
          dImax = 0;
          return true;
        }
        break;
      case 2:
        var WRUISetClass = WRUISet.I;
        var actual = WRUISetClass.AktualState();
        // The rise in current since the previous cycle; once it falls below 10% of the largest
        // rise so far, the current counts as settled.
        var delta  = results.CH_2.I - last.CHR_2.I;
        last = results;
        dImax = Math.Max(dImax, delta);
        if (delta < (dImax * 0.1)) {
          // Example: Uout=5, Udu=1, I=2 gives Rtot=2 Ohm, sent only while Ups stays under
          // Uout+Ui_X.
          var Rtot = ((actual.L.Uout - actual.L.Udu) / results.CHR_2.I);
          if (actual.L.Ups < (actual.L.Uout + Ui_X)) {
            DeviceControlDev.LogMessage($"SmoothHXChargeX.Ramp Adjust Rtot={Rtot:F3}");
            _dc.SetParameterWR(new WRPSUtest_L() {
              Utest = Ui_X,
              Rcomp_Ohm = Rtot,
              TimeRampEnd_s = 1
            }, true);
          }
        }
        return true;
    }

    return false;
  }

  static double dImax;
}
