/*
 * Holds a target voltage for channel 'H' or 'L'. The setter caps it only from above, at 48 or 12
 * V, and the constructor starts it at that maximum. ExecCommand sends a WRPSTestVoltage carrying
 * the voltage, compensation resistance and ramp time. It then sends the booster command only if
 * SetBoosterImmediatly is set. Either failure makes the result cRYI_Fail.
 */
using System;
using System.Diagnostics;
using Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.Device.Driver.DrabeDex.Devices;

[DebuggerDisplay("Voltage={Caption}")]
public class WRPSUtest : mATOSCommand
{
  private double            _Utest;
  public  bool              SetBoosterImmediatly; 
  public  WRPSBoost Booster;
    readonly char             PS;

  public double Utest
  {
    get => _Utest;
    set => _Utest = Math.Min(Umax, value);
  }

  public double Rcomp_Ohm { get; set; }
  public double TimeRampEnd_s { get; set; }

  public double Umax => PS == 'H' ? 48 : 12;

  public WRPSUtest(char ps, bool booster = true)
  {
    PS = ps;
    switch (PS)
    {
      case 'H':
        Utest = 48;
        break;
      case 'L':
        Utest = 12;
        break;
      default:
        throw new NotImplementedException();
    }

    Booster = new WRPSBoost(PS, booster);
  }

  public new RYI_Responds ExecCommand()
  {
    bool error = false;
    // `|=` does not short-circuit, so the booster is still sent after a failed voltage command.
    error |= new WRPSTestVoltage(PS, Utest, Rcomp_Ohm, TimeRampEnd_s, false).ExecCommand().IsNotOk();
    if (SetBoosterImmediatly && Booster != null)
    {
      error |= Booster.ExecCommand().IfFail();
    }
    return !error ? RYI_Responds.cRYI_Ok : RYI_Responds.cRYI_Fail;
  }

  public override string ToString() => $"{PS} {Utest} {Booster}";
}

public class WRPSUtest_H : WRPSUtest
{
  public WRPSUtest_H(bool booster = true) : base('H', booster)
  {
  }
}

public class WRPSUtest_L : WRPSUtest
{
  /// <summary>
  /// The 'L' channel always gets a booster with boost false, which WRPSBoost stores as an empty
  /// command.
  /// </summary>
  public WRPSUtest_L() : base('L', false)
  {
  }
}
