/*
 * Builds two self-test sequences for the power-supply stages. Each sequence is a table of test
 * points. A test point's constructor fixes the channel, the fixed terminal arguments and a Ranges
 * window, and its Add, Add2 and Add3 settings come from the table. Its CheckResult takes the
 * results dictionary (keys "R1", "R2", "R1Stat", "R2Stat"), derives a value, judges it against the
 * window, formats strResult and calls SendInfo. SelfTest_Misc covers booster voltages, shunt
 * bypass, DU voltages at stepped currents, off-state resistance, diode drop and compensation.
 * SelfTest_PSAdj measures a 0.05 A current offset and, for points flagged Correct, writes and
 * saves a correction before plain points check it.
 */
using Peldetix.Device.Driver.DrabeDex.Devices;
using System;
using System.Collections.Generic;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    /// <summary>
    /// Every test point here is built in the constructor below and lives in Table; the static
    /// windows are shared by all instances of the nested classes that use them.
    /// </summary>
    public class SelfTest_Misc : SelfTestWR
    {
        /// <summary>
        /// Ratio window on measured/expected voltage: an expected 25 V passes from 20 V to 30 V.
        /// </summary>
        private static readonly Ranges Rng_Booster = new Ranges(new LowerUpperPair(0.8, 1.2));      // used by TestPunktBooster

        /// <summary>
        /// Ratio window for DU voltage: an expected 45 V passes from 31.5 V to 63 V.
        /// </summary>
        private static readonly Ranges Rng_DU = new Ranges(new LowerUpperPair(0.7, 1.4));    // used by TestPunktDU
        /// <summary>
        /// Absolute window in ohms, compared directly rather than as a ratio.
        /// </summary>
        private static readonly Ranges Rng_DU_R = new Ranges(new LowerUpperPair(15000, 30000));    // used by TestPunktDU_R

        /// <summary>
        /// Always passes "H1-2" as the fixed terminal argument to the base, so every booster point
        /// uses the same connection whatever channel mode is given.
        /// </summary>
        private class TestPunktBooster : TestPunktWR
        {
            /// <summary>
            /// ctor
            /// </summary>
            /// <param name="Caption">Descriptions</param>
            public TestPunktBooster(string bez, string Caption, string Itest, eTestRT rt = eTestRT.PS_Hh)
                : base(bez, Caption, rt, Itest, "H1-2")
            {
                // The switch assigns a default Add by mode: PS_Hh and PS_Ll get the H-side Utest
                // of 50, while PS_Hl, PS_Lh and PS_LH get the L-side Utest of 12. Any other mode
                // leaves Add unset. Object initializers in Table assign Add again after this
                // constructor has run.
                Ranges = Rng_Booster;
                switch (rt)
                {
                    case eTestRT.PS_Hh:
                    case eTestRT.PS_Ll:
                        Add = new WRPSUtest_H(false) { Utest = 50 };
                        break;
                    case eTestRT.PS_Hl:
                    case eTestRT.PS_Lh:
                    case eTestRT.PS_LH:
                        Add = new WRPSUtest_L { Utest = 12 };
                        break;
                    default:
                        break;
                }
            }

            public override void CheckResult(Dictionary<string, GotResult> results)
            {
                // An empty dictionary means no measurement arrived; the method returns with Value,
                // Pass and strResult untouched and sends nothing.
                if (results.Count == 0) { return; }

                // Must run before Result is read on the next line, since Result.CH_1 is taken from
                // the "R1" data this loads.
                LoadWRResult(results, "R1");
                Value = Result.CH_1.U;
                // Pass is judged on the ratio, not the raw voltage: BstEn expects 100, so 95 V
                // gives 0.95 and passes. A ValueExpected of zero makes the ratio infinite or NaN.
                Pass = Ranges.inRange(0, Value / ValueExpected);
                strResult = ToString($"U= {Value,5:F1} V");
                SendInfo();
            }
        }

        private class TestPunktDU : TestPunktWR
        {
            /// <summary>
            /// ctor
            /// </summary>
            public TestPunktDU(string bez, string Caption, eTestRT test, string Itest)
                : base(bez, Caption, test, Itest, "H1-1", "X2-2")
            {
                Ranges = Rng_DU;
                // Only PS_Hh selects the 'H' status entry; every other mode, including PS_Ll,
                // reads 'L'.
                isCh1 = test == eTestRT.PS_Hh;
            }

            public override void CheckResult(Dictionary<string, GotResult> results)
            {
                if (results.Count == 0) { return; }

                LoadWRResult(results, "R1");
                // The indexer throws if "R1Stat" is absent, while a wrong type only yields null.
                // In that case Value is not overwritten here, and Pass is judged on whatever Value
                // already holds.
                GotResultStatus s = results["R1Stat"] as GotResultStatus;
                if (isCh1)
                {
                    if (s != null) {Value = s.Status['H'].Uout;}
                    // Example for DUH.H4, expected 30 V: 25 V gives 0.83 and passes, and 20 V
                    // gives 0.67, which is below 0.7 and fails. Z points set Ranges to RngShDU
                    // after construction, which drops the lower bound to 0.
                    Pass = Ranges.inRange(0, Value / ValueExpected);
                }
                else
                {
                    if (s != null) {Value = s.Status['L'].Uout;}
                    Pass = Ranges.inRange(0, Value / ValueExpected);
                }
                double I = GetChR().I;
                strResult = ToString($"U= {Value,6:F2} V  I= {GetChR().I:F3} A  P= {Value * I,4:F1} W");

                SendInfo();
            }
        }

        /// <summary>
        /// Reports resistance rather than voltage, so Ranges is applied to the raw value and
        /// ValueExpected is never used; the table entries leave it unset.
        /// </summary>
        private class TestPunktDU_R : TestPunktWR
        {
            /// <summary>
            /// ctor
            /// </summary>
            public TestPunktDU_R(string bez, string Caption, eTestRT test, string Itest)
                : base(bez, Caption, test, Itest, "H1-1", "X2-2")
            {
                Ranges = Rng_DU_R;
                isCh1 = test == eTestRT.PS_Hh;
            }

            public override void CheckResult(Dictionary<string, GotResult> results)
            {
                if (results.Count == 0) { return; }

                LoadWRResult(results, "R1");
                GotResultStatus s = results["R1Stat"] as GotResultStatus;
                double I = GetChR().I;
                // Starting from NaN means a missing status gives a NaN resistance rather than a
                // stale voltage.
                double U = Double.NaN;
                if (isCh1)
                {
                    if (s != null) { U = s.Status['H'].Uout; }
                }
                else
                {
                    if (s != null) { U = s.Status['L'].Uout; }
                }
                // R = U / I. For example, 2 V at 0.0001 A gives 20000 Ω, inside the 15000–30000 Ω
                // window. Zero current gives an infinite or NaN value.
                Value =  U / I;
                Pass = Ranges.inRange(0, Value);
                strResult = ToString($"R= {Value,5:F1} Ohm  U= {U:F1} V");

                SendInfo();
            }
        }

        /// <summary>
        /// Derives a bypass resistance from the "R2" current only and can stop the whole
        /// measurement on failure.
        /// </summary>
        private class TestPUnktShunt : SelfTest_Rel_Clean.TestPunkt_Rel_Clean
        {
            /// <summary>
            /// Absolute window of 0 to 20 mΩ.
            /// </summary>
            private static readonly Ranges Rng_ShByp = new Ranges(new LowerUpperPair(0, 0.02));  // shunt bypass

            public TestPUnktShunt(string bez, string Caption, eTestRT test, string Itest)
              : base(bez, Caption, test, Itest, "H1-1", "X2-2")
            {
                Ranges = Rng_ShByp;
            }

            public override void CheckResult(Dictionary<string, GotResult> results)
            {
                if (results.Count == 0) { return; }

                LoadWRResult(results, "R2");
                // Trace: a current of 0.09 A gives 0.2 × 0.09 / 0.9 = 0.02 Ω, exactly the upper
                // limit. The 0.9 matches the Itest both table entries pass.
                Value = 0.2 * GetChR().I / 0.9;
                Pass = Ranges.inRange(0, Value);
                // Value is in ohms; it is scaled by 1000 for display, so 0.02 prints as 20.0 mOhm.
                strResult = ToString($"Rbyp= {Value * 1000,5:F1} mOhm");

                SendInfo();
                // Only when AbortCond is isFail and the point failed does it halt the running
                // measurement through the DeviceControlDev singleton. Both shunt entries in Table
                // set isFail, so a failed bypass ends the sequence early.
                if (AbortCond == Abort.isFail) { if (!(Pass.Value)) { DeviceControlDev.GetInstance().StopMeasurement(); } }
            }
        }

        /// <summary>
        /// Reports the output-voltage drop between the R1 and R2 status snapshots on one channel
        /// and assigns no Pass in CheckResult.
        /// </summary>
        private class TestPUnktDiode : SelfTest_Rel_Clean.TestPunkt_Rel_Clean
        {
            /// <summary>
            /// Fixed at construction: 'H' for PS_Hh, 'L' otherwise. It selects the status entry
            /// read from both snapshots.
            /// </summary>
            private readonly char Ch;
            private static readonly Ranges Rng_ShByp = new Ranges(new LowerUpperPair(0, 0.02));  // shunt bypass

            public TestPUnktDiode(string bez, string Caption, eTestRT test, string Itest)
              : base(bez, Caption, test, Itest, "H1-1", "X2-2")
            {
                Ranges = Rng_ShByp;
                isCh1 = test == eTestRT.PS_Hh;
                Ch = isCh1 ? 'H' : 'L';
            }

            public override void CheckResult(Dictionary<string, GotResult> results)
            {
                if (results.Count == 0) { return; }

                LoadWRResult(results, "R2");
                GotResultStatus s1 = results["R1Stat"] as GotResultStatus;
                GotResultStatus s2 = results["R2Stat"] as GotResultStatus;

                double I = this.GetChR().I;
                double diff = Double.NaN;
                // diff = R1 Uout − R2 Uout on the same channel, e.g. 5.00 − 4.35 = 0.65 V. It
                // stays NaN if either snapshot is missing or of another type.
                if (s1 != null && s2 != null) { diff = s1.Status[Ch].Uout - s2.Status[Ch].Uout; }

                // The current is printed scaled by 1000, in mA.
                strResult = ToString($"Ud= {diff,5:F2} V I = {I*1000:F2} mA");

                SendInfo();
            }
        }

        /// <summary>
        /// Computes an equivalent resistance from the channel voltage and the change in current
        /// between the R1 and R2 results.
        /// </summary>
        private class TestPUnktComp : SelfTest_Rel_Clean.TestPunkt_Rel_Clean
        {
            private readonly char Ch;
            private static readonly Ranges Rng_ShByp = new Ranges(new LowerUpperPair(0, 0.02));  // shunt bypass

            public TestPUnktComp(string bez, string Caption, eTestRT test, string Itest)
              : base(bez, Caption, test, Itest, "H1-1", "X2-2")
            {
                Ranges = Rng_ShByp;
                isCh1 = test == eTestRT.PS_Hh;
                Ch = isCh1 ? 'H' : 'L';
                Add = WRPSDU.PSH_DU_Med;
                Add = WRPSDU.PSL_DU_Med;
            }

            public override void CheckResult(Dictionary<string, GotResult> results)
            {
                if (results.Count == 0) { return; }

                // Only "R2" is loaded, so the GetChR() without arguments below reads the R2
                // current, while GetChR(r1) and GetChR(r2) read each result explicitly.
                LoadWRResult(results, "R2");
                GotResultStatus s1 = results["R1Stat"] as GotResultStatus;
                GotResultWR r1 = results["R1"] as GotResultWR;
                GotResultWR r2 = results["R2"] as GotResultWR;

                double I = this.GetChR().I;
                // With no R1 status, strResult keeps its previous text and SendInfo still runs.
                if (s1 != null)
                {
                    double U = s1.Status[Ch].Uout;
                    // Req = U / (I2 − I1): 10 V across a rise from 1.0 A to 1.5 A gives 20 Ω.
                    // Equal currents divide by zero and yield an infinite value.
                    double Req = U / (GetChR(r2).I - GetChR(r1).I);
                    strResult = ToString($"Req= {Req,5:F2} Ohm I = {I:F2} A U={U:F2} V");
                }
                SendInfo();
            }
        }

        /// <summary>
        /// Registers under eSelfTest.WRDiode with the label "WR Misc".
        /// </summary>
        public SelfTest_Misc()
            : base(eSelfTest.WRDiode, "WR Misc", "C")
        {
            // These presets are single instances shared by reference across several Table entries.
            // Some entries take only their DU or Diode members, as the booster points do.
            WRPS_H PsH_0 = new WRPS_H() { DU = WRPSDU.PSH_DU_Zero, Diode = WRPSDiode.PSH_Diode_Byp, Comp = WRPSComp.PSH_Comp_Med };
            WRPS_H PsH_1 = new WRPS_H() { DU = WRPSDU.PSH_DU_Low, Diode = WRPSDiode.PSH_Diode_Byp, Comp = WRPSComp.PSH_Comp_Med };
            WRPS_H PsH_2 = new WRPS_H() { DU = WRPSDU.PSH_DU_High, Diode = WRPSDiode.PSH_Diode_Byp, Comp = WRPSComp.PSH_Comp_Med };
            WRPS_L PsL_0 = new WRPS_L() { DU = WRPSDU.PSL_DU_Zero, Diode = WRPSDiode.PSL_Diode_Byp, Comp = WRPSComp.PSL_Comp_Med };
            WRPS_L PsL_1 = new WRPS_L() { DU = WRPSDU.PSL_DU_Low, Diode = WRPSDiode.PSL_Diode_Byp, Comp = WRPSComp.PSL_Comp_Med };
            WRPS_L PsL_2 = new WRPS_L() { DU = WRPSDU.PSL_DU_High, Diode = WRPSDiode.PSL_Diode_Byp, Comp = WRPSComp.PSL_Comp_Med };
            // The 45 limit matches the 45 V expected by DUH.H1 to H3, and the 11 below matches
            // DUL.H1 to H5.
            WRPSDUUmaxH PsHDUU = new WRPSDUUmaxH(45);
            WRPSUtest_H PdHUU_5 = new WRPSUtest_H(false) { Utest = 5 };
            WRPSUtest_H PdHUU_20 = new WRPSUtest_H(false) { Utest = 20 };
            WRPSUtest_H PdHUU_50 = new WRPSUtest_H(false) { Utest = 50 };

            WRPSDUUmaxL PsLDUU = new WRPSDUUmaxL(11);
            WRPSUtest_L PdLUU_2 = new WRPSUtest_L() { Utest = 5 };
            WRPSUtest_L PdLUU_12 = new WRPSUtest_L() { Utest = 12 };

            // Ratio window from 0 to 1.4 for the zero-DU points. A reading of 0.05 V against an
            // expected 0.14 V gives 0.36 and still passes.
            Ranges RngShDU = new Ranges(new LowerUpperPair(0, 1.4));     // DU spannung

            // Entries are grouped in this order: H booster, both shunt bypasses, H DU steps, H
            // off, L booster, L DU steps, L off, then diodes and compensation. Each group's
            // expected values follow its current steps.
            Table = new TestPunktWR[]
            {
                new TestPunktBooster("UoutH.5V ", "UoutH 5V ", "0.5", eTestRT.PS_Hh) { ValueExpected = 5   , Add = new WRPSUtest_H(false) { Utest =  5 }, Add2 = PsH_0.DU, Add3 = PsH_0.Diode  },
                new TestPunktBooster("UoutH.10V", "UoutH 10V", "0.5", eTestRT.PS_Hh) { ValueExpected = 10  , Add = new WRPSUtest_H(false) { Utest = 10 }, Add2 = PsH_0.DU, Add3 = PsH_0.Diode  },
                new TestPunktBooster("UoutH.25V", "UoutH 25V", "0.5", eTestRT.PS_Hh) { ValueExpected = 25  , Add = new WRPSUtest_H(false) { Utest = 25 }, Add2 = PsH_0.DU, Add3 = PsH_0.Diode  },
                new TestPunktBooster("UoutH.45V", "UoutH 45V", "0.5", eTestRT.PS_Hh) { ValueExpected = 45  , Add = new WRPSUtest_H(false) { Utest = 45 }, Add2 = PsH_0.DU, Add3 = PsH_0.Diode  },
                new TestPunktBooster("BstDis"   , "Booster Off ", "0.5", eTestRT.PS_Hh) { ValueExpected = 50 , Add = new WRPSUtest_H(false){ }, Add2 = PsH_0.DU },
                new TestPunktBooster("BstEn "   , "Booster On  ", "0.5", eTestRT.PS_Hh) { ValueExpected = 100, Add = new WRPSUtest_H(true) { SetBoosterImmediatly = true }, Add2 = PsH_0.DU },
                new TestPUnktShunt("H ShByp", "PR21", eTestRT.PS_Hh, "0.9")  { CleanCmd = new WRRelByName(new string[] { "S:PR21" }), AbortCond = Abort.isFail },
                new TestPUnktShunt("L ShByp", "PR11", eTestRT.PS_Ll, "0.9")  { CleanCmd = new WRRelByName(new string[] { "S:PR11" }), AbortCond = Abort.isFail },


                new TestPunktDU("DUH.Z0 ", "DUH Z 2.0A", eTestRT.PS_Hh, "2.00") { ValueExpected = 0.14, Add = PsH_0,  Add2= PdHUU_50, Ranges = RngShDU },
                new TestPunktDU("DUH.Z1 ", "DUH Z 7.5A", eTestRT.PS_Hh, "7.50") { ValueExpected = 0.40, Add = PsH_0,  Add2= PdHUU_50, Ranges = RngShDU },
                new TestPunktDU("DUH.L4 ", "DUH L 0.5A", eTestRT.PS_Hh, "0.50") { ValueExpected = 5.00, Add = PsH_1,  Add2= PdHUU_50 },
                new TestPunktDU("DUH.H1 ", "DUH H 0.05A", eTestRT.PS_Hh, "0.05"){ ValueExpected = 45.00,Add = PsH_2,  Add2= PdHUU_50, Add3= PsHDUU, AbortCond = Abort.isFail   },
                new TestPunktDU("DUH.H2 ", "DUH H 0.1A ", eTestRT.PS_Hh, "0.10"){ ValueExpected = 45.00,Add = PsH_2,  Add2= PdHUU_50, Add3= PsHDUU, AbortCond = Abort.isFail   },
                new TestPunktDU("DUH.H3 ", "DUH H 0.2A ", eTestRT.PS_Hh, "0.20"){ ValueExpected = 45.00,Add = PsH_2,  Add2= PdHUU_50, Add3= PsHDUU, AbortCond = Abort.isFail   },
                new TestPunktDU("DUH.H4 ", "DUH H 0.5A ", eTestRT.PS_Hh, "0.50"){ ValueExpected = 30.00,Add = PsH_2,  Add2= PdHUU_50, Add3= PsHDUU, AbortCond = Abort.isFail   },
                new TestPunktDU("DUH.H5 ", "DUH H 1.0A ", eTestRT.PS_Hh, "1.00"){ ValueExpected = 15.00,Add = PsH_2,  Add2= PdHUU_50, Add3= PsHDUU, AbortCond = Abort.isFail   },
                new TestPunktDU("DUH.H6 ", "DUH H 2.0A ", eTestRT.PS_Hh, "2.00"){ ValueExpected = 7.50,Add = PsH_2,  Add2= PdHUU_50, Add3= PsHDUU, AbortCond = Abort.isFail   },
                new TestPunktDU("DUH.H7 ", "DUH H 7.5A ", eTestRT.PS_Hh, "7.50"){ ValueExpected = 2.20,Add = PsH_2,  Add2= PdHUU_50, Add3= PsHDUU, AbortCond = Abort.isFail   },
                new TestPunktDU_R("DUH.Off ", "DUH Off", eTestRT.PS_Hh, "0.10"){ Add = PdHUU_20, Add2 = PsH_2  },

                new TestPunktBooster("UoutL.2V ", "UoutL 2V ", "0.2", eTestRT.PS_Lh) { ValueExpected =   2, Add = new WRPSUtest_L() { Utest =  2 }, Add2 = PsL_0.DU, Add3 = PsL_0.Diode },
                new TestPunktBooster("UoutL.5V ", "UoutL 5V ", "0.2", eTestRT.PS_Lh) { ValueExpected =   5, Add = new WRPSUtest_L() { Utest =  5 }, Add2 = PsL_0.DU, Add3 = PsL_0.Diode },
                new TestPunktBooster("UoutL.10V", "UoutL 10V", "0.2", eTestRT.PS_Lh) { ValueExpected =  10, Add = new WRPSUtest_L() { Utest = 10 }, Add2 = PsL_0.DU, Add3 = PsL_0.Diode },

                new TestPunktDU("DUL.Z0 ", "DUL Z 10A", eTestRT.PS_Ll, "10.0") { ValueExpected = 0.36, Add = PsL_0,  Add2= PdLUU_12, Ranges = RngShDU },
                new TestPunktDU("DUL.Z1 ", "DUL Z 30A", eTestRT.PS_Ll, "30.0") { ValueExpected = 0.71, Add = PsL_0,  Add2= PdLUU_12, Ranges = RngShDU },
                new TestPunktDU("DUL.L5 ", "DUL L 1.0A", eTestRT.PS_Ll,"1.00") { ValueExpected = 2.10, Add = PsL_1,  Add2 = PdLUU_12 },
                new TestPunktDU("DUL.H1 ", "DUL H 0.05A", eTestRT.PS_Ll, "0.05"){ ValueExpected =11.00,Add = PsL_2,  Add2= PdLUU_12, Add3= PsLDUU, AbortCond = Abort.isFail   },
                new TestPunktDU("DUL.H2 ", "DUL H 0.1A ", eTestRT.PS_Ll, "0.10"){ ValueExpected =11.00,Add = PsL_2,  Add2= PdLUU_12, Add3= PsLDUU, AbortCond = Abort.isFail   },
                new TestPunktDU("DUL.H3 ", "DUL H 0.2A ", eTestRT.PS_Ll, "0.20"){ ValueExpected =11.00,Add = PsL_2,  Add2= PdLUU_12, Add3= PsLDUU, AbortCond = Abort.isFail   },
                new TestPunktDU("DUL.H4 ", "DUL H 0.5A ", eTestRT.PS_Ll, "0.50"){ ValueExpected =11.00,Add = PsL_2,  Add2= PdLUU_12, Add3= PsLDUU, AbortCond = Abort.isFail   },
                new TestPunktDU("DUL.H5 ", "DUL H 1.0A ", eTestRT.PS_Ll, "1.00"){ ValueExpected =11.00,Add = PsL_2,  Add2= PdLUU_12, Add3= PsLDUU, AbortCond = Abort.isFail   },
                new TestPunktDU("DUL.H6 ", "DUL H 2.0A ", eTestRT.PS_Ll, "2.00"){ ValueExpected = 7.70,Add = PsL_2,  Add2= PdLUU_12, Add3= PsLDUU, AbortCond = Abort.isFail   },
                new TestPunktDU("DUL.H7 ", "DUL H 5.0A ", eTestRT.PS_Ll, "5.00"){ ValueExpected = 3.20,Add = PsL_2,  Add2= PdLUU_12, Add3= PsLDUU, AbortCond = Abort.isFail   },
                new TestPunktDU("DUL.H8 ", "DUL H 10A  ", eTestRT.PS_Ll, "10.0"){ ValueExpected = 1.70,Add = PsL_2,  Add2= PdLUU_12, Add3= PsLDUU,AbortCond = Abort.isFail    },
                new TestPunktDU("DUL.H9 ", "DUL H 30A  ", eTestRT.PS_Ll, "30.0"){ ValueExpected = 1.00,Add = PsL_2,  Add2= PdLUU_12, Add3= PsLDUU, AbortCond = Abort.isFail   },
                new TestPunktDU_R("DUL.Off ", "DUL Off", eTestRT.PS_Ll,  "0.10"){ Add = PdLUU_2, Add2= PsL_2  },

                new TestPUnktDiode("H Diode", "Di T8  "  , eTestRT.PS_Hh, "0.5") { Add =  PdHUU_5,  Add2 = PsH_2, CleanCmd = WRPSDiode.PSH_Diode_Auto },
                new TestPUnktDiode("L Diode", "Di T1  "  , eTestRT.PS_Ll, "0.5") { Add =  PdLUU_2,  Add2 = PsL_2, CleanCmd = WRPSDiode.PSL_Diode_Auto },

                new TestPUnktComp("H Comp Med", "HCompMed ", eTestRT.PS_Hh, "5")  { Add =  WRPSComp.PSH_Comp_Med, CleanCmd = WRPSComp.PSH_Comp_Zero },
                new TestPUnktComp("L Comp Med", "LCompMed ", eTestRT.PS_Ll, "20")  { Add =  WRPSComp.PSL_Comp_Med, CleanCmd = WRPSComp.PSL_Comp_Zero } ,
             };

        }

    }

    /// <summary>
    /// Uses the same eSelfTest.WRDiode id as SelfTest_Misc but a different label.
    /// </summary>
    public class SelfTest_PSAdj : SelfTestWR
    {
        /// <summary>
        /// Measures the channel current against ValueExpected, and either corrects the offset or
        /// judges the remaining difference.
        /// </summary>
        private class TestPunktPSI : TestPunktWR
        {
            /// <summary>
            /// Absolute window on the current difference, from −5 mA to +10 mA.
            /// </summary>
            private static readonly Ranges Rng_DU = new Ranges(new LowerUpperPair(-0.005, 0.010));     // used by TestPunktPSI
            /// <summary>
            /// When true, CheckResult writes and saves an offset instead of assigning Pass.
            /// </summary>
            public bool Correct;

            public TestPunktPSI(string bez, string Caption, eTestRT test, string Itest)
                : base(bez, Caption, test, Itest, "H1-1", "X2-2")
            {
                Ranges = Rng_DU;
                isCh1 = test == eTestRT.PS_Hh; 
            }
            public override void CheckResult(Dictionary<string, GotResult> results)
            {
                if (results.Count == 0) { return; }

                LoadWRResult(results, "R1");
                // diff = measured − expected. For example, 0.053 A against 0.05 A gives 0.003 A,
                // shown as 3 mA.
                double diff = GetChR().I - ValueExpected;
                if (Correct)
                {
                    // The negated difference is sent as the adjustment (−0.003 for the example
                    // above), and the main non-volatile store is saved right after.
                    new WRPSTestCurrent_AdjustOfs(isCh1, -diff).ExecCommand();
                    mAtosMisc.WR_SaveNonVol_Main.ExecCommand();
                 }
                else
                {
                    // The 0.003 A example passes; 0.012 A would fail the +10 mA limit.
                    Pass = Ranges.inRange(0, diff);
                }
                String ret;
                // Reads back the adjustment text used for the Total column.
                mAtosMisc.WR_GetPSAdjust.ExecCmd(out ret, 0, false);

                string total = "?";
                // The reply is split on both ';' and '='. Tokens 1–2 are checked for HOfs and
                // tokens 5–6 for LOfs. Total stays "?" when the token does not match, and a reply
                // with too few tokens throws on the index.
                string[] tt = ret.Split(new char[] { ';', '=' });
                // Only the Bez of a correction point contains "PSH.Ofs.Corr" or "PSL.Ofs.Corr", so
                // plain check points always print Total as "?".
                if (Bez.Contains("PSH.Ofs.Corr") && tt[1].Contains("HOfs")) { total = tt[2]; }
                if (Bez.Contains("PSL.Ofs.Corr") && tt[5].Contains("LOfs")) { total = tt[6]; }
                
                strResult = ToString($"I= {GetChR().I:F3}A diff= {diff * 1000:F0} mA Total= {total} mA");
                SendInfo();
            }
        }

        public SelfTest_PSAdj()
            : base(eSelfTest.WRDiode, "PS Iset Adj", "")
        {
            WRPS_H PsH_1 = new WRPS_H() { DU = WRPSDU.PSH_DU_Low, Diode = WRPSDiode.PSH_Diode_Byp, Comp = WRPSComp.PSH_Comp_Med };
            WRPS_L PsL_1 = new WRPS_L() { DU = WRPSDU.PSL_DU_Low, Diode = WRPSDiode.PSL_Diode_Byp, Comp = WRPSComp.PSL_Comp_Med };
            WRPSUtest_H PdHUU_50 = new WRPSUtest_H(false) { Utest = 50 };
            WRPSUtest_L PdLUU_12 = new WRPSUtest_L() { Utest = 12 };
            // The correction points come before the plain points for the same channel, so the
            // later entries measure with the newly saved offset.
            Table = new TestPunktWR[]
             {
                new TestPunktPSI("PSH.Ofs.Corr ", "PSH.Ofs 0.05A Corr", eTestRT.PS_Hh, "0.050") { ValueExpected = 0.05, Add = PsH_1, Add2 = PdHUU_50, Correct = true },
                new TestPunktPSI("PSL.Ofs.Corr ", "PSL.Ofs 0.05A Corr", eTestRT.PS_Ll, "0.050") { ValueExpected = 0.05, Add = PsL_1, Add2 = PdLUU_12, Correct = true },
                new TestPunktPSI("PSH.Ofs      ", "PSH.Ofs 0.05A     ", eTestRT.PS_Hh, "0.050") { ValueExpected = 0.05, Add = PsH_1, Add2 = PdHUU_50 },
                new TestPunktPSI("PSL.Ofs      ", "PSL.Ofs 0.05A     ", eTestRT.PS_Ll, "0.050") { ValueExpected = 0.05, Add = PsL_1, Add2 = PdLUU_12 },
             };

        }

    }

}
