/*
 * Chooses the U2 channel gain before a DRM measurement by estimating the secondary voltage from
 * either the expected resistance and current or the primary voltage and turns ratio.
 */
using System;
using Peldetix.Device.Driver.DrabeDex.DRM;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl;

public static class DRM_AutoGainU2 {

  public static void AutoSelectGainU2(GotResultWR res, DRM_Config drmConfig) {
    if (drmConfig == null) return;

    if (drmConfig.AutoSelectGainU2) {
      double u1 = res.CH_1.U;
      double tr = drmConfig.NameplateDRM.GetTR(0, 0);
      double u2exp, f_ResFac;
      // With a known Rt_expected the estimate gets a safety factor of 2; without it, the
      // voltage-ratio estimate gets a wider factor of 20.
      if (double.IsFinite(drmConfig.Rt_expected) && !Double.IsNaN(drmConfig.Rt_expected)) {
        u2exp = Math.Abs(res.CH_1.I * drmConfig.Rt_expected / tr);
        f_ResFac = 2.0;
      } else {
        u2exp = Math.Abs(u1 / tr);
        f_ResFac = 20.0;
      }
      u2exp *= f_ResFac;
      // Larger expected voltages get lower gain indices. For example, I=10 A, Rt_expected=0.01 Ω
      // and tr=1 give 0.1·2=0.2 V, which is below 1.5, so gain 2 is selected.
      int tg = 0;
      if (u2exp < 1.5)
        tg = 2;
      else if (u2exp < 10.0)
        tg = 1;
      DeviceControlDev.LogMessage($"DRM AutoSelectU2 rt_expected={drmConfig.Rt_expected:F3}, u1={u1:F3}, tr={tr:F1}, u2exp={u2exp:F3}, ResFac={f_ResFac:F1}, Selected Gain={tg}");
      switch (tg) {
        default: break;
        case 0 : Devices.WRUU2Gain.Gain_U0___.ExecCommand(); break;
        case 1 : Devices.WRUU2Gain.Gain_U_1__.ExecCommand(); break;
        case 2 : Devices.WRUU2Gain.Gain_U__2_.ExecCommand(); break;
        case 3 : Devices.WRUU2Gain.Gain_U___3.ExecCommand(); break;
      }
    }
  }
}
