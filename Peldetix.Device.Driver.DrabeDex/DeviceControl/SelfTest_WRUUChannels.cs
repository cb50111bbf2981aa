/*
 * Builds the UU/UI channel self-test and a photomos average test as tables of three kinds of test
 * point, each filling strResult and Pass and then calling SendInfo. Offset points start the
 * zero-check procedure and read per-gain values from its CheckZero reply. Gain points start the
 * Vref check and read ppm deviations from its CalRef reply. Calibration-value points start nothing
 * and read comma-separated entries from the device's CalibInfo table. Each kind keeps every
 * constructed instance in a static list, and one CheckResultProc call evaluates the whole list, so
 * one reply serves all points of that kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using Peldetix.Device.Driver.DrabeDex.Devices;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public class SelfTest_WRUUChannels : SelfTestWR
    {
        public SelfTest_WRUUChannels() : base(eSelfTest.WRUUChannels, $"UU/UI ch", "")
        {
            #region TestPunkte

            // Only the first point of each kind (U1 G0 offset, U1 G0 gain, U1 G0 calibration
            // value) lacks SkipTestWhenInArray. Because CheckResultProc on any point walks its
            // kind's whole static list, that one call reports every point of the kind. Offset
            // limits are absolute in uV or uA, while gain, reference and shunt limits are in ppm.
            Table = new TestPunktWR[]
            {
                new TestPunktWR_IUchannelsOfs("OfsMeas.U1.G0", "U1", "Ofs= ", 0, 1500)  ,
                new TestPunktWR_IUchannelsOfs("OfsMeas.U1.G1", "U1", "Ofs= ", 1,  300){SkipTestWhenInArray = true} ,
                new TestPunktWR_IUchannelsOfs("OfsMeas.U1.G2", "U1", "Ofs= ", 2,   40){SkipTestWhenInArray = true} ,
                new TestPunktWR_IUchannelsOfs("OfsMeas.U1.G3", "U1", "Ofs= ", 3,    1){SkipTestWhenInArray = true}  ,

                new TestPunktWR_IUchannelsOfs("OfsMeas.U2.G0", "U2", "Ofs= ", 0, 1500){SkipTestWhenInArray = true}  ,
                new TestPunktWR_IUchannelsOfs("OfsMeas.U2.G1", "U2", "Ofs= ", 1,  300){SkipTestWhenInArray = true} ,
                new TestPunktWR_IUchannelsOfs("OfsMeas.U2.G2", "U2", "Ofs= ", 2,   40){SkipTestWhenInArray = true} ,
                new TestPunktWR_IUchannelsOfs("OfsMeas.U2.G3", "U2", "Ofs= ", 3,    1){SkipTestWhenInArray = true}  ,

                new TestPunktWR_IUchannelsOfs("OfsMeas.I1.G0", "I1", "Ofs= ", 0,  300){SkipTestWhenInArray = true} ,
                new TestPunktWR_IUchannelsOfs("OfsMeas.I1.G1", "I1", "Ofs= ", 1,  100){SkipTestWhenInArray = true} ,
                new TestPunktWR_IUchannelsOfs("OfsMeas.I1.G2", "I1", "Ofs= ", 2,   20){SkipTestWhenInArray = true} ,
                new TestPunktWR_IUchannelsOfs("OfsMeas.I1.G3", "I1", "Ofs= ", 3,    1){SkipTestWhenInArray = true}  ,

                new TestPunktWR_IUchannelsOfs("OfsMeas.I2.G0", "I2", "Ofs= ", 0, 1300){SkipTestWhenInArray = true}  ,
                new TestPunktWR_IUchannelsOfs("OfsMeas.I2.G1", "I2", "Ofs= ", 1,  100){SkipTestWhenInArray = true} ,
                new TestPunktWR_IUchannelsOfs("OfsMeas.I2.G2", "I2", "Ofs= ", 2,   20){SkipTestWhenInArray = true} ,
                new TestPunktWR_IUchannelsOfs("OfsMeas.I2.G3", "I2", "Ofs= ", 3,    1){SkipTestWhenInArray = true}  ,

                new TestPunktWR_IUchannelsGain("GainMeas.U1.G0", "U1", "Diff=", 0, 100) ,
                new TestPunktWR_IUchannelsGain("GainMeas.U1.G1", "U1", "Diff=", 1, 100){SkipTestWhenInArray = true} ,
                new TestPunktWR_IUchannelsGain("GainMeas.U1.G2", "U1", "Diff=", 2, 100){SkipTestWhenInArray = true} ,
                new TestPunktWR_IUchannelsGain("GainMeas.U1.G3", "U1", "Diff=", 3, 100){SkipTestWhenInArray = true} ,

                new TestPunktWR_IUchannelsGain("GainMeas.U2.G0", "U2", "Diff=", 0, 100){SkipTestWhenInArray = true} ,
                new TestPunktWR_IUchannelsGain("GainMeas.U2.G1", "U2", "Diff=", 1, 100){SkipTestWhenInArray = true} ,
                new TestPunktWR_IUchannelsGain("GainMeas.U2.G2", "U2", "Diff=", 2, 100){SkipTestWhenInArray = true} ,
                new TestPunktWR_IUchannelsGain("GainMeas.U2.G3", "U2", "Diff=", 3, 100){SkipTestWhenInArray = true} ,


                new TestPunktWR_CalibVals("CalVal.U1.G0  ", "U1_Ref_G0123", "Diff=", 1, 5000),
                new TestPunktWR_CalibVals("CalVal.U1.G1  ", "U1_Ref_G0123", "Diff=", 2, 5000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.U1.G2  ", "U1_Ref_G0123", "Diff=", 3,  500){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.U1.G3  ", "U1_Ref_G0123", "Diff=", 4,  400){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.U1.Vref", "U1_Ref_G0123", "Diff=", 0,  500){SkipTestWhenInArray = true},

                new TestPunktWR_CalibVals("CalVal.U2.G0  ", "U2_Ref_G0123", "Diff=", 1, 5000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.U2.G1  ", "U2_Ref_G0123", "Diff=", 2, 5000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.U2.G2  ", "U2_Ref_G0123", "Diff=", 3,  500){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.U2.G3  ", "U2_Ref_G0123", "Diff=", 4,  400){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.U2.Vref", "U2_Ref_G0123", "Diff=", 0,  500){SkipTestWhenInArray = true},

                new TestPunktWR_CalibVals("CalVal.I1.G0  ", "I1_Ref_G0123", "Diff=", 1, 1000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.I1.G1  ", "I1_Ref_G0123", "Diff=", 2, 1000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.I1.G2  ", "I1_Ref_G0123", "Diff=", 3,10000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.I1.G3  ", "I1_Ref_G0123", "Diff=", 4,10000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.I1.Vref", "I1_Ref_G0123", "Diff=", 0,  500){SkipTestWhenInArray = true},

                new TestPunktWR_CalibVals("CalVal.I2.G0  ", "I2_Ref_G0123", "Diff=", 1, 1000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.I2.G1  ", "I2_Ref_G0123", "Diff=", 2, 1000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.I2.G2  ", "I2_Ref_G0123", "Diff=", 3,10000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.I2.G3  ", "I2_Ref_G0123", "Diff=", 4,10000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.I2.Vref", "I2_Ref_G0123", "Diff=", 0,  500){SkipTestWhenInArray = true},

                new TestPunktWR_CalibVals("CalVal.U1.Ofs.G0", "U1_Ofs_0123", "Ofs= ", 0, 40000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.U1.Ofs.G1", "U1_Ofs_0123", "Ofs= ", 1,  5000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.U1.Ofs.G2", "U1_Ofs_0123", "Ofs= ", 2,   400){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.U1.Ofs.G3", "U1_Ofs_0123", "Ofs= ", 3,    50){SkipTestWhenInArray = true},

                new TestPunktWR_CalibVals("CalVal.U2.Ofs.G0", "U2_Ofs_0123", "Ofs= ", 0, 40000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.U2.Ofs.G1", "U2_Ofs_0123", "Ofs= ", 1,  5000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.U2.Ofs.G2", "U2_Ofs_0123", "Ofs= ", 2,   400){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.U2.Ofs.G3", "U2_Ofs_0123", "Ofs= ", 3,    50){SkipTestWhenInArray = true},

                new TestPunktWR_CalibVals("CalVal.I1.Ofs.G0", "I1_Ofs_0123", "Ofs= ", 0, 40000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.I1.Ofs.G1", "I1_Ofs_0123", "Ofs= ", 1,  5000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.I1.Ofs.G2", "I1_Ofs_0123", "Ofs= ", 2,   400){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.I1.Ofs.G3", "I1_Ofs_0123", "Ofs= ", 3,    50){SkipTestWhenInArray = true},

                new TestPunktWR_CalibVals("CalVal.I2.Ofs.G0", "I2_Ofs_0123", "Ofs= ", 0, 40000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.I2.Ofs.G1", "I2_Ofs_0123", "Ofs= ", 1,  5000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.I2.Ofs.G2", "I2_Ofs_0123", "Ofs= ", 2,   400){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.I2.Ofs.G3", "I2_Ofs_0123", "Ofs= ", 3,    50){SkipTestWhenInArray = true},

                new TestPunktWR_CalibVals("CalVal.I1.Shunt0", "I1_Mux_01", "Diff=", 0, 10000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.I1.Shunt1", "I1_Mux_01", "Diff=", 1, 10000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.I2.Shunt0", "I2_Mux_01", "Diff=", 0, 10000){SkipTestWhenInArray = true},
                new TestPunktWR_CalibVals("CalVal.I2.Shunt1", "I2_Mux_01", "Diff=", 1, 10000){SkipTestWhenInArray = true},
            };
            #endregion
        }

        class TestPunktWR_IUchannelsOfs : TestPunktWRProc
        {
            /// <summary>
            /// Every instance ever constructed is appended here, and CheckResultProc iterates this
            /// list rather than only itself.
            /// </summary>
            private static readonly List<TestPunktWR_IUchannelsOfs> AllTest = new ();
            private Dictionary<string, string> ProcResult;

            public TestPunktWR_IUchannelsOfs(string bez, string module, string txt, int gain, double lim) : base(bez, "")
            {
                // The "Sum" prefix makes Module equal the first field of a reply segment, for
                // example "SumU1", which is the dictionary key.
                Module = "Sum" + module;
                Limit = lim;
                Gain = gain;
                Txt = txt;

                AllTest.Add(this);

                // Each instance binds its own NewData as reply handler and requests the zero-check
                // procedure as start command.
                NewProcData = NewData;
                StartCommand = WRMP.WRMP_Zero_Check;
            }

            bool NewData(string data)
            {
                // Only a reply containing "CheckZero" is taken. A fresh dictionary replaces any
                // earlier one, and Add throws if the reply holds the same module twice.
                if (data.Contains("CheckZero"))
                {
                    ProcResult = new Dictionary<string, string>();

                    foreach (var s in data.Split(';').Where(s => s.StartsWith("Sum")))
                    {
                        var ss = s.Split(',');

                        // The key is the segment's first comma field and the value is the whole
                        // segment, with the gain fields still attached.
                        ProcResult.Add(ss[0], s);
                    }
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Reads this instance's ProcResult for every listed point, so this instance must
            /// already have stored a CheckZero reply. A module missing from the reply makes the
            /// dictionary lookup throw.
            /// </summary>
            public override void CheckResultProc()
            {
                foreach (var t in AllTest)
                {
                    // Field 0 is the module name, so gain g sits at field g+1. For example,
                    // "SumU1,812.0,40.2,3.1,0.4" with Gain 1 yields "40.2".
                    var  s = ProcResult[t.Module].Split(',')[t.Gain + 1];
                    // A module containing "I" (SumI1, SumI2) is a current channel and is shown in
                    // uA; the others are shown in uV.
                    string Unit = t.Module.Contains("I") ? "uA" : "uV";

                    // If parsing fails, strResult and Pass keep their previous values, but
                    // SendInfo still reports the point.
                    if (Double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var u))
                    {
                        t.strResult = ToString_bez_res(t.Bez, $"{t.Txt} {u,6:F1} {Unit}  (Lim={t.Limit,6:F0} {Unit})");
                        // The comparison is strict: with limit 1500, -1499.9 passes and exactly
                        // 1500 fails.
                        t.Pass = Math.Abs(u) < t.Limit;
                    }

                    t.SendInfo();
                }

            }
        }


        class TestPunktWR_IUchannelsGain : TestPunktWRProc
        {
            private static readonly List<TestPunktWR_IUchannelsGain> AllTest = new ();
            private Dictionary<string, string> ProcResult;

            public TestPunktWR_IUchannelsGain(string bez, string module, string txt, int gain, double lim_ppm) : base(bez, "")
            {
                // The "Vref" prefix matches the module key in the CalRef reply, for example
                // "VrefU2".
                Module = "Vref" + module;
                Limit = lim_ppm;
                Gain = gain;

                AllTest.Add(this);

                NewProcData = NewData;
                StartCommand = WRMP.WRMP_Vref_check;
                Txt = txt;
            }

            bool NewData(string data)
            {
                // Same handling as the offset reply, but triggered by "CalRef" and keeping only
                // segments that start with "Vref".
                if (data.Contains("CalRef"))
                {
                    ProcResult = new Dictionary<string, string>();

                    foreach (var s in data.Split(';').Where(s => s.StartsWith("Vref")))
                    {
                        var ss = s.Split(',');

                        ProcResult.Add(ss[0], s);
                    }
                    return true;
                }

                return false;
            }

            public override void CheckResultProc()
            {
                foreach (var t in AllTest)
                {
                    if (Double.TryParse(ProcResult[t.Module].Split(',')[t.Gain + 1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var u))
                    {
                        // The value is in ppm and is shown as a percentage. For example, u=250
                        // gives 0.00025, printed by P4 as 0.0250 %, while limit 100 prints as 0.01
                        // %. Since |250| is not below 100, this example fails.
                        t.strResult = ToString_bez_res(t.Bez, $"{t.Txt} {u*1e-6,10:P4}   (Lim={t.Limit*1e-6,9:P2})");
                        t.Pass = Math.Abs(u) < t.Limit;
                    }
                    t.SendInfo();
                }
            }

        }
        
        class TestPunktWR_CalibVals : TestPunktWRProc
        {
            /// <summary>
            /// Shared by every instance of this class, including those built by SelfTest_PhotoMos,
            /// so one CheckResultProc call covers both tables if both were constructed.
            /// </summary>
            private static readonly List<TestPunktWR_CalibVals> AllTest = new ();

            /// <summary>
            /// Chooses the evaluation path: true for grid averages over a Selection, false for a
            /// single indexed field.
            /// </summary>
            private readonly bool PhMosTest;
            private readonly string Selection;

            /// <summary>
            /// Gain here is a direct field index into the stored string, which has no name field.
            /// Reference entries use 1 to 4 for G0 to G3 and 0 for Vref.
            /// </summary>
            public TestPunktWR_CalibVals(string bez, string module, string txt, int gain, double lim_ppm) : base(bez, "")
            {
                Module = module ?? "";
                Limit = lim_ppm;
                Gain = gain;

                AllTest.Add(this);

                // No reply handler and no start command are set, because the values are read from
                // CalibInfo in CheckResultProc.
                NewProcData = null;
                StartCommand = null;
                Txt = txt;
                PhMosTest = false;
            }

            /// <summary>
            /// Used for grid averages. Gain keeps its default here, and Selection lists the
            /// two-digit p,m positions to average.
            /// </summary>
            public TestPunktWR_CalibVals(string bez, string module, string txt, string Sel, double lim_ppm) : base(bez, "")
            {
                Module = module ?? "";
                Limit = lim_ppm;
                Selection = Sel;
                
                AllTest.Add(this);

                NewProcData = null;
                StartCommand = null;
                
                Txt = txt;
                PhMosTest = true;
            }

            public override void CheckResultProc()
            {
                var ht = DeviceControlDev.GetInstance().Device.Parameter.CalibInfo;

                foreach (var t in AllTest)
                {
                    if (t.PhMosTest)
                    {
                        var s = ht[t.Module].ToString();

                        double u = 0;

                        // A stored string without exactly 16 fields leaves all grid values at 0,
                        // so the average is then 0.
                        SelfTest_PhotomosUofs.PhMosOfs o = new (s);

                       var Sels = t.Selection.Split(',');

                        foreach(var ss in Sels)
                        {
                            // Each selection item is two digits, p then m. For example, "21" gives
                            // p=2 and m=1, which is grid index 9.
                            int p = Convert.ToInt32(ss.Substring(0, 1));
                            int m = Convert.ToInt32(ss.Substring(1, 1));


                            u += o.GetValue(p,m);
                        }


                        // The sum is divided by the item count. For example, "20,21,22,23"
                        // averages slots 8 to 11.
                        var uu = u/Sels.Length;

                        t.strResult = ToString_bez_res(t.Bez, $"{t.Txt} {uu,7:F1} uV  (Lim={t.Limit,4:F0} uV) [{t.Selection}]");
                        t.Pass = Math.Abs(uu) < t.Limit;

                    }
                    else
                    {
                        // The field index is Gain itself, not Gain+1, because calibration strings
                        // carry no leading module name.
                        if (Double.TryParse((ht[t.Module].ToString() ?? string.Empty).Split(',')[t.Gain], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var u))
                        {
                            // Text containing "Ofs" selects an absolute comparison in uA or uV.
                            // "Diff=" entries, including the shunt entries, take the ratio path.
                            if (t.Txt.Contains("Ofs"))
                            {
                                string Unit = t.Module.Contains("I") ? "uA" : "uV";

                                t.strResult = ToString_bez_res(t.Bez, $"{t.Txt} {u,9:F1} {Unit}  (Lim={t.Limit,9:F0} {Unit})");
                                t.Pass = Math.Abs(u) < t.Limit;
                            }
                            else
                            {
                                // The stored value is a fraction and the limit is converted from
                                // ppm. For example, stored 0.0012 prints as 0.1200 %, and against
                                // limit 5000 ppm (0.005) it passes.
                                t.strResult = ToString_bez_res(t.Bez, $"{t.Txt} {u,9:P4}  (Lim={t.Limit*1e-6,9:P2})");
                                t.Pass = Math.Abs(u) < t.Limit*1e-6;
                            }
                        }
                    }

                    // SendInfo runs for every point, even when parsing failed and nothing was set.
                    t.SendInfo();
                }
            }
        }


        /// <summary>
        /// This nested test reuses the WRUUChannels self-test identifier and adds only
        /// calibration-value points in their grid-average form.
        /// </summary>
        public class SelfTest_PhotoMos : SelfTestWR
        {
            public SelfTest_PhotoMos() : base(eSelfTest.WRUUChannels, $"PhM PRxx", "")
            {
                #region TestPunkte

                // Each selection takes one row (first digit fixed, "1x") or one column (second
                // digit fixed, "x1") of the 4×4 grid. H entries read U1_PhMOfs_xy and X entries
                // read U2_PhMOfs_xy, and the average must stay below 8 uV.
                Table = new TestPunktWR[]
                {
                   new TestPunktWR_CalibVals("PhM_H_1x_PR16", "U1_PhMOfs_xy", "Avg=", "10,11,12,13", 8){SkipTestWhenInArray = true},
                   new TestPunktWR_CalibVals("PhM_H_2x_PR15", "U1_PhMOfs_xy", "Avg=", "20,21,22,23", 8){SkipTestWhenInArray = true},
                   new TestPunktWR_CalibVals("PhM_H_3x_PR14", "U1_PhMOfs_xy", "Avg=", "30,31,32,33", 8){SkipTestWhenInArray = true},
                   new TestPunktWR_CalibVals("PhM_H_0x_PR13", "U1_PhMOfs_xy", "Avg=", "00,01,02,03", 8){SkipTestWhenInArray = true},
                                                                                                      
                   new TestPunktWR_CalibVals("PhM_H_x1_PR20", "U1_PhMOfs_xy", "Avg=", "01,11,21,31", 8){SkipTestWhenInArray = true},
                   new TestPunktWR_CalibVals("PhM_H_x2_PR19", "U1_PhMOfs_xy", "Avg=", "02,12,22,32", 8){SkipTestWhenInArray = true},
                   new TestPunktWR_CalibVals("PhM_H_x3_PR18", "U1_PhMOfs_xy", "Avg=", "03,13,23,33", 8){SkipTestWhenInArray = true},
                   new TestPunktWR_CalibVals("PhM_H_x0_PR17", "U1_PhMOfs_xy", "Avg=", "00,10,20,30", 8){SkipTestWhenInArray = true},
                                                                                                      
                   new TestPunktWR_CalibVals("PhM_X_1x_PR9" , "U2_PhMOfs_xy", "Avg=", "10,11,12,13", 8){SkipTestWhenInArray = true},
                   new TestPunktWR_CalibVals("PhM_X_2x_PR8" , "U2_PhMOfs_xy", "Avg=", "20,21,22,23", 8){SkipTestWhenInArray = true},
                   new TestPunktWR_CalibVals("PhM_X_3x_PR7" , "U2_PhMOfs_xy", "Avg=", "30,31,32,33", 8){SkipTestWhenInArray = true},
                   new TestPunktWR_CalibVals("PhM_X_0x_PR6" , "U2_PhMOfs_xy", "Avg=", "00,01,02,03", 8){SkipTestWhenInArray = true},
                                                                                                      
                   new TestPunktWR_CalibVals("PhM_X_x1_PR5" , "U2_PhMOfs_xy", "Avg=", "01,11,21,31", 8){SkipTestWhenInArray = true},
                   new TestPunktWR_CalibVals("PhM_X_x2_PR4" , "U2_PhMOfs_xy", "Avg=", "02,12,22,32", 8){SkipTestWhenInArray = true},
                   new TestPunktWR_CalibVals("PhM_X_x3_PR3" , "U2_PhMOfs_xy", "Avg=", "03,13,23,33", 8){SkipTestWhenInArray = true},
                   new TestPunktWR_CalibVals("PhM_X_x0_PR2" , "U2_PhMOfs_xy", "Avg=", "00,10,20,30", 8){SkipTestWhenInArray = true},
                };
                #endregion
            }

        }
    }
}
