/*
 * Builds the on/off command for channel 'H' or 'L'. Caption and command share the state digit,
 * e.g. "PSH 3" and "MPSH 3". The static PSH and PSL helpers execute one of the four shared
 * instances chosen by the flag.
 */
using System;
using Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.Device.Driver.DrabeDex.Devices;

public class WRPSOn : mATOSCommand
{
  public enum ePS  { Off = 0, On = 1 }

  public readonly char PS;
  public readonly char On;

  public static WRPSOn PSH_On  = new('H', ePS.On);
  public static WRPSOn PSL_On  = new('L', ePS.On);
  public static WRPSOn PSH_Off = new('H', ePS.Off);
  public static WRPSOn PSL_Off = new('L', ePS.Off);
  
  public static RYI_Responds PSH(bool On) => On ? PSH_On.ExecCommand() : PSH_Off.ExecCommand();
  public static RYI_Responds PSL(bool On) => On ? PSL_On.ExecCommand() : PSL_Off.ExecCommand(); 

  public WRPSOn(char ps, ePS on, string Caption = null)
  {
    switch (PS = ps)
    {
      case 'H':
      case 'L':
        switch (on)
        {
          case ePS.Off:
            On = '0';
            break;
            
          case ePS.On:
            // On is encoded as the digit '3', not '1', even though ePS.On has the value 1.
            On = '3';
            break;

          default:
            throw new ArgumentOutOfRangeException(nameof(on), on, null);
        }

        Set($"PS{PS} {On}", $"MPS{PS} {On}");
        break;

      default:
        throw new ArgumentOutOfRangeException(nameof(ps), ps, null);
    }
  }
}
