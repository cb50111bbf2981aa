/*
 * Builds the diode-mode command for channel 'H' or 'L', using the enum's char value as the final
 * letter, e.g. Bypass on 'L' gives "MDIODEL B". A null or empty Caption selects a default
 * "PS{PS}:Diode ..." text. Shared static instances exist for all six channel and mode pairs, and
 * StateShort returns the mode letter.
 */
using System;

namespace Peldetix.Device.Driver.DrabeDex.Devices;

public class WRPSDiode : mATOSCommand, Lib.Misc.ICaption
{
  public enum  eDiode { Bypass = 'B', On = 'O', Auto = 'A' }
  public readonly char PS;
  public readonly eDiode Diode;

  public static WRPSDiode PSH_Diode_On   = new('H', eDiode.On);
  public static WRPSDiode PSL_Diode_On   = new('L', eDiode.On);
  public static WRPSDiode PSH_Diode_Byp  = new('H', eDiode.Bypass);
  public static WRPSDiode PSL_Diode_Byp  = new('L', eDiode.Bypass);
  public static WRPSDiode PSH_Diode_Auto = new('H', eDiode.Auto);
  public static WRPSDiode PSL_Diode_Auto = new('L', eDiode.Auto);

  public char StateShort => (char)Diode;

  public WRPSDiode(char ps, eDiode diode, string Caption = null)
  {
    // PS is assigned before validation, while Diode is set only after the mode matched, so an
    // unknown mode or channel throws from the constructor.
    switch (PS = ps)
    {
      case 'H':
      case 'L':
        switch (diode)
        {
          case eDiode.Bypass:
            Set(string.IsNullOrEmpty(Caption) ? $"PS{PS}:Diode Bypass" : Caption, $"MDIODE{PS} B");
            break;

          case eDiode.On:
            Set(string.IsNullOrEmpty(Caption) ? $"PS{PS}:Diode On" : Caption, $"MDIODE{PS} O");
            break;

          case eDiode.Auto:
            Set(string.IsNullOrEmpty(Caption) ? $"PS{PS}:Diode Auto" : Caption, $"MDIODE{PS} A");
            break;

          default:
              throw new ArgumentOutOfRangeException(nameof(diode), diode, null);
        }

        Diode = diode;
        break;
            
      default:
        throw new ArgumentOutOfRangeException(nameof(ps),  ps,  null);
    }
  }
}
