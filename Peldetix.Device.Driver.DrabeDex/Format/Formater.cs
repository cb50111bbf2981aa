/*
 * Picks a display format for a measured value from threshold tables and renders it as padded
 * number text, a metric prefix and a unit. Formater holds static tables for FormatUnit, each
 * pairing an upper bound with a composite format mask. Formater2 works on its own FormatInfoGrp
 * tables: FindFormatInfo walks a group's FmtTab in order and takes the first row whose bound
 * exceeds the value's magnitude. When no row fits, it falls back to the group's NaN, infinity, max
 * or min entry. Format_Val_Pre_Unit then scales the value by that row's prefix factor, formats and
 * left-pads it to the group's field length, and returns it with prefix and unit. The groups are
 * built once in a static constructor and shared through public static fields.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;

namespace Peldetix.Device.Driver.DrabeDex.Format
  {
  /// <summary>
  /// Each table lists bounds in ascending order and uses one fewer decimal for each tenfold step in
  /// magnitude. Each ends with a float.MaxValue row whose text has no placeholder.
  /// </summary>
  public static class Formater
    {
    /// <summary>
    /// Seven decimals are used below 0.89999, falling to two decimals below 89999.9. The mask puts
    /// the number in {0}, followed directly by a second argument in {1}.
    /// </summary>
    private static readonly FormatUnit.FormatInfo[] TabFmtUNom = new FormatUnit.FormatInfo[]
        {   new FormatUnit.FormatInfo (0.08999f, "{0:F7}{1}"),
            new FormatUnit.FormatInfo (0.89999f, "{0:F7}{1}"),
            new FormatUnit.FormatInfo (8.99999f, "{0:F6}{1}"),
            new FormatUnit.FormatInfo (89.9999f, "{0:F5}{1}"),
            new FormatUnit.FormatInfo (899.999f, "{0:F4}{1}"),
            new FormatUnit.FormatInfo (8999.99f, "{0:F3}{1}"),
            new FormatUnit.FormatInfo (89999.9f, "{0:F2}{1}"),
            new FormatUnit.FormatInfo (float.MaxValue, "+++"), };

    public static readonly FormatUnit FmtUNom_900000_kV = new FormatUnit ("VoltageNom", TabFmtUNom, "kV");

    /// <summary>
    /// The three current tables share the same bounds and differ only in precision: this one starts
    /// at six decimals, the 9000 table at five and the 900 table at four.
    /// </summary>
    private static readonly FormatUnit.FormatInfo[] TabFmtCurrent_90000 = new FormatUnit.FormatInfo[]
        {   new FormatUnit.FormatInfo (0.09f, "{0:F6}{1}"),
           new FormatUnit.FormatInfo (0.9f, "{0:F5}{1}"),
            new FormatUnit.FormatInfo (9f, "{0:F4}{1}"),
            new FormatUnit.FormatInfo (90f, "{0:F3}{1}"),
            new FormatUnit.FormatInfo (900f, "{0:F2}{1}"),
            new FormatUnit.FormatInfo (1999.5f, "{0:F1}{1}"),
            new FormatUnit.FormatInfo (float.MaxValue, " +++  "), };

    public static readonly FormatUnit FmtCurrent_90000_mA = new FormatUnit ("Current", TabFmtCurrent_90000, "mA");


    private static readonly FormatUnit.FormatInfo[] TabFmtCurrent_9000 = new FormatUnit.FormatInfo[]
        {   new FormatUnit.FormatInfo (0.09f, "{0:F5}{1}"),
           new FormatUnit.FormatInfo (0.9f, "{0:F4}{1}"),
            new FormatUnit.FormatInfo (9f, "{0:F3}{1}"),
            new FormatUnit.FormatInfo (90f, "{0:F2}{1}"),
            new FormatUnit.FormatInfo (900f, "{0:F1}{1}"),
            new FormatUnit.FormatInfo (1999.5f, "{0:F0}{1}"),
            new FormatUnit.FormatInfo (float.MaxValue, " +++  "), };

    public static readonly FormatUnit FmtCurrent_9000_mA = new FormatUnit ("Current", TabFmtCurrent_9000, "mA");


    private static readonly FormatUnit.FormatInfo[] TabFmtCurrent_900 = new FormatUnit.FormatInfo[]
        {   new FormatUnit.FormatInfo (0.09f, "{0:F4}{1}"),
           new FormatUnit.FormatInfo (0.9f, "{0:F3}{1}"),
            new FormatUnit.FormatInfo (9f, "{0:F2}{1}"),
            new FormatUnit.FormatInfo (90f, "{0:F1}{1}"),
            new FormatUnit.FormatInfo (900f, "{0:F0}{1}"),
            new FormatUnit.FormatInfo (1999.5f, "{0:F0}{1}"),
            new FormatUnit.FormatInfo (float.MaxValue, " +++  "), };

    public static readonly FormatUnit FmtCurrent_900_mA = new FormatUnit ("Current", TabFmtCurrent_900, "mA");

    /// <summary>
    /// Only two numeric rows exist here, for values below 9.9 and below 99.9; the final row carries
    /// two overflow texts and an extra argument.
    /// </summary>
    private static readonly FormatUnit.FormatInfo[] TabFmtDevVar = new FormatUnit.FormatInfo[]
            {   new FormatUnit.FormatInfo (9.9f, "{0:F2}{1}"),
                new FormatUnit.FormatInfo (99.9f, "{0:F1}{1}"),
                new FormatUnit.FormatInfo (float.MaxValue, ">100%",">-100%", 1),
            };

    /// <summary>
    /// Unlike the other units, this field is not readonly, so an assignment anywhere replaces it
    /// for every user of Formater.FormatPercent.
    /// </summary>
    public static FormatUnit FormatPercent = new FormatUnit ("Percent", TabFmtDevVar, "%");
    }



  /// <summary>
  /// Formats a double through a FormatInfoGrp chosen by SetParameter or the constructor.
  /// MinFmtValue and MaxValue narrow which table rows can be picked.
  /// </summary>
  public class Formater2 : FormatBase
    {
    // Ohm wird nicht ü—ber's Terminal ü¢Åausgegeben und im WPF-Projekt funktioniert es, ü¢Åsomit hab ich hier den Ausweg mit Omega gemacht
    public const string UNIT_OHM = "Ω";

    #region Public Fields

    /// <summary>
    /// Invoked at the start of every FindFormatInfo call, so it also runs on each
    /// Format_Val_Pre_Unit and Unit call. Any change it makes to MinFmtValue, MaxValue or FmtGrp is
    /// seen by the same lookup.
    /// </summary>
    public Action PreAction;

    #endregion Public Fields

    #region Public Properties

    public string Caption { get; set; }
    public FormatInfoGrp FmtGrp { get; set; }
    /// <summary>
    /// Acts as a floor on the magnitude used for row selection. With Fmt_9000_prefix and a
    /// MinFmtValue of 0.001, a value of 0 is looked up as 0.001 and lands on the 'm' row, giving
    /// "0.000" m instead of a 'p' row.
    /// </summary>
    public double MinFmtValue { get; set; }
    /// <summary>
    /// If the magnitude reaches this limit, the table is skipped entirely and the group's FmtMax or
    /// FmtMin is used, depending on the sign.
    /// </summary>
    public double MaxValue { get; set; }
    public string _Unit { get; set; }

    public string FormatMask = "{0} {1}{2}";
    #endregion Public Properties

    #region Constructor

    public Formater2 ()
      {
      Caption = "";
      _Unit = "";
      // FindFormatInfo reads FmtGrp members, so SetParameter must supply a group before any value
      // is formatted with an instance made here.
      FmtGrp = null;
      MinFmtValue = 0;
      MaxValue = double.MaxValue;
      }

    public Formater2 (string caption, string unit, FormatInfoGrp fmtgrp, double minFmtValue, double maxValue = double.MaxValue)
      {
      SetParameter (caption, unit, fmtgrp, minFmtValue, maxValue);
      }

    #endregion Constructor

    #region Public Methods

    /// <summary>
    /// Replaces all five settings together; the parameterised constructor delegates here.
    /// </summary>
    public void SetParameter (string caption, string unit, FormatInfoGrp fmtgrp, double minFmtValue, double maxValue = double.MaxValue)
      {
      Caption = caption;
      _Unit = unit;
      FmtGrp = fmtgrp;
      MinFmtValue = minFmtValue;
      MaxValue = maxValue;
      }

    /// <summary>
    /// Returns the row for Val without scaling it. For Fmt_Temp_F1, -10 gives a magnitude of 10:
    /// the -25 row fails both tests, and 10 &lt; 500 picks "{0:F1}". An input of 600 matches no row
    /// and, being positive, gets FmtMax "++.+".
    /// </summary>
    public FormatInfo2 FindFormatInfo (double Val)
      {
      PreAction?.Invoke ();
      // Magnitude is used so that negative values pick the same precision as their positive
      // counterparts.
      double fmtval = Math.Max (Math.Abs (Val), MinFmtValue);

      // Both checks test Val itself, so NaN and either infinity bypass MinFmtValue, MaxValue and
      // the table.
      if (double.IsNaN (Val)) return FmtGrp.FmtNaN;
      if (double.IsInfinity (Val)) return FmtGrp.FmtInf;

      // Rows are tried in array order and the first match wins, so each FmtTab must be sorted by
      // ascending Upto.
      if (fmtval < MaxValue)
        foreach (FormatInfo2 fd in FmtGrp.FmtTab)
          {
          // A negative bound matches values below it by sign rather than by magnitude. In
          // Fmt_Temp_F1, -30 hits the -25 row and prints its fixed text " --.-", while -10 passes
          // on to the next row.
          if (fd.Upto < 0 && Val < fd.Upto)
            return fd;
          if (fmtval < fd.Upto)
            return fd;
          }
      // Reached when the table is skipped or exhausted. Zero and all negative values fall to
      // FmtMin.
      if (Val > 0)
        return FmtGrp.FmtMax;
      return FmtGrp.FmtMin;
      }

    /// <summary>
    /// With Fmt_9000_prefix, 0.0045 matches the 9.0e-3 row ("{0:F3}", 'm'). It is scaled by 1e3 to
    /// 4.5, formatted as "4.500" and padded to six as " 4.500". A mask without {0}, such as
    /// "+++.+", is printed as it stands.
    /// </summary>
    public override FmtData Format_Val_Pre_Unit (IFormatProvider formatProvider, double Val)
      {
      FormatInfo2 fiRetc = FindFormatInfo (Val);

      return new FmtData (
       string.Format (formatProvider, fiRetc.Mask, Val * fiRetc.GetIFactor).PadLeft (FmtGrp.FieldLen),
       fiRetc.GetPrefix, _Unit);


      }


    /// <summary>
    /// Uses the inherited DefaultFormatProvider, so the decimal separator follows whatever
    /// FormatBase supplies.
    /// </summary>
    public override FmtData Format_Val_Pre_Unit (double Val)
      {
      return Format_Val_Pre_Unit (DefaultFormatProvider, Val);
      }

    /// <summary>
    /// Runs the full lookup, PreAction included, so the prefix matches the one Format_Val_Pre_Unit
    /// would pick for the same value.
    /// </summary>
    public override string Unit (double Val)
      {
      return FindFormatInfo (Val).GetPrefix + _Unit;
      }

    /// <summary>
    /// Delegates to the inherited Format with "{0}" as the outer mask.
    /// </summary>
    public string Format_Value (double Val)
      {
      return Format (Val, "{0}");
      }

    #endregion Public Methods

    #region Public Classes

    /// <summary>
    /// One table row: an exclusive upper bound, a composite format for the scaled value, and a
    /// prefix code. GetPrefix, GetFactor and GetIFactor decode that code.
    /// </summary>
    public class FormatInfo2
      {
      #region Public Fields

      /// <summary>
      /// Compared against the unscaled magnitude, not the displayed number; see FindFormatInfo for
      /// how negative values are treated.
      /// </summary>
      public double Upto;
      public string Mask;
      public char Prefix;

      /// <summary>
      /// Shared fallback rows whose masks hold no placeholder, so they print literally. Their Upto
      /// is never compared, because FindFormatInfo returns them directly.
      /// </summary>
      public static FormatInfo2 DefaultFmtNaN = new FormatInfo2 (double.NaN, "---.-", '1');
      public static FormatInfo2 DefaultFmtMax4 = new FormatInfo2 (double.PositiveInfinity, "+++.+", '1');
      public static FormatInfo2 DefaultFmtMax5 = new FormatInfo2 (double.PositiveInfinity, "++++.+", '1');

      #endregion Public Fields

      #region Public Constructors

      public FormatInfo2 (double upto, string mask, char prefix)
        {
        Upto = upto;
        Mask = mask;
        Prefix = prefix;
        }

      #endregion Public Constructors

      #region Public Properties

      /// <summary>
      /// '‰', '%' and '1' scale the value but add no prefix text. An unknown code shows "?".
      /// </summary>
      public string GetPrefix
        {
        get
          {
          switch (Prefix)
            {
            case 'p': return "p";
            case 'n': return "n";
            case 'u': return "µ";
            case 'm': return "m";
            case '‰': return "";
            case '%': return "";
            case '1': return "";
            case 'k': return "k";
            case 'M': return "M";
            case 'G': return "G";
            default:
              return "?";
            }
          }
        }

      /// <summary>
      /// Converts a displayed number back to base units, for example 'k': 12.5 × 1000 = 12500. An
      /// unknown code yields NaN.
      /// </summary>
      public double GetFactor
        {
        get
          {
          switch (Prefix)
            {
            case 'p': return 0.000000000001;
            case 'n': return 0.000000001;
            case 'u': return 0.000001;
            case 'm': return 0.001;
            case '‰': return 0.001;
            case '%': return 0.01;
            case '1': return 1;
            case 'k': return 1000;
            case 'M': return 1000000;
            case 'G': return 1000000000;
            default:
              return double.NaN;
            }
          }
        }

      /// <summary>
      /// The reciprocal of GetFactor, applied before formatting: 'k' turns 12345 into 12.345, and
      /// '%' turns 0.5 into 50. An unknown code yields NaN, so the number prints as NaN.
      /// </summary>
      public double GetIFactor
        {
        get
          {
          switch (Prefix)
            {
            case 'p': return 1e12;
            case 'n': return 1e9;
            case 'u': return 1e6;
            case 'm': return 1e3;
            case '‰': return 1e3;
            case '%': return 1e2;
            case '1': return 1;
            case 'k': return 1e-3;
            case 'M': return 1e-6;
            case 'G': return 1e-9;
            default:
              return double.NaN;
            }
          }
        }

      #endregion Public Properties
      }

    /// <summary>
    /// A named set of rows plus fallbacks for NaN, infinity and out-of-range values, and the width
    /// that formatted numbers are padded to.
    /// </summary>
    public class FormatInfoGrp
      {
      #region Public Fields

      public string Caption;
      public FormatInfo2[] FmtTab;
      /// <summary>
      /// Width for PadLeft. Longer text is not cut, so a negative number or wide mask can exceed
      /// it.
      /// </summary>
      public int FieldLen;
      public FormatInfo2 FmtNaN;
      public FormatInfo2 FmtInf;
      public FormatInfo2 FmtMax;
      public FormatInfo2 FmtMin;

      /// <summary>
      /// Assigned once by the static constructor but not readonly, so reassigning one changes it
      /// for every Formater2 that reads it.
      /// </summary>
      public static FormatInfoGrp Fmt_P2;
      public static FormatInfoGrp Fmt_P1;
      public static FormatInfoGrp Fmt_Temp_F1;
      public static FormatInfoGrp Fmt_Temp_F_F1;
      public static FormatInfoGrp Fmt_Angle;
      public static FormatInfoGrp Fmt_AngleF3;
      public static FormatInfoGrp Fmt_TRItest;
      public static FormatInfoGrp Fmt_DMFlux;
      public static FormatInfoGrp Fmt_DRMSlope;
      public static FormatInfoGrp Fmt_F0_5;
      public static FormatInfoGrp Fmt_F0_4;
      public static FormatInfoGrp Fmt_F1_5;
      public static FormatInfoGrp Fmt_F1_6;
      public static FormatInfoGrp Fmt_F1_7;
      public static FormatInfoGrp Fmt_F2_6;
      public static FormatInfoGrp Fmt_F2_7;
      public static FormatInfoGrp Fmt_900_prefix;
      public static FormatInfoGrp Fmt_9000_prefix;
      public static FormatInfoGrp Fmt_90000_prefix;
      public static FormatInfoGrp Fmt_900000_prefix;
      public static FormatInfoGrp Fmt_90000_k;
      public static FormatInfoGrp Fmt_Unom_V;
      public static FormatInfoGrp Fmt_F1_7_m;

      #endregion Public Fields

      #region Public Constructors

      /// <summary>
      /// NaN defaults to "---.-", while infinity, max and min all default to "++++.+". Object
      /// initialisers in the static constructor override these per group.
      /// </summary>
      public FormatInfoGrp (string Cap, int fieldLen)
        {
        Caption = Cap;
        FieldLen = fieldLen;
        FmtNaN = FormatInfo2.DefaultFmtNaN;
        FmtInf = FormatInfo2.DefaultFmtMax5;
        FmtMax = FormatInfo2.DefaultFmtMax5;
        FmtMin = FormatInfo2.DefaultFmtMax5;
        }

      #endregion Public Constructors

      #region Static Contructor

      static FormatInfoGrp ()
        {
        // 0.5 is below 0.9999499 and shows as "50.00" with F2. 0.99996 would round to "100.00" and
        // widen the field, so it falls to F1 as "100.0". 12 matches no row and shows "+.++".
        Fmt_P2 = new FormatInfoGrp ("Prozent 0.01%", 6)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2 (0.9999499, "{0:F2}", '%'),  // 0.9999499 umgebildet wegen Précision
                new FormatInfo2 (9.9999499, "{0:F1}", '%') },  // dto.
              FmtMax = new FormatInfo2 (double.PositiveInfinity, "+.++", '%'),
              FmtMin = new FormatInfo2 (double.PositiveInfinity, "-.--", '%'),
              };
        // The empty NaN mask yields an empty string, which pads to five spaces.
        Fmt_P1 = new FormatInfoGrp ("Prozent 0.1%", 5)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2 (0.999499, "{0:F1}", '%'),
                new FormatInfo2 (9.999499, "{0:F0}", '%') },
              FmtMax = new FormatInfo2 (double.PositiveInfinity, "+.+", '%'),
              FmtMin = new FormatInfo2 (double.PositiveInfinity, "-.-", '%'),
              FmtNaN = new FormatInfo2 (0, "", '%'),
              };


        // Readings below -25 show the fixed text " --.-". Those between -25 and 500 in magnitude
        // use one decimal. NaN prints as "-".
        Fmt_Temp_F1 = new FormatInfoGrp("Temp°C F1", 5)
              {
                  FmtTab = new FormatInfo2[] {
                    new FormatInfo2(-25, " --.-", '1'),
                    new FormatInfo2(500, "{0:F1}", '1') },
                  FmtMax = new FormatInfo2(double.PositiveInfinity, "++.+", '1'),
                  FmtMin = new FormatInfo2(double.PositiveInfinity, "--.-", '1'),
                  FmtNaN = new FormatInfo2(double.NaN, "-", '1'),
              };
        // Like the Celsius group with Fahrenheit bounds, but NaN keeps the default "---.-".
        Fmt_Temp_F_F1 = new FormatInfoGrp("Temp°F F1", 5)
              {
                  FmtTab = new FormatInfo2[] {
                    new FormatInfo2(-13, " --.-", '1'),
                    new FormatInfo2(950, "{0:F1}", '1') },
                  FmtMax = new FormatInfo2(double.PositiveInfinity, "++.+", '1'),
                  FmtMin = new FormatInfo2(double.PositiveInfinity, "--.-", '1'),
              };

        // 8.994 prints "8.99". From 8.995, where F2 would round to "9.00", the F1 row takes over
        // and prints "9.0".
        Fmt_Angle = new FormatInfoGrp("Angle", 6)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2(8.994999, "{0:F2}", '1'), // 8.994999 wegen Précision geändert
                new FormatInfo2(999, "{0:F1}", '1') },
              };

        Fmt_AngleF3 = new FormatInfoGrp("AngleF3", 7)
            {
            FmtTab = new FormatInfo2[] {
              new FormatInfo2(8.994999, "{0:F3}", '1'), // 8.994999 wegen Précision geändert
              new FormatInfo2(999, "{0:F2}", '1') },
            };

        // 0.5 prints as "500.0" m; 2 prints as "2.000" with no prefix. From 3 upward, the default
        // "++++.+" applies.
        Fmt_TRItest = new FormatInfoGrp("Itest", 6)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2(.9, "{0:F1}", 'm'),
                new FormatInfo2(3, "{0:F3}", '1') },
              };
        // 2500 skips the unit rows and prints "2.500" k, while 50000 prints "50.00" k.
        Fmt_DMFlux = new FormatInfoGrp("Flux", 6)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2(90, "{0:F2}", '1'),
                new FormatInfo2(900, "{0:F1}", '1'),
                new FormatInfo2(9000, "{0:F3}", 'k'),
                new FormatInfo2(90000, "{0:F2}", 'k') },
              };

        Fmt_DRMSlope = new FormatInfoGrp("Slope", 6)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2(90, "{0:F2}", '1'),
                new FormatInfo2(900, "{0:F1}", '1'),
                new FormatInfo2(9000, "{0:F3}", 'k'),
                new FormatInfo2(90000, "{0:F2}", 'k') },
              };



        // A bound of 99999.499 keeps F0 output at five digits; 99999.5 would round to "100000", so
        // it shows "+++" instead.
        Fmt_F0_5 = new FormatInfoGrp("F0", 5)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2(99999.499, "{0:F0}", '1') },
              FmtMax = new FormatInfo2 (double.PositiveInfinity, "+++", '1'),
              FmtMin = new FormatInfo2 (double.PositiveInfinity, "---", '1'),
              };


        Fmt_F0_4 = new FormatInfoGrp("F0", 4)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2(9999.499, "{0:F0}", '1') },
              FmtMax = new FormatInfo2 (double.PositiveInfinity, "+++", '1'),
              FmtMin = new FormatInfo2 (double.PositiveInfinity, "---", '1'),
              };

        Fmt_F1_5 = new FormatInfoGrp("F1", 5)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2(999.499999, "{0:F1}", '1') },
              FmtMax = new FormatInfo2 (double.PositiveInfinity, "++.+", '1'),
              FmtMin = new FormatInfo2 (double.PositiveInfinity, "--.-", '1'),
              };

        Fmt_F1_6 = new FormatInfoGrp("F1", 6)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2(9999.499999, "{0:F1}", '1') },
              FmtMax = new FormatInfo2 (double.PositiveInfinity, "++.+", '1'),
              FmtMin = new FormatInfo2 (double.PositiveInfinity, "--.-", '1'),
              };

        Fmt_F1_7 = new FormatInfoGrp("F1", 7)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2(99999.499999, "{0:F1}", '1') },
              FmtMax = new FormatInfo2 (double.PositiveInfinity, "++.+", '1'),
              FmtMin = new FormatInfo2 (double.PositiveInfinity, "--.-", '1'),
              };

        Fmt_F2_6 = new FormatInfoGrp("F2", 6)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2(99.99499999, "{0:F2}", '1') },
              FmtMax = new FormatInfo2 (double.PositiveInfinity, "++.+", '1'),
              FmtMin = new FormatInfo2 (double.PositiveInfinity, "--.-", '1'),
              };

        Fmt_F2_7 = new FormatInfoGrp("F2", 7)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2(999.99499999, "{0:F2}", '1') },
              FmtMax = new FormatInfo2 (double.PositiveInfinity, "++.+", '1'),
              FmtMin = new FormatInfo2 (double.PositiveInfinity, "--.-", '1'),
              };




        // Each prefix spans three decades with falling decimals: 0.0089 shows "8.90" m, 0.089
        // shows "89.0" m and 0.89 shows "890" m. Magnitudes below 9.0e-11, including 0, use the
        // first 'p' row, and those from 9.0e7 up use FmtMax.
        Fmt_900_prefix = new FormatInfoGrp("900 Pre", 5)
            {
            FmtTab = new FormatInfo2[] {
              new FormatInfo2(9.0e-11, "{0:F1}", 'p'),
              new FormatInfo2(9.0e-10, "{0:F0}", 'p'),
              new FormatInfo2(9.0e-9, "{0:F2}", 'n'),
              new FormatInfo2(9.0e-8, "{0:F1}", 'n'),
              new FormatInfo2(9.0e-7, "{0:F0}", 'n'),
              new FormatInfo2(9.0e-6, "{0:F2}", 'u'),
              new FormatInfo2(9.0e-5, "{0:F1}", 'u'),
              new FormatInfo2(9.0e-4, "{0:F0}", 'u'),
              new FormatInfo2(9.0e-3, "{0:F2}", 'm'),
              new FormatInfo2(9.0e-2, "{0:F1}", 'm'),
              new FormatInfo2(9.0e-1, "{0:F0}", 'm'),
              new FormatInfo2(9.0e0, "{0:F2}", '1'),
              new FormatInfo2(9.0e1, "{0:F1}", '1'),
              new FormatInfo2(9.0e2, "{0:F0}", '1'),
              new FormatInfo2(9.0e3, "{0:F2}", 'k'),
              new FormatInfo2(9.0e4, "{0:F1}", 'k'),
              new FormatInfo2(9.0e5, "{0:F0}", 'k'),
              new FormatInfo2(9.0e6, "{0:F2}", 'M'),
              new FormatInfo2(9.0e7, "{0:F1}", 'M') },
            FmtNaN = FormatInfo2.DefaultFmtNaN,
            FmtInf = FormatInfo2.DefaultFmtMax4,
            };

        // Same decades as the 900 group, with one more decimal in each row and a width of six.
        Fmt_9000_prefix = new FormatInfoGrp("9K Pre", 6)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2(9.0e-11, "{0:F2}", 'p'),
                new FormatInfo2(9.0e-10, "{0:F1}", 'p'),
                new FormatInfo2(9.0e-9, "{0:F3}", 'n'),
                new FormatInfo2(9.0e-8, "{0:F2}", 'n'),
                new FormatInfo2(9.0e-7, "{0:F1}", 'n'),
                new FormatInfo2(9.0e-6, "{0:F3}", 'u'),
                new FormatInfo2(9.0e-5, "{0:F2}", 'u'),
                new FormatInfo2(9.0e-4, "{0:F1}", 'u'),
                new FormatInfo2(9.0e-3, "{0:F3}", 'm'),
                new FormatInfo2(9.0e-2, "{0:F2}", 'm'),
                new FormatInfo2(9.0e-1, "{0:F1}", 'm'),
                new FormatInfo2(9.0e0, "{0:F3}", '1'),
                new FormatInfo2(9.0e1, "{0:F2}", '1'),
                new FormatInfo2(9.0e2, "{0:F1}", '1'),
                new FormatInfo2(9.0e3, "{0:F3}", 'k'),
                new FormatInfo2(9.0e4, "{0:F2}", 'k'),
                new FormatInfo2(9.0e5, "{0:F1}", 'k'),
                new FormatInfo2(9.0e6, "{0:F3}", 'M'),
                new FormatInfo2(9.0e7, "{0:F2}", 'M') },
              FmtNaN = FormatInfo2.DefaultFmtNaN,
              FmtInf = FormatInfo2.DefaultFmtMax4,
              };

        Fmt_90000_prefix = new FormatInfoGrp("90K Pre", 7)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2(9.0e-11, "{0:F3}", 'p'),
                new FormatInfo2(9.0e-10, "{0:F2}", 'p'),
                new FormatInfo2(9.0e-9, "{0:F4}", 'n'),
                new FormatInfo2(9.0e-8, "{0:F3}", 'n'),
                new FormatInfo2(9.0e-7, "{0:F2}", 'n'),
                new FormatInfo2(9.0e-6, "{0:F4}", 'u'),
                new FormatInfo2(9.0e-5, "{0:F3}", 'u'),
                new FormatInfo2(9.0e-4, "{0:F2}", 'u'),
                new FormatInfo2(9.0e-3, "{0:F4}", 'm'),
                new FormatInfo2(9.0e-2, "{0:F3}", 'm'),
                new FormatInfo2(9.0e-1, "{0:F2}", 'm'),
                new FormatInfo2(9.0e0, "{0:F4}", '1'),
                new FormatInfo2(9.0e1, "{0:F3}", '1'),
                new FormatInfo2(9.0e2, "{0:F2}", '1'),
                new FormatInfo2(9.0e3, "{0:F4}", 'k'),
                new FormatInfo2(9.0e4, "{0:F3}", 'k'),
                new FormatInfo2(9.0e5, "{0:F2}", 'k'),
                new FormatInfo2(9.0e6, "{0:F4}", 'M'),
                new FormatInfo2(9.0e7, "{0:F3}", 'M') },
              };


        Fmt_900000_prefix = new FormatInfoGrp("900K Pre", 7)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2(9.0e-11, "{0:F4}", 'p'),
                new FormatInfo2(9.0e-10, "{0:F3}", 'p'),
                new FormatInfo2(9.0e-9, "{0:F5}", 'n'),
                new FormatInfo2(9.0e-8, "{0:F4}", 'n'),
                new FormatInfo2(9.0e-7, "{0:F3}", 'n'),
                new FormatInfo2(9.0e-6, "{0:F5}", 'u'),
                new FormatInfo2(9.0e-5, "{0:F4}", 'u'),
                new FormatInfo2(9.0e-4, "{0:F3}", 'u'),
                new FormatInfo2(9.0e-3, "{0:F5}", 'm'),
                new FormatInfo2(9.0e-2, "{0:F4}", 'm'),
                new FormatInfo2(9.0e-1, "{0:F3}", 'm'),
                new FormatInfo2(9.0e0, "{0:F5}", '1'),
                new FormatInfo2(9.0e1, "{0:F4}", '1'),
                new FormatInfo2(9.0e2, "{0:F3}", '1'),
                new FormatInfo2(9.0e3, "{0:F5}", 'k'),
                new FormatInfo2(9.0e4, "{0:F4}", 'k'),
                new FormatInfo2(9.0e5, "{0:F3}", 'k'),
                new FormatInfo2(9.0e6, "{0:F5}", 'M'),
                new FormatInfo2(9.0e7, "{0:F4}", 'M'),
                new FormatInfo2(9.0e8, "{0:F3}", 'M') },
              };

        // Custom masks keep three decimals and show a fourth only when it is non-zero. 500 scales
        // to 0.5 and prints "0.500". From 9.0e6 the default overflow text applies.
        Fmt_90000_k = new FormatInfoGrp("90K_k", 7)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2(9.0e3, "{0:0.000#}", 'k'),
                new FormatInfo2(9.0e4, "{0:0.00#}", 'k'),
                new FormatInfo2(9.0e5, "{0:0.0#}", 'k'),
                new FormatInfo2(9.0e6, "{0:0.#}", 'k') },
              };

        // A single 'k' row with up to three optional decimals: 230000 prints "230" and 10500
        // prints "10.5".
        Fmt_Unom_V = new FormatInfoGrp("90K_k", 7)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2 (9.0e6, "{0:0.###}", 'k') },
              };


        // The '‰' prefix multiplies by 1000 and adds no prefix text, so 0.0123 prints as "12.3".
        // The bound is still checked against the raw 0.0123.
        Fmt_F1_7_m = new FormatInfoGrp("F1", 7)
              {
              FmtTab = new FormatInfo2[] {
                new FormatInfo2(99999.499999, "{0:F1}", '‰') },
              FmtMax = new FormatInfo2 (double.PositiveInfinity, "++.+", '1'),
              FmtMin = new FormatInfo2 (double.PositiveInfinity, "--.-", '1'),
              };


        }
      #endregion Static Contructor
      }


    #endregion Public Classes
    }
  }
