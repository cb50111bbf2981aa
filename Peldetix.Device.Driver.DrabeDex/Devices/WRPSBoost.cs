/*
 * Builds the booster command for a supply channel: 'H' stores the requested state and sends a
 * command ending in 1 or 0, while 'L' gets an empty command that ExecCommand refuses to send.
 */
using System;
using Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.Device.Driver.DrabeDex.Devices;

public class WRPSBoost : mATOSCommand
{
public bool BoosterOn;
  public WRPSBoost(char ps, bool boost = true)
  {
    switch (ps)
    {
      case 'H':
        BoosterOn = boost;
        string H = "BoostH";
        Set(H, $"MBOOST{ps}{(boost?"1":"0")}");
        break;
      case  'L':
        Set("??", "");
        break;
      default:
        throw new NotSupportedException();
    }
  }

  /// <summary>
  /// This hides the base method rather than overriding it, so the empty-command check applies only
  /// when called through a WRPSBoost reference.
  /// </summary>
  public new RYI_Responds ExecCommand()
  {
    return !string.IsNullOrEmpty(Cmd) ? base.ExecCommand() : RYI_Responds.cRYI_NotAllowd;
  }

  public override string ToString() => BoosterOn ? "BoosterOn" : "BoosterOff";
  
}
