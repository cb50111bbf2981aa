/*
 * Builds fixed tables of TestPunktTR self-test points. Each point carries relay strings, a Utest
 * string, a measurement setup, gain commands and a Ranges pass window. When a result arrives,
 * every CheckResult override here stores the result, derives Value, checks it against Ranges,
 * formats strResult and calls SendInfo. A null result is ignored. The on-resistance table divides
 * U1's magnitude by Itrms, the impedance table either inverts U1 against a gain-dependent constant
 * or uses U1's magnitude directly, and the protect table uses U1's magnitude, then runs
 * WRProtect_auto and waits. Ranges are static readonly fields shared by all points of a table, and
 * table object initializers overwrite the Ranges a constructor set.
 */
using Peldetix.Device.Driver.DrabeDex.Devices;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Threading;
using System.IO.Ports;
using Microsoft.Win32;


namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    #region <<<<<<<<<<<<<<<<<<<<<  Device-Test-Steps******************

    #region <<<<<<<<<<<<<<<<<<<<<  Testpunktbasisklasse Proc TR ********

    /// <summary>
    /// TR Procedure Platzhalter
    /// </summary>
    public class TestPunktTRProc : TestPunktTR
    {
      /// <summary>
      /// delegate to execute the procedure 
      /// </summary>
      public Action<DeviceControlDev> ExecuteTest;

      /// <summary>
      /// Fixes the test kind to eTRTest.ACNoise for every instance; callers give only Bez and
      /// Caption, and the ExecuteTest field stays null until something assigns it.
      /// </summary>
      public TestPunktTRProc(string bez, string cap) : base(bez, cap, eTRTest.ACNoise)
      {
      }
    }

    #endregion

    #region <<<<<<<<<<<<<<<<<<<<<  SelfTest AS = Aktiveschalter ---- ******

    /// <summary>
    /// 0.2.3.2 Selftest: AS = Ausschaltung, IT Transformator
    /// </summary>
    public class SelfTest_ASwitch_On : SelfTestTR
    {
      /// <summary>
      /// Registers this table under eSelfTest.TRTest_ASw_Ron with the strings "ASw ROn" and
      /// "ASRon"; every Bez in the table starts with the latter.
      /// </summary>
      public SelfTest_ASwitch_On() : base(eSelfTest.TRTest_ASw_Ron, "ASw ROn", "ASRon")
      {
        // Eighteen points: eight measured through the "Imp H" setup with only relH set, eight
        // through the "Imp L" setup with only relX set, and two bypass points that set both relay
        // strings plus RelByNames "S:PR10|S:PR12". An object initializer runs after the
        // constructor, so its Ranges assignment overwrites the one made in TestPunktASwitchRon;
        // for the bypass rows both are the same 20..120 window.
        Table = new TestPunktTR[]
        {
                new TestPunktASwitchRon_H("ASRon.H1", "R PR16 "  , "H1-2/S12-1"),
                new TestPunktASwitchRon_H("ASRon.H2", "R PR20 "  , "H1-2/S1-12"),
                new TestPunktASwitchRon_H("ASRon.H3", "R PR15 "  , "H1-2/S12-2"),
                new TestPunktASwitchRon_H("ASRon.H4", "R PR19 "  , "H1-2/S2-12"),

                new TestPunktASwitchRon_H("ASRon.H5", "R PR14 "  , "H3-0/S30-3"),
                new TestPunktASwitchRon_H("ASRon.H6", "R PR18 "  , "H3-0/S3-30"),
                new TestPunktASwitchRon_H("ASRon.H7", "R PR13 "  , "H3-0/S30-0"),
                new TestPunktASwitchRon_H("ASRon.H8", "R PR17 "  , "H3-0/S0-30"),

                new TestPunktASwitchRon_X("ASRon.X1", "R PR9 "   , "X1-2/S12-1"),
                new TestPunktASwitchRon_X("ASRon.X2", "R PR5 "   , "X1-2/S1-12"),
                new TestPunktASwitchRon_X("ASRon.X3", "R PR8 "   , "X1-2/S12-2"),
                new TestPunktASwitchRon_X("ASRon.X4", "R PR4 "   , "X1-2/S2-12"),

                new TestPunktASwitchRon_X("ASRon.X5", "R PR7 "   , "X3-0/S30-3"),
                new TestPunktASwitchRon_X("ASRon.X6", "R PR3 "   , "X3-0/S3-30"),
                new TestPunktASwitchRon_X("ASRon.X7", "R PR6 "   , "X3-0/S30-0"),
                new TestPunktASwitchRon_X("ASRon.X8", "R PR2 "   , "X3-0/S0-30"),

                // Bypass first (-)
                 new TestPunktASwitchRon_BYP("ASRon.10", "R PR10    ", "H1-2/S1- ", "XS23-3") { Ranges =Rng_ASw_1xRon     ,  RelByNames="S:PR10|S:PR12" },
                 new TestPunktASwitchRon_BYP("ASRon.12", "R PR12    ", "H1-2/S-1 ", "XS3-32" ) { Ranges =Rng_ASw_1xRon     ,  RelByNames="S:PR10|S:PR12" }	    // then first (+)

        };
      }

      /// <summary>
      /// Pass window for all eighteen points, 20.0 to 120.0, printed in ohms. Being static, it is
      /// initialised before the first constructor of this class or of its nested point classes
      /// reads it.
      /// </summary>
      static readonly Ranges Rng_ASw_1xRon = new Ranges( new LowerUpperPair(  20.0, 120.0));

      #region <<<<<<<<<<<<<<<<<<<<<  TestPunktASwitch ------ ******
      /// <summary>
      /// Common base of the three point kinds. Its constructor sets the range and the gain
      /// commands, and each subclass constructor then sets only Setup, so all of them share this
      /// CheckResult.
      /// </summary>
      public class TestPunktASwitchRon : TestPunktTR
      {
        public TestPunktASwitchRon(string bez, string Caption, eTRTest test, string Utest, string relH, string relX ) : base(bez, Caption, test, Utest, relH, relX)
        {
          Ranges = Rng_ASw_1xRon;

          // auto gain of 2%
          AdditionalCommands.Add(TRGainMode.Gain_N__2_);
          // Added after the N gain command, so AdditionalCommands holds them in that order; the
          // subclass constructors add no further commands.
          AdditionalCommands.Add(TRGainMode.Gain_X_1__);
        }

        /// <summary>
        /// A null result returns early. Result, Value, Pass and strResult from any earlier call
        /// stay unchanged, and no SendInfo is raised.
        /// </summary>
        public override void CheckResult(GotResultTR results)
        {
          if (results == null)
            return;

          Result = results;
          // On-resistance as U1's magnitude divided by Itrms. For example, 0.500 / 0.010 gives
          // 50.0, which lies inside the 20..120 window.
          Value = Result.U1.Magnitude / Result.Itrms;

          // The first argument of inRange is 0.0 here, as in the impedance points; the protect
          // points pass result.Urange instead.
          Pass = Ranges.inRange(0.0, Value);

          // With the example above, the text "U=0.500V Ron=  50.0Ohm " is handed to the base
          // ToString.
          strResult = ToString($"U={Result.U1.Magnitude:F3}V Ron={Value,6:F1}Ohm ");
          // send event
          SendInfo();


        }
      }


      /// <summary>
      /// Point measured with only relH set (relX null), test kind Ron_H_1V and Utest "1VP".
      /// </summary>
      public class TestPunktASwitchRon_H : TestPunktASwitchRon
      {
        public TestPunktASwitchRon_H(string bez, string Caption, string relH) : base(bez, Caption, eTRTest.Ron_H_1V, "1VP", relH, null)
        {
          // Each point gets its own setup with the "Imp H" label, the Hns mux setup, relative mode
          // Meas, mode Imp and mAtosMeasMode.T_ZH.
          Setup = new TRMeasureSetup( "Imp H "   ,  new WRMuxMeasureSetup("TR Z Hns" , "[Z Hns]  ", "TZHns"), TRMeasureModeRel.Meas, TRMeasureMode.Imp , mAtosMeasMode.T_ZH);

        }
      }


      /// <summary>
      /// Declared without an access modifier, so this kind and the bypass kind are private to
      /// SelfTest_ASwitch_On. It sets only relX and uses Ron_L_1V.
      /// </summary>
      class TestPunktASwitchRon_X : TestPunktASwitchRon
      {
        public TestPunktASwitchRon_X(string bez, string Caption, string relX) : base(bez, Caption, eTRTest.Ron_L_1V, "1VP", null, relX)
        {
          // Same shape as the H setup but with the "Imp L" label, the Lns mux setup and T_ZL.
          Setup = new TRMeasureSetup("Imp L " ,  new WRMuxMeasureSetup("TR Z Lns","[Z Lns]  " , "TZLns"), TRMeasureModeRel.Meas,TRMeasureMode.Imp, mAtosMeasMode.T_ZL);
        }
      }


      class TestPunktASwitchRon_BYP: TestPunktASwitchRon
      {
        /// <summary>
        /// Sets both relay strings and uses TRspez_1V, yet measures through the same "Imp H" / T_ZH
        /// setup as TestPunktASwitchRon_H.
        /// </summary>
        public TestPunktASwitchRon_BYP(string bez, string Caption, string relH, string relX) : base(bez, Caption, eTRTest.TRspez_1V, "1VP", relH, relX)
        {
          Setup = new TRMeasureSetup("Imp H ",new WRMuxMeasureSetup("TR Z Hns", "[Z Hns]  ", "TZHns"), TRMeasureModeRel.Meas,TRMeasureMode.Imp, mAtosMeasMode.T_ZH);
        }
      }
      #endregion
    }
    #endregion

    #region <<<<<<<<<<<<<<<<<<<<<  SelfTest U Offset ---------------******


    /// <summary>
    /// 0.2.3.3 Selftest: Offset Spannungsmessung, IT Transformator
    /// </summary>
    public class SelfTest_Imp : SelfTestTR
    {
      /// <summary>
      /// Registers under eSelfTest.TRTest_Imp with the strings "ASw Imp" and "ASImp"; the latter
      /// prefixes every Bez below.
      /// </summary>
      public SelfTest_Imp() : base(eSelfTest.TRTest_Imp, "ASw Imp", "ASImp")
      {
        // Forty-four points. For each of the eight relay pairs there are five rows: a, b and d are
        // Off points and c and e are Low points, with only relH set in H rows and only relX set in
        // X rows. The last four rows reuse the X1-2 paths, and their Off rows add RelByNames
        // "R:PR10" or "R:PR12".
        Table = new TestPunktTR[]
        {

              // Offset tests
            new TestPunktImp_Off_H("ASImp.H1a", "         " , "H1-2/S   "),
            new TestPunktImp_Off_H("ASImp.H1b", "PR16 Off "  , "H1-2/S-2 "),
            new TestPunktImp_Low_H("ASImp.H1c", "PR16 On  "  , "H1-2/S1-2"),
            new TestPunktImp_Off_H("ASImp.H1d", "PR20 Off "  , "H1-2/S2- "),
            new TestPunktImp_Low_H("ASImp.H1e", "PR20 On  "  , "H1-2/S2-1"),

            new TestPunktImp_Off_H("ASImp.H2a", "         " , "H2-3/S"),
            new TestPunktImp_Off_H("ASImp.H2b", "PR15 Off "  , "H2-3/S-3"),
            new TestPunktImp_Low_H("ASImp.H2c", "PR15 On  "  , "H2-3/S2-3"),
            new TestPunktImp_Off_H("ASImp.H2d", "PR19 Off "  , "H2-3/S3-"),
            new TestPunktImp_Low_H("ASImp.H2e", "PR19 On  "  , "H2-3/S3-2"),

            new TestPunktImp_Off_H("ASImp.H3a", "         " , "H3-0/S"),
            new TestPunktImp_Off_H("ASImp.H3b", "PR14 Off "  , "H3-0/S-0"),
            new TestPunktImp_Low_H("ASImp.H3c", "PR14 On  "  , "H3-0/S3-0"),
            new TestPunktImp_Off_H("ASImp.H3d", "PR18 Off "  , "H3-0/S0-"),
            new TestPunktImp_Low_H("ASImp.H3e", "PR18 On  "  , "H3-0/S0-3"),

            new TestPunktImp_Off_H("ASImp.H0a", "         " , "H0-1/S"),
            new TestPunktImp_Off_H("ASImp.H0b", "PR13 Off "  , "H0-1/S-1"),
            new TestPunktImp_Low_H("ASImp.H0c", "PR13 On  "  , "H0-1/S0-1"),
            new TestPunktImp_Off_H("ASImp.H0d", "PR17 Off "  , "H0-1/S1-"),
            new TestPunktImp_Low_H("ASImp.H0e", "PR17 On  "  , "H0-1/S1-0"),

            new TestPunktImp_Off_X("ASImp.X1a", "         " , "X1-2/S   "),
            new TestPunktImp_Off_X("ASImp.X1b", "PR9  Off "  , "X1-2/S-2 "),
            new TestPunktImp_Low_X("ASImp.X1c", "PR9  On  "  , "X1-2/S1-2"),
            new TestPunktImp_Off_X("ASImp.X1d", "PR5  Off "  , "X1-2/S2- "),
            new TestPunktImp_Low_X("ASImp.X1e", "PR5  On  "  , "X1-2/S2-1"),

            new TestPunktImp_Off_X("ASImp.X2a", "         " , "X2-3/S   "),
            new TestPunktImp_Off_X("ASImp.X2b", "PR8  Off "  , "X2-3/S-3 "),
            new TestPunktImp_Low_X("ASImp.X2c", "PR8  On  "  , "X2-3/S2-3"),
            new TestPunktImp_Off_X("ASImp.X2d", "PR4  Off "  , "X2-3/S3- "),
            new TestPunktImp_Low_X("ASImp.X2e", "PR4  On  "  , "X2-3/S3-2"),

            new TestPunktImp_Off_X("ASImp.X3a", "         " , "X3-0/S   "),
            new TestPunktImp_Off_X("ASImp.X3b", "PR7  Off "  , "X3-0/S-0 "),
            new TestPunktImp_Low_X("ASImp.X3c", "PR7  On  "  , "X3-0/S3-0"),
            new TestPunktImp_Off_X("ASImp.X3d", "PR3  Off "  , "X3-0/S0- "),
            new TestPunktImp_Low_X("ASImp.X3e", "PR3  On  "  , "X3-0/S0-3"),

            new TestPunktImp_Off_X("ASImp.X0a", "         " , "X0-1/S   "),
            new TestPunktImp_Off_X("ASImp.X0b", "PR6  Off "  , "X0-1/S-1 "),
            new TestPunktImp_Low_X("ASImp.X0c", "PR6  On  "  , "X0-1/S0-1"),
            new TestPunktImp_Off_X("ASImp.X0d", "PR2  Off "  , "X0-1/S1- "),
            new TestPunktImp_Low_X("ASImp.X0e", "PR2  On  "  , "X0-1/S1-0"),
            
            new TestPunktImp_Low_X("ASImp.Ba", "PR10 On  "  , "X1-2/S1-2"),
            new TestPunktImp_Off_X("ASImp.Bb", "PR10 Off " , "X1-2/S1-2") {RelByNames="R:PR10"},
            new TestPunktImp_Low_X("ASImp.Bc", "PR12 On  "  , "X1-2/S2-1"),
            new TestPunktImp_Off_X("ASImp.Bd", "PR12 Off "  , "X1-2/S2-1") {RelByNames="R:PR12"},
        };
      }

      /// <summary>
      /// Off-state window with a lower bound of 100 and +infinity as the upper bound, so there is
      /// no finite upper limit; TestPunktImp_High prints the value in MOhm.
      /// </summary>
      static readonly Ranges Rng_ASw_Roff = new Ranges(new LowerUpperPair(   100, Double.PositiveInfinity));
      /// <summary>
      /// On-state window of 240..260, around the 250 that the Off and Low points pass as Utest and
      /// that TestPunktImp_High uses in its formula.
      /// </summary>
      static readonly Ranges Rng_ASw_Uhigh = new Ranges(new LowerUpperPair(   240.0, 260.0));


      /// <summary>
      /// Hochohmige Messung
      /// </summary>
      public class TestPunktImp_High : TestPunktTR
      {
        /// <summary>
        /// In this table it is reached only through TestPunktImp_Off_H and TestPunktImp_Off_X,
        /// which fix eTRTest.ImpH_Roff and Utest "250".
        /// </summary>
        public TestPunktImp_High(string bez, string Caption, eTRTest test, string Utest, string relH, string relX  ) : base(bez, Caption, test, Utest, relH, relX)
        {
          Ranges = Rng_ASw_Roff;

        }

        /// <summary>
        /// Same null handling as the Ron points: a null result keeps the previous state and sends
        /// nothing.
        /// </summary>
        public override void CheckResult(GotResultTR result)
        {
          if (result == null)
            return;

          Result = result;

          // Divides a gain-dependent constant by U1 and takes the magnitude of the quotient. The
          // factor is 0.4 when GainN is below 2 and 0.2 otherwise, times 250. For a complex U1 of
          // magnitude 0.5 with GainN 1, this gives 100 / 0.5 = 200. With GainN 2 and magnitude
          // 0.25 it gives 50 / 0.25 = 200. Because auto gain is requested, the factor follows
          // whatever GainN the result reports.
          Value = ((Result.GainN < 2 ? 0.4 : 0.2) * 250.0 / Result.U1).Magnitude;

          Pass = Ranges.inRange(0.0, Value);

          // Prints the raw magnitude with three decimals next to the derived value. The first
          // example above prints "U= 0.500V, Zoff=  200.0 MOhm".
          strResult = ToString($"U={result.U1.Magnitude,6:F3}V, Zoff= {Value,6:F1} MOhm");
          // send event
          SendInfo();
        }
      }

      /// <summary>
      /// Checks the voltage itself: Value is U1's magnitude, so 250.3 lies inside the 240..260
      /// window and 0.4 lies outside it.
      /// </summary>
      public class TestPunktImp_Low : TestPunktTR
      {
        public TestPunktImp_Low(string bez, string Caption, eTRTest test, string Utest, string relH, string relX ) : base(bez, Caption, test, Utest, relH, relX)
        {
          Ranges = Rng_ASw_Uhigh;
        }

        public override void CheckResult(GotResultTR result)
        {
          if (result == null)
            return;

          Result = result;
          Value = result.U1.Magnitude;

          Pass = Ranges.inRange(0.0, Value);

          // Width six with one decimal: 250.3 prints as "U= 250.3V ".
          strResult = ToString($"U={result.U1.Magnitude,6:F1}V ");
          // send event
          SendInfo();

        }
      }


      /// <summary>
      /// Off point for relH paths: ImpH_Roff, Utest "250", relX null and the Imp_H preset.
      /// </summary>
      public class TestPunktImp_Off_H : TestPunktImp_High
      {
        public TestPunktImp_Off_H(string bez, string Caption, string relH) : base(bez, Caption, eTRTest.ImpH_Roff, "250", relH, null)
        {
          Setup = TRMeasureSetup.Imp_H;

          // auto gain of N and X
          AdditionalCommands.Add(TRGainMode.Gain_Nauto);
          AdditionalCommands.Add(TRGainMode.Gain_Xauto);

        }

      }


      public class TestPunktImp_Low_H : TestPunktImp_Low
      {
        /// <summary>
        /// Low counterpart on the same Imp_H preset; it differs from the Off kind in test kind
        /// ImpL_On__ and in the voltage-based check it inherits.
        /// </summary>
        public TestPunktImp_Low_H(string bez, string Caption, string relH) : base(bez, Caption, eTRTest.ImpL_On__, "250", relH, null)
        {
          Setup = TRMeasureSetup.Imp_H;
          // auto gain of N and X
          AdditionalCommands.Add(TRGainMode.Gain_Nauto);
          AdditionalCommands.Add(TRGainMode.Gain_Xauto);
        }
      }


      public class TestPunktImp_Off_X : TestPunktImp_High
      {
        /// <summary>
        /// Mirrors TestPunktImp_Off_H with relH null, relX set and the Imp_L preset.
        /// </summary>
        public TestPunktImp_Off_X(string bez, string Caption, string relX) : base(bez, Caption, eTRTest.ImpH_Roff, "250", null, relX)
        {

          Setup = TRMeasureSetup.Imp_L;
          // auto gain of N and X
          AdditionalCommands.Add(TRGainMode.Gain_Nauto);
          AdditionalCommands.Add(TRGainMode.Gain_Xauto);

        }
      }



      public class TestPunktImp_Low_X: TestPunktImp_Low
      {
        /// <summary>
        /// Mirrors TestPunktImp_Low_H with relH null, relX set and the Imp_L preset.
        /// </summary>
        public TestPunktImp_Low_X(string bez, string Caption, string relX) : base(bez, Caption, eTRTest.ImpL_On__, "250", null, relX)
        {
          Setup = TRMeasureSetup.Imp_L;
          // auto gain of N and X
          AdditionalCommands.Add(TRGainMode.Gain_Nauto);
          AdditionalCommands.Add(TRGainMode.Gain_Xauto);
        }
      }
    }

    #endregion

    #region <<<<<<<<<<<<<<<<<<<<<  SelfTest Protect Diode Offset------*******

    /// <summary>
    /// Base for protect-diode tables. The constructor only forwards the enum, the name and the
    /// prefix, leaving Table to the subclass; the nested point class holds the shared check.
    /// </summary>
    public  class SelfTest_Protect : SelfTestTR
    {
      public SelfTest_Protect(eSelfTest eST, string bez, string prefix) : base(eST, bez, prefix)
      {
      }


      /// <summary>
      /// Window chosen per row by the table initializers; it is also the default set in the
      /// TestPunktProtect constructor.
      /// </summary>
      public static readonly Ranges Rng250 = new Ranges(new LowerUpperPair( 240.0, 260.0));
      /// <summary>
      /// Used by the 100V row, the PrHc row, all twelve 10P rows and the stepped 1.40P..2.20P rows.
      /// </summary>
      public static readonly Ranges Rng0 = new Ranges(new LowerUpperPair(0.0, 6.0));
      /// <summary>
      /// Used only by the 60V row.
      /// </summary>
      public static readonly Ranges Rng60 = new Ranges(new LowerUpperPair(55.0, 65.0));

      public class TestPunktProtect : TestPunktTR
      {
        public TestPunktProtect(string bez, string Caption, eTRTest test, string Utest, string relH, string relX) : base(bez, Caption, test,  Utest,  relH, relX)
        {

          // Only a default: every row of SelfTest_Protect_H sets Ranges in its initializer, which
          // runs after this line.
          Ranges = Rng250;
        }

        public override void CheckResult(GotResultTR result)
        {
          if (result == null)
            return;

          Result = result;
          Value = Result.U1.Magnitude;
          // Unlike the other point kinds, this passes result.Urange rather than 0.0 as the first
          // argument of inRange.
          Pass = Ranges.inRange(result.Urange, Value);

          // The text format depends on Urange and Uset. Urange above 20 prints only U1's magnitude
          // with one decimal. Otherwise, Uset above 8 adds Itrms with three decimals. Otherwise,
          // Itrms gets four decimals plus a sense flag. For example, Urange 50 takes the first
          // branch, Urange 10 with Uset 10 the second, and Urange 10 with Uset 2 the third.
          if (result.Urange > 20)  // measured with range 50 oder 100V
            strResult = ToString($"U={result.U1.Magnitude,5:F1}V  "); 
          else if (result.Uset > 8 ) // measured with plc space voltage mode
            strResult = ToString($"U={result.U1.Magnitude,6:F2}V I={result.Itrms,4:F3}A");  
          else // measured with plc space current mode
            {
            // Chooses the X or H sense flag by whether Bez contains "ProtX". Every Bez in
            // SelfTest_Protect_H starts with "ProtH", so those rows read WR_ProtSenseH and print
            // "ProtH" only while it is true, otherwise an empty string.
            string str = Bez.Contains("ProtX") ? (DeviceControlDev.MAtosFlgs.WR_ProtSenseX.Value ? "ProtX": "") : (DeviceControlDev.MAtosFlgs.WR_ProtSenseH.Value ? "ProtH" : "");
              strResult = ToString($"U={result.U1.Magnitude,6:F2}V I={result.Itrms,4:F4}A {str}" );
          }

          // send event
          SendInfo();
          // reset
          WRProtect.WRProtect_auto.ExecCommand();
          // The reset and this wait come after SendInfo and block the calling thread on every
          // non-null result, so the 34 rows of SelfTest_Protect_H add about 17 s of waiting.
          Thread.Sleep(500);    // settle time amp off before next test

        }
      }
    }

    public class SelfTest_Protect_H : SelfTest_Protect
    {
      /// <summary>
      /// Registers the H protect table under eSelfTest.TRTest_PROT_H with the strings "Protect
      /// Diode H" and "ProtH".
      /// </summary>
      public SelfTest_Protect_H() : base(eSelfTest.TRTest_PROT_H, "Protect Diode H", "ProtH")
      {

        // Thirty-four rows in five groups. First come a 60V and a 100V row that set Add to
        // WRRelByName("S:RE20") and Add2 to mATOSWait(1500). Then one 10VP row with WRProtect_OnH,
        // then twelve 250 rows covering every ordered pair of 1, 2, 3 and 0 against Rng250. Next
        // come the same twelve pairs at 10P with RelByNames "S:RE20", WRProtect_OnH and Rng0. Last
        // are seven H1-2 rows stepping Utest from 1.40P to 1.65P and then 2.20P; these share the
        // Bez ProtH.DiFH12 with the first 10P row and differ by Caption.
        Table = new TestPunktTR[]
        {
                new TestPunktProtect_H("ProtH.60V   ", "ProtH 60V " , "H1-2", "60V"  ) { Add=new WRRelByName("S:RE20"),Add2 =new mATOSWait(1500),Ranges=SelfTest_Protect.Rng60},
                new TestPunktProtect_H("ProtH.100V  ", "ProtH 100V" , "H1-2", "100V" ) { Add=new WRRelByName("S:RE20"),Add2 =new mATOSWait(1500),Ranges=SelfTest_Protect.Rng0},

                new TestPunktProtect_H("ProtH.PrHc  ", "ProtH On  "  , "H1-2", "10VP"  )   {Add = WRProtect.WRProtect_OnH, Ranges=SelfTest_Protect.Rng0 },

                new TestPunktProtect_H("ProtH.DirH12", "GL2  GL3 " , "H1-2", "250") {Ranges=SelfTest_Protect.Rng250 },
                new TestPunktProtect_H("ProtH.DirH13", "GL2  GL4 " , "H1-3", "250") {Ranges=SelfTest_Protect.Rng250 },
                new TestPunktProtect_H("ProtH.DirH10", "GL2  GL5 " , "H1-0", "250") {Ranges=SelfTest_Protect.Rng250 },

                new TestPunktProtect_H("ProtH.DirH21", "GL3  GL2 " , "H2-1", "250") {Ranges=SelfTest_Protect.Rng250 },
                new TestPunktProtect_H("ProtH.DirH23", "GL3  GL4 " , "H2-3", "250") {Ranges=SelfTest_Protect.Rng250 },
                new TestPunktProtect_H("ProtH.DirH20", "GL3  GL5 " , "H2-0", "250") {Ranges=SelfTest_Protect.Rng250 },

                new TestPunktProtect_H("ProtH.DirH31", "GL4  GL2 " , "H3-1", "250") {Ranges=SelfTest_Protect.Rng250 },
                new TestPunktProtect_H("ProtH.DirH32", "GL4  GL3 " , "H3-2", "250") {Ranges=SelfTest_Protect.Rng250 },
                new TestPunktProtect_H("ProtH.DirH33", "GL4  GL5 " , "H3-0", "250") {Ranges=SelfTest_Protect.Rng250 },

                new TestPunktProtect_H("ProtH.DirH01", "GL5  GL2 " , "H0-1", "250") {Ranges=SelfTest_Protect.Rng250 },
                new TestPunktProtect_H("ProtH.DirH02", "GL5  GL3 " , "H0-2", "250") {Ranges=SelfTest_Protect.Rng250 },
                new TestPunktProtect_H("ProtH.DirH03", "GL5  GL4 " , "H0-3", "250") {Ranges=SelfTest_Protect.Rng250 },

                new TestPunktProtect_H("ProtH.DiFH12", "GL2  GL3 " , "H1-2", "10P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},
                new TestPunktProtect_H("ProtH.DiFH13", "GL2  GL4 " , "H1-3", "10P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},
                new TestPunktProtect_H("ProtH.DiFH10", "GL2  GL5 " , "H1-0", "10P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},

                new TestPunktProtect_H("ProtH.DiFH21", "GL3  GL2 " , "H2-1", "10P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},
                new TestPunktProtect_H("ProtH.DiFH23", "GL3  GL4 " , "H2-3", "10P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},
                new TestPunktProtect_H("ProtH.DiFH20", "GL3  GL5 " , "H2-0", "10P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},

                new TestPunktProtect_H("ProtH.DiFH31", "GL4  GL2 " , "H3-1", "10P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},
                new TestPunktProtect_H("ProtH.DiFH32", "GL4  GL3 " , "H3-2", "10P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},
                new TestPunktProtect_H("ProtH.DiFH33", "GL4  GL5 " , "H3-0", "10P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},

                new TestPunktProtect_H("ProtH.DiFH01", "GL5  GL2 " , "H0-1", "10P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},
                new TestPunktProtect_H("ProtH.DiFH02", "GL5  GL3 " , "H0-2", "10P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},
                new TestPunktProtect_H("ProtH.DiFH03", "GL5  GL4 " , "H0-3", "10P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},

                new TestPunktProtect_H("ProtH.DiFH12", "1.40V "    , "H1-2", "1.40P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},
                new TestPunktProtect_H("ProtH.DiFH12", "1.45V "    , "H1-2", "1.45P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},

                new TestPunktProtect_H("ProtH.DiFH12", "1.50V "    , "H1-2", "1.50P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},
                new TestPunktProtect_H("ProtH.DiFH12", "1.55V "    , "H1-2", "1.55P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},
                new TestPunktProtect_H("ProtH.DiFH12", "1.60V "    , "H1-2", "1.60P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},
                new TestPunktProtect_H("ProtH.DiFH12", "1.65V "    , "H1-2", "1.65P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},
                new TestPunktProtect_H("ProtH.DiFH12", "2.20V "    , "H1-2", "2.20P") {RelByNames="S:RE20", Ranges=SelfTest_Protect.Rng0, Add=WRProtect.WRProtect_OnH},

              };
      }

     
      #region <<<<<<<<<<<<<<<<<<<<<  TestPunktProtect Diodentest -------*******

      public class TestPunktProtect_H : TestPunktProtect
      {
        /// <summary>
        /// Fixes eTRTest.ProtH and leaves relX null, so only the relH string from the table selects
        /// the path. This constructor takes relH before Utest, while the base constructor takes
        /// Utest first.
        /// </summary>
        public TestPunktProtect_H(string bez, string Caption, string relH, string Utest) : base(bez, Caption, eTRTest.ProtH, Utest, relH, null)
        {
          // Every protect row measures through the TR_H_hl preset, whatever its Utest.
          Setup = TRMeasureSetup.TR_H_hl;

          AdditionalCommands.Add(TRGainMode.Gain_Nauto);
          AdditionalCommands.Add(TRGainMode.Gain_Xauto);
        }
      }

      #endregion
    }




    #endregion

    #endregion

  }
