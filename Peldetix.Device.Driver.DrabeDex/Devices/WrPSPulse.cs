/*
 * Builds the pulse-width command. A positive voltage-seconds width wins and is sent with three
 * decimals; otherwise a positive current width is sent with five. If neither is positive,
 * "mPULI,0" is sent, as PulseReset does. ReadResultsB queries the device and copies fields into a
 * new ResultIntegrate.
 */
using System.Diagnostics;
using System.Globalization;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices;


[DebuggerDisplay("Pulse={Cmd}")]
public class WRPSPulse : mATOSCommand
{
  public static WRPSPulse PulseReset = new WRPSPulse(0.0f, 0.0f);


  public WRPSPulse(double pulseWidht_Vs = 0.0, double pulseWidth_I = 0.0)
  {
    if (pulseWidht_Vs > 0)
    {
      Set("Pulse", "mPULUt," + pulseWidht_Vs.ToString("F3", CultureInfo.InvariantCulture));            
    }
    else if (pulseWidth_I > 0)
    {
      Set("Pulse", "mPULI," + pulseWidth_I.ToString("F5", CultureInfo.InvariantCulture));      
    }
    else
    {
      Set("Pulse", "mPULI,0");
    }
    
    
  }

  public static ResultIntegrate ReadResultsB()
  {
    ResultIntegrate R = new();
    string[] para;
    // The fields are read only if the reply ended with its terminator and has at least five
    // parameters. para[0] is skipped, and otherwise an untouched result without PulseState is
    // returned.
    if (mAtosMisc.WR_PulseValuesB.ExecCmdPara(out para).IfTerminator() && (para.Length > 4))
    {
      R.PulseState = "B";
      ParameterHandling.GetValue(para[1], out R.IntUi_dt);
      ParameterHandling.GetValue(para[2], out R.IntIi_dt);
      ParameterHandling.GetValue(para[3], out R.I_A);
      ParameterHandling.GetValue(para[4], out R.Ui_V);
    }

    return R;
  }
  

}
