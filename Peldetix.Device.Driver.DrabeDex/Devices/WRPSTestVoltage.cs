/*
 * Builds the test-voltage command "MUSET<ps>,<U>,<mΩ>,<ramp s>" for supply H or L. Every
 * constructor first runs the (ps, rcomp) constructor, which fixes the supply letter and its
 * voltage limits. The numeric and string constructors then set Utest through its clamping setter
 * and fill in the compensation and ramp time. Cmd rebuilds the text from the current fields each
 * time it is read. The H and L subclasses only fix the supply letter.
 */
using System;
using System.Diagnostics;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices;

[DebuggerDisplay("Voltage={Caption}")]
public class WRPSTestVoltage : mATOSCommand
{
  private readonly char   PS;
  public   readonly double Umax;
  public   readonly double Umin;

  private           double _Utest;

  /// <summary>
  /// Any supply letter other than 'H' or 'L' throws, so Umin and Umax are always set on a
  /// constructed object.
  /// </summary>
  public WRPSTestVoltage(char ps, double rcomp_Ohm)
  {
    PS = ps;
    Rcomp_Ohm = rcomp_Ohm;
    switch (ps)
    {
      case 'H':
        Umax = 50.0;
        Umin = 0.3;
        break;

      case 'L':
        Umax = 12.0;
        Umin = 0.2;
        break;
            
      default:
        throw new ArgumentOutOfRangeException(nameof(ps),  ps,  null);
    }
  }

  /// <summary>
  /// Utest is clamped to Umin..Umax unless SendExceptions makes out-of-range values throw.
  /// </summary>
  public WRPSTestVoltage(char ps, double Ut_V, double rcomp_Ohm = 0f, double timeRampEnd_s = 0,  bool SendExceptions = false) : this(ps, rcomp_Ohm)
  {
    // The range check runs on the raw value before the setter clamps it. For example, 60 V on H
    // throws here instead of becoming 50 V.
    if (SendExceptions && !isInVoltageRange(Ut_V)) throw new ArgumentException("Out of Range");
    Utest = Ut_V;
    Rcomp_Ohm = rcomp_Ohm;
    TimeRampEnd_s = timeRampEnd_s;
  }

  /// <summary>
  /// Chains with a compensation of 0, so a compensation that is null or fails to parse stays at 0.
  /// </summary>
  public WRPSTestVoltage(char ps, string Ut_V, string? rcomp_Ohm = null, string? timeRampEnd = null,  bool SendExceptions = false) : this(ps, 0.0)
  {
    try
    {
      // Each value is assigned only when GetValuePrefix returns false. Null text leaves the value
      // at its default.
      if (!ParameterHandling.GetValuePrefix(Ut_V?.Replace(",", "."), out double vUt_V)) Utest = vUt_V;
      if (!ParameterHandling.GetValuePrefix(rcomp_Ohm?.Replace(",", "."), out double rComp_R)) Rcomp_Ohm = rComp_R;
      if (!ParameterHandling.GetValuePrefix(timeRampEnd?.Replace(",", "."), out double timEnd_s)) TimeRampEnd_s = timEnd_s;
      
    }
    catch
    {
      // Assigning 0 goes through the setter, which raises it to Umin, giving 0.3 V on H or 0.2 V
      // on L.
      Utest = 0;
      Rcomp_Ohm = 0;
      TimeRampEnd_s = 0;
      if (SendExceptions) throw new ArgumentException("Parameter out of range");
    }
  }

  /// <summary>
  /// Unlike the current command, the ramp time is always appended. H at 5 V with 0.05 Ω and no ramp
  /// gives "MUSETH,5.000,50,0.00".
  /// </summary>
  public string GetCommand()
  {
    // The compensation is sent in milliohms, e.g. 0.05 Ω becomes "50".
    return FormattableString.Invariant($"MUSET{PS},{Utest:F3},{Rcomp_Ohm*1000:F0},{TimeRampEnd_s:F2}");
  }

  public bool isInVoltageRange(double Ix) => Umin <= Ix && Ix <= Umax;

  public double Utest
  {
    get => _Utest;
    // Values are clamped to Umin..Umax: H is 0.3..50 V and L is 0.2..12 V.
    set => _Utest = Math.Max(Math.Min(value, Umax), Umin);
  }

  /// <summary>
  /// These are get-only, so they can be assigned only in the constructors.
  /// </summary>
  public double Rcomp_Ohm { get; }
  public double TimeRampEnd_s { get; }

  public static WRPSTestVoltage Clone(WRPSTestVoltage tc)
  {
    // The ramp time is not copied; the clone gets 0.
    return new WRPSTestVoltage(tc.PS, tc.Utest, tc.Rcomp_Ohm); 
  }
  
  public static WRPSTestVoltage Verify(char ps, object obj)
  {
    if (obj is WRPSTestVoltage wrPSTestCurrent) return wrPSTestCurrent;
    // An empty string is passed as the compensation; only the voltage text is parsed.
    return new WRPSTestVoltage(ps, obj.ToString(),"");
  }
  
  public override string Cmd     => GetCommand();
  public override string Caption => $"{Utest:F1} V";
  /// <summary>
  /// For example, "12.0 V" becomes "12.0".
  /// </summary>
  public override string ToString() => Caption.TrimEnd('V', ' ');
  public string ToString(string Fmt) => string.Format(Fmt, Utest);
}

public class WRPSTestVoltageH : WRPSTestVoltage
{
  /// <summary>
  /// The default sits at the H maximum of 50 V, with no compensation and no ramp.
  /// </summary>
  public static WRPSTestVoltageH Default = new WRPSTestVoltageH(50, 0, 0);
    
  public WRPSTestVoltageH(double Ut_V, double rcomp_Ohm, double timeRampEnd_s, bool SendException = false) : base('H', Ut_V, rcomp_Ohm, timeRampEnd_s, SendException)
  {
  }

  public WRPSTestVoltageH(string Ut_V, string rcomp_Ohm, string timeRampEnd_s,  bool SendException = false) : base('H', Ut_V, rcomp_Ohm, timeRampEnd_s, SendException)
  {
  }

  /// <summary>
  /// Unlike the base Clone, this copies the ramp time as well.
  /// </summary>
  public new static WRPSTestVoltageH Clone(WRPSTestVoltage tc)
  {
    return new WRPSTestVoltageH(tc.Utest, tc.Rcomp_Ohm, tc.TimeRampEnd_s);
  }

  
      
}

public class WRPSTestVoltageL : WRPSTestVoltage
{
  public static WRPSTestVoltageL Default = new WRPSTestVoltageL(12, 0, 0);
  public WRPSTestVoltageL(double Ut_V, double rcomp_Ohm, double timeRampEnd_s, bool SendException = false) : base('L', Ut_V, rcomp_Ohm, timeRampEnd_s, SendException)
  {
  }

  public WRPSTestVoltageL(string It_A, string rcomp_Ohm, string timeRampEnd_s,  bool SendException = false) : base('L', It_A, rcomp_Ohm, timeRampEnd_s, SendException)
  {
  }
  public new static WRPSTestVoltageL Clone(WRPSTestVoltage tc)
  {
    return new WRPSTestVoltageL(tc.Utest, tc.Rcomp_Ohm, tc.TimeRampEnd_s);
  }
  
}
