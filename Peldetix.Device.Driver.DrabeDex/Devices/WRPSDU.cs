/*
 * Turns a channel letter ('H' or 'L') and a mode into a caption and an "MDU" command whose last
 * letter is the mode's char value, for example High on 'H' gives "MDUH H". Shared static instances
 * cover the common channel and mode pairs. UduCurve derives a voltage limit from a current. It is
 * constant power up to ImaxLin, falls linearly to zero at ImaxZero, and is clamped to 0..Umax.
 * WRPSDUUmax and its two channel subclasses send such a limit as a three-decimal invariant number,
 * clamped to 0..100.
 */
using System;

namespace Peldetix.Device.Driver.DrabeDex.Devices;

public class WRPSDU : mATOSCommand
{
  /// <summary>
  /// Each member's value is the character sent as the mode letter and returned by StateShort.
  /// </summary>
  public enum  eDU { Zero='Z', Low='L', Med='M', LowMed='X', High='H', Auto='A', PS = 'P' }
  public readonly char PS;
  public readonly eDU  DU;

  public static WRPSDU PSH_DU_Zero   = new('H', eDU.Zero);
  public static WRPSDU PSL_DU_Zero   = new('L', eDU.Zero);
  public static WRPSDU PSH_DU_PS     = new('H', eDU.PS);
  public static WRPSDU PSL_DU_PS     = new('L', eDU.PS);
  public static WRPSDU PSH_DU_Low    = new('H', eDU.Low);
  public static WRPSDU PSH_DU_LowMed = new('H', eDU.LowMed);
  public static WRPSDU PSL_DU_Low    = new('L', eDU.Low);
  public static WRPSDU PSH_DU_Med    = new('H', eDU.Med);
  public static WRPSDU PSL_DU_Med    = new('L', eDU.Med);
  public static WRPSDU PSH_DU_High   = new('H', eDU.High);
  public static WRPSDU PSL_DU_High   = new('L', eDU.High);
  public static WRPSDU PSH_DU_Auto   = new('H', eDU.Auto);
  public static WRPSDU PSL_DU_Auto   = new('L', eDU.Auto);

  /// <summary>
  /// Casts the mode back to its letter, e.g. eDU.LowMed gives 'X'.
  /// </summary>
  public char StateShort => (char)DU;

  public WRPSDU(char ps, eDU du, string Caption = null)
  {
    // PS is assigned inside the switch expression so the readonly field is set before validation,
    // and a null or empty Caption selects the default "PS{PS}:DU ..." text.
    switch (PS = ps)
    {
      case 'H':
      case 'L':
        switch (du)
        {
          case eDU.Zero:
            Set(string.IsNullOrEmpty(Caption) ? $"PS{PS}:DU Zero" : Caption,    $"MDU{PS} Z");
            break;

          case eDU.Low:
            Set(string.IsNullOrEmpty(Caption) ? $"PS{PS}:DU Low" : Caption, $"MDU{PS} L");
            break;

          case eDU.Med:
            Set(string.IsNullOrEmpty(Caption) ? $"PS{PS}:DU Med" : Caption, $"MDU{PS} M");
            break;

          case eDU.LowMed:
            Set(string.IsNullOrEmpty(Caption) ? $"PS{PS}:DU LowMed" : Caption, $"MDU{PS} X");
            break;

          case eDU.High:
            Set(string.IsNullOrEmpty(Caption) ? $"PS{PS}:DU High" : Caption, $"MDU{PS} H");
            break;
          
          case eDU.Auto:
            Set(string.IsNullOrEmpty(Caption) ? $"PS{PS}:DU Auto" : Caption, $"MDU{PS} A");
            break;
          
          case eDU.PS:
            Set(string.IsNullOrEmpty(Caption) ? $"PS{PS}:DU PS" : Caption, $"MDU{PS} P");
            break;

          default:
            throw new ArgumentOutOfRangeException(nameof(du), du, null);
        }

        // DU is assigned only after the mode matched, so an invalid mode throws before any state
        // beyond PS and Set is recorded.
        DU = du;
        break;

      default:
        throw new ArgumentOutOfRangeException(nameof(ps), ps, null);
    }
  }
}

/// <summary>
///   Umax depending on I
/// </summary>
public class UduCurve
{
  private readonly double Pmax;
  private readonly double Umax;
  private readonly double ImaxLin;
  private readonly double ImaxZero;

  public UduCurve(double pmax, double umax, double imaxLin, double imaxZero)
  {
    Pmax    = pmax;
    Umax    = umax;
    ImaxLin = imaxLin;
    ImaxZero = imaxZero;

  }

  public double CalcU(double I)
  {
    // A zero or negative current becomes 0.001 to avoid dividing by zero, and the huge Pmax/0.001
    // result is then capped at Umax by the clamp below.
    if (I <= 0) I = 0.001; 
    double ImaxArbitrary;
    if      (I <  ImaxLin)  ImaxArbitrary = Pmax / I;
    else if (I <  ImaxZero) { ImaxArbitrary = Pmax / ImaxLin;ImaxArbitrary -= ImaxArbitrary * (I - ImaxLin) / (ImaxZero - ImaxLin); }
    else                    ImaxArbitrary = 0.0;

    ImaxArbitrary = Math.Max(Math.Min(Umax, ImaxArbitrary), 0.0);
    return ImaxArbitrary;
  }

  public static UduCurve L_Low = new(2.0, 2.0, 4.0, 8.0);
  public static UduCurve H_Low = new(3.0, 5.0, 7.5, 8);

}

public class WRPSDUUmax : mATOSCommand
{
  public WRPSDUUmax(char ps, string Caption, double Umax)
  {
    switch (ps)
    {
      case 'H':
      case 'L':
        // The limit is clamped to 0..100 before formatting, so 150 is sent as "MDUMH 100.000" or
        // "MDUML 100.000".
        if (Umax < 0) Umax = 0;
        if (Umax > 100) Umax = 100;
        Set(Caption, FormattableString.Invariant($"MDUM{ps} {Umax:F3}"));
        break;

      default:
        throw new ArgumentOutOfRangeException(nameof(ps), ps, null);
    }
  }
}


public class WRPSDUUmaxH : WRPSDUUmax
{
  public static WRPSDUUmaxH PSH_DU_Umax = new ("DUH Umax", 100.0);

  public WRPSDUUmaxH(string Caption, double Umax) : base('H', Caption, Umax)
  {

  }

  /// <summary>
  /// The caption formats Umax with the current culture and a minimum width of 1, while the command
  /// itself stays invariant.
  /// </summary>
  public WRPSDUUmaxH(double Umax) : this($"DUMH {Umax,1}", Umax) { }
}


public class WRPSDUUmaxL : WRPSDUUmax
{
  public static WRPSDUUmaxL PSL_DU_Umax = new("DUL Umax", 100.0);

  public WRPSDUUmaxL(string Caption, double Umax) : base('L', Caption, Umax)
  {
  }


  public WRPSDUUmaxL(double Umax) : this($"DUML {Umax,1}" , Umax) {}
}
