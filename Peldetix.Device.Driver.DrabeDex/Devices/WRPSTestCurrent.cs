/*
 * Holds a requested test current for a channel and clamps it to that channel's range: 'H' is
 * 0.01..7.5 A, while 'L' and 'A' are 0.02..30 A. Cmd is rebuilt on every read by GetCommand. That
 * call applies a correction factor from the device control's test object and clamps the result
 * again, unless NoCorr is set. Text input may carry the flag letters N (no correction) and U
 * (Change2Usource). The Create_HL overloads choose the 'H' or 'L' subclass, the last one by
 * comparing the value against a threshold. The two Adjust classes send offset and scale values
 * with four decimals.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.Device.Driver.DrabeDex.Devices;

[DebuggerDisplay("Current={Caption}")]
public class WRPSTestCurrent : mATOSCommand
{
  private readonly char PS;

  public double Imax { get; }
  public double Imin { get; }

  /// <summary>
  /// Backing store written only through the Itest setter, so it always lies within Imin..Imax.
  /// </summary>
  private double _Itest;
  public  double TimeRampEnd;
  public  bool   NoCorr;
  public  bool   Change2Usource { get; set; }
     

  public WRPSTestCurrent(char ps)
  {
    PS = ps;
    switch (ps)
    {
      case 'H':
        Imax = 7.5;
        Imin = 0.01;
        break;

      case 'L':
        Imax = 30;
        Imin = 0.02;
        break;

      case 'A':
        Imax = 30;
        Imin = 0.02;
        break;
      
      default:
        throw new ArgumentOutOfRangeException(nameof(ps),  ps,  null);
    }
  }

  public WRPSTestCurrent(char ps, double It_A, bool SendExceptions = false) : this(ps)
  {
    // The range check runs before the setter clamps, so without SendExceptions an out-of-range
    // value is silently clamped, e.g. 10 A on 'H' becomes 7.5.
    if (SendExceptions && !isInCurrentRange(It_A)) throw new ArgumentException("Out of Range");
    Itest = It_A;
  }

  public WRPSTestCurrent(char ps, string It_A, bool SendExceptions = false) : this(ps)
  {
    try
    {
      // Flag letters, 'A' and spaces are trimmed from both ends and a comma becomes a dot, so "1,5
      // AN" parses as 1.5 with NoCorr set; the flag checks are case-sensitive.
      Itest = Convert.ToDouble(It_A.Trim('A', ' ', 'N', 'C', 'U').Replace(',', '.'), CultureInfo.InvariantCulture);
      NoCorr = It_A.Contains("N");
      Change2Usource = It_A.Contains("U");
    }
    catch
    {
      // A parse failure stores 0, which the setter raises to Imin.
      Itest = 0;
      if (SendExceptions) throw new ArgumentException("Current out of range");
    }
  }

  /// <summary>
  /// Create Current H or L depending on values. 
  /// </summary>
  /// <param name="ps"></param>
  /// <param name="It_A"></param>
  /// <returns></returns>
  public static WRPSTestCurrent Create_HL(char ps, string It_A)
  {
    return ps switch
    {
      'H' => new WRPSTestCurrent_H(It_A),
      'L' => new WRPSTestCurrent_L(It_A),
      _   => throw new NotImplementedException()
    };
  }

  public static WRPSTestCurrent Create_HL(bool PS_H, string It_A)
  {
    if (PS_H) return new WRPSTestCurrent_H(It_A);
    return new WRPSTestCurrent_L(It_A);
  }

  /// <summary>
  /// The value is parsed with the wide 'A' range, then sent to H unless an 'L' was present or it
  /// exceeds ILimitH. With a limit of 7.5: "5" gives H, "10" gives L, and "5L" gives L.
  /// </summary>
  public static WRPSTestCurrent Create_HL(double ILimitH, string It_A)
  {
    bool forceL = It_A.ToUpper().Contains("L");
    It_A        =  It_A.ToUpper().Replace("L", "").Replace("H", "");
    WRPSTestCurrent wrPSTestCurrent = new WRPSTestCurrent('A', It_A);
    return Create_HL(!(forceL | wrPSTestCurrent.Itest > ILimitH), It_A);
  }

  public   string GetCommand()
  {
    // The correction result is clamped to Imin..Imax, while with NoCorr the stored Itest is sent
    // as is.
    var Icorr_A = NoCorr ? Itest : Math.Max(Math.Min(DeviceControl.DeviceControlDev.TestObject.WR_Iset_GetCorrectionFactor(PS, Itest), Imax), Imin);

    // With a ramp time, e.g. 'H', 1.234 A and 0.5 s, the text is "MISETH,1.234,0.50"; otherwise
    // the last field is omitted.
    return TimeRampEnd > 0 ? FormattableString.Invariant($"MISET{PS},{Icorr_A:F3},{TimeRampEnd:F2}") : FormattableString.Invariant($"MISET{PS},{Icorr_A:F3}");

  }

  public bool isInCurrentRange(double Ix) => Imin <= Ix && Ix <= Imax;

  public double Itest
  {
    get => _Itest;
    set => _Itest = Math.Max(Math.Min(value, Imax), Imin);
  }

  /// <summary>
  /// Only PS and Itest are carried over, so NoCorr, Change2Usource and TimeRampEnd revert to
  /// defaults, and the result is always the base type.
  /// </summary>
  public static WRPSTestCurrent Clone(WRPSTestCurrent tc)
  {
    return new WRPSTestCurrent(tc.PS, tc.Itest) ;
  }

  /// <summary>
  /// An existing instance is returned unchanged, and anything else is parsed from its ToString
  /// text.
  /// </summary>
  public static WRPSTestCurrent Verify(char ps, object obj)
  {
    if (obj is WRPSTestCurrent wrPSTestCurrent) return wrPSTestCurrent;
    return new WRPSTestCurrent(ps, obj.ToString());
  }

  public static WRPSTestCurrent[] GetArray(char PS, double[] currents)
  {
    WRPSTestCurrent[] A = new WRPSTestCurrent[currents.Length];
    for (var i = 0; i < currents.Length; i++) A[i] = new WRPSTestCurrent(PS, currents[i]);
    return A;
  }

  public override string Cmd => GetCommand();
  /// <summary>
  /// Below 1 A two decimals are shown, otherwise one, followed by the flags: 0.5 with NoCorr gives
  /// "0.50 A N". The culture-dependent number text can be parsed back by the string constructor.
  /// </summary>
  public override string Caption => (Itest < 1.0 ? $"{Itest:F2}" : $"{Itest:F1}") + " A " + (NoCorr ? "N" : "") +(Change2Usource ? "U" : "");
  /// <summary>
  /// Trailing 'A' and spaces are removed only when no flag letter ends the caption, e.g. "2.0 A "
  /// becomes "2.0" but "2.0 A N" stays.
  /// </summary>
  public override string ToString() => Caption.TrimEnd('A', ' ');

  public string ToString(string Fmt) => string.Format(Fmt, Itest);
}

public class WRPSTestCurrent_H : WRPSTestCurrent
{
  public WRPSTestCurrent_H(double It_A, bool SendException = false) : base('H', It_A, SendException)
  {
  }

  public WRPSTestCurrent_H(string It_A, bool SendException = false) : base('H', It_A, SendException)
  {
  }

  public static WRPSTestCurrent_H Verify(object obj)
  {
    if (obj is WRPSTestCurrent_H wrPSTestCurrent_H) return wrPSTestCurrent_H;
    return new WRPSTestCurrent_H(obj.ToString());
  }


  public new static WRPSTestCurrent_H Clone(WRPSTestCurrent tc)
  {
    return new WRPSTestCurrent_H(tc.Itest);
  }

  /// <summary>
  /// Delegates to the base GetArray, so the elements are base-type instances on channel 'H', not
  /// WRPSTestCurrent_H.
  /// </summary>
  public new static WRPSTestCurrent[] GetArray(double[] currents) => WRPSTestCurrent.GetArray('H', currents);

  /// <summary>
  /// Because the setter clamps, Zero actually holds Imin (0.01 A), and NoCorr sends that value
  /// uncorrected.
  /// </summary>
  public static WRPSTestCurrent_H Zero = new WRPSTestCurrent_H(0.0f) {NoCorr = true};
}

public class WRPSTestCurrent_L : WRPSTestCurrent
{
  public WRPSTestCurrent_L(double It_A, bool SendException = false) : base('L', It_A, SendException)
  {
  }

  public WRPSTestCurrent_L(string It_A, bool SendException = false) : base('L', It_A, SendException)
  {
  }

  public static WRPSTestCurrent_L Verify(object obj)
  {
    if (obj is WRPSTestCurrent_L wrPSTestCurrent_L) return wrPSTestCurrent_L;
    return new WRPSTestCurrent_L(obj.ToString());
  }

  public new static WRPSTestCurrent_L Clone(WRPSTestCurrent tc)
  {
    return new WRPSTestCurrent_L(tc.Itest);
  }

  public new static WRPSTestCurrent[] GetArray(double[] currents) => WRPSTestCurrent.GetArray('L', currents);
  /// <summary>
  /// As with the 'H' variant, this holds 0.02 A rather than 0.
  /// </summary>
  public static WRPSTestCurrent_L Zero = new WRPSTestCurrent_L(0.0f) {NoCorr = true};

}

public class WRPSTestCurrent_AdjustOfs : mATOSCommand
{
  public WRPSTestCurrent_AdjustOfs(bool PS_H, double offset_A)
  {
      // The command name doubles as the caption, e.g. true with 0.01 sends "mISetOfsH 0.0100".
      string scmd = PS_H ? "mISetOfsH" : "mISetOfsL";
      Set(scmd, FormattableString.Invariant($"{scmd} {offset_A:F4}"));
  }
}

public class WRPSTestCurrent_AdjustScale : mATOSCommand
{
  public WRPSTestCurrent_AdjustScale(bool PS_H, double scale)
  {
      var scmd = PS_H ? "mISetSclH" : "mISetSclL";  
      Set(scmd, FormattableString.Invariant($"{scmd} {scale:F4}"));
  }
}
