/*
 * Parses a free-text mode string into flags that choose which currents and voltages are measured,
 * which channel pair is used and which trigger starts a recording. The text is upper-cased and
 * matched by substring, so tokens such as "I1" or "CO" count wherever they appear. An "MU<n>"
 * token sets how many transitions to measure, and NextTap counts that number down until
 * MoreTransitions2Measure turns false.
 */
using System.Collections.Generic;
using System.Linq;

namespace Peldetix.Device.Driver.DrabeDex.DRM;

public struct DRM_Mode
{
  public string Caption;
  public bool Imotor;
  public bool I1;
  public bool I2;
  public bool U1;
  public bool U2;
  public char ICh;
  public char UCh;
  public bool ContinuityTest;
  public bool MeasureOnly;
  public int Transitons2Measure;
  public string DrmCh;

  public void NextTap()
  {
    if (Transitons2Measure <= 0)
      return;
    --Transitons2Measure;
  }

  public bool isDRM => I1 | I2;

  public bool isOnlyMotor => Imotor && !isDRM;

  public bool isOnlyDRM => !Imotor && isDRM;


  /// <summary>
  /// The checks run in priority order: measure-only, then continuity test, then motor current, then
  /// the DRM currents. For example, "IM I1" yields Imot_Irms because Imotor is checked before
  /// isDRM.
  /// </summary>
  public DRM_Trigger Trigger => MeasureOnly ? DRM_Trigger.OneScan : 
    (ContinuityTest ? DRM_Trigger.I12_discontinuity : 
      (Imotor ? DRM_Trigger.Imot_Irms : 
        (isDRM ? DRM_Trigger.I12_falling : DRM_Trigger.OneScan)));

  public DRM_Mode(string caption)
    : this(caption ?? string.Empty, caption ?? string.Empty)
  {
  }

  public DRM_Mode(string caption, string mode)
  {
    string upper = mode.ToUpper();
    Caption = caption;
    Transitons2Measure = 1;
    string input = ((IEnumerable<string>) upper.Split(' ', ',')).FirstOrDefault(
        d => d.StartsWith("MU"));
    if (!string.IsNullOrEmpty(input))
      int.TryParse(input.Replace("MU", ""), out Transitons2Measure);
    ContinuityTest = upper.Contains("CO");
    MeasureOnly = upper.Contains("ME");
    Imotor = upper.Contains("IM");
    I1 = upper.Contains("I1");
    I2 = upper.Contains("I2");
    U1 = upper.Contains("U1");
    U2 = upper.Contains("U2");
    // When neither channel is named, the channel defaults to '1'. When both are named, the first
    // one wins, so "I1 I2" gives ICh '1'.
    ICh = I1 ? '1' : (I2 ? '2' : '1');
    UCh = U1 ? '1' : (U2 ? '2' : '1');
    // DrmCh becomes "STOP" only when no measuring flag is set. Otherwise it holds the current
    // digit followed by the voltage digit, so "I2 U1" gives "21".
    DrmCh = (Imotor || I1 || I2 || U1| U2)? $"{ICh}{UCh}" : "STOP";
  }

  public override string ToString() => Caption;

  public bool MoreTransitions2Measure => Transitons2Measure > 0;
}
