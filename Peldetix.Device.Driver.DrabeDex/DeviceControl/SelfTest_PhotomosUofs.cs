/*
 * Measures and optionally corrects the photomos offset voltages of a 4×4 grid of p,m positions on
 * two channels. Each test point switches the relays for one position, reads the two channel
 * voltages and either checks them against ±0.8 or, in adjust mode, adds them to the stored
 * offsets. In adjust mode the new offsets are written to the device with WR_UU_PhotomosOffset and
 * checked against ±8. PhMosOfs holds the 16 stored values for one channel as a comma-separated
 * string, indexed by p*4+m.
 */
using Peldetix.Device.Driver.DrabeDex.Devices;
using System;
using System.Collections.Generic;
using System.Text;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public class SelfTest_PhotomosUofs : SelfTestWR
    {
        private const string PREFIX = "PhMUofs";

        /// <summary>
        /// The narrow ±0.8 limits judge a plain measurement; the wide ±8 limits judge the
        /// cumulative offset written during adjustment.
        /// </summary>
        private static readonly Ranges Rngd_Uofs = new Ranges(new LowerUpperPair(-0.8, +0.8));
        private static readonly Ranges Rnga_Uofs = new Ranges(new LowerUpperPair(-8.0, +8.0));

        public bool Adjust { get; init; }
        public SelfTest_PhotomosUofs(bool adjust = false) : base(eSelfTest.WRCable, $"PhM Uofs {(adjust ? "Adjust" : "")} ", PREFIX)
        {
            Adjust = adjust;

            // Sixteen points cover every p,m pair from 0 to 3, one for each slot in PhMosOfs.
            Table = new[]
            {
                new TestPunktUofs(0,0, adjust),
                new TestPunktUofs(0,1, adjust),
                new TestPunktUofs(0,2, adjust),
                new TestPunktUofs(0,3, adjust),

                new TestPunktUofs(1,0, adjust),
                new TestPunktUofs(1,1, adjust),
                new TestPunktUofs(1,2, adjust),
                new TestPunktUofs(1,3, adjust),

                new TestPunktUofs(2,0, adjust),
                new TestPunktUofs(2,1, adjust),
                new TestPunktUofs(2,2, adjust),
                new TestPunktUofs(2,3, adjust),

                new TestPunktUofs(3,0, adjust),
                new TestPunktUofs(3,1, adjust),
                new TestPunktUofs(3,2, adjust),
                new TestPunktUofs(3,3, adjust)

            };
        }

        class TestPunktUofs : TestPunktWR
        {

            readonly int P;
            readonly int M;
            readonly bool Adjust;

            public TestPunktUofs(int p, int m, bool adjust)
                : this($"{PREFIX}.{p}{m}", $"Uofs {p}-{m}", $"H-1230/S{p}-{m}", $"X-1230/S{p}-{m}")
            {
                P = p;
                M = m;
                Adjust = adjust;

                // The adjust flag picks both the limits and, in CheckResult, the branch, so one
                // instance either checks or adjusts and never does both.
                Ranges = adjust ? Rnga_Uofs : Rngd_Uofs;
            }

            private TestPunktUofs(string bez, string Caption, string relH, string relX)
                : base($"{bez}", Caption, eTestRT.PS_Lhl, "0", relH, relX)
            {
                Add = WRMeasureTime.CreateMeasureTime("Cont A10");
            }

            public override void CheckResult(Dictionary<string, GotResult> results)
            {
                // With no results the method returns before SendInfo, so nothing is reported for
                // this point.
                if (results.Count == 0)
                {
                    return;
                }

                LoadWRResult(results, "R1");

                // Both channel voltages are scaled by 1e6, which matches the "u" suffix in the
                // result text.
                var u1 = Result.CHR_1.U*1e6;
                var u2 = Result.CHR_2.U*1e6;
                Value = GetChR(Result).R;

                if (Adjust)
                {
                    UofsUpdate(u1, u2);
                }
                else
                {
                    Pass = Ranges.inRange(0, u1) && Ranges.inRange(0, u2);
                    strResult = ToString_bez_res(Bez, $"{Caption}  U1d={u1,5:F2}u  U2d={u2,5:F2}u {(Adjust ? "adj" : "")}");
                }

                SendInfo();
            }

            private void UofsUpdate(double u1, double u2)
            {
                var ht = DeviceControlDev.GetInstance().Device.Parameter.CalibInfo;
                ht.TryGetValue("U1_PhMOfs_xy", out object old1);
                ht.TryGetValue("U2_PhMOfs_xy", out object old2);

                PhMosOfs o1 = new (old1);
                PhMosOfs o2 = new (old2);

                // The measured residual is added to the stored offset, for example stored 1.20
                // plus measured -0.35 gives 0.85, which is then sent to the device.
                var Ofsh = o1.GetValue(P, M) + u1;
                var Ofsx = o2.GetValue(P, M) + u2;

                // Channel 1 receives the U1 total and channel 2 the U2 total, for the same p,m
                // slot.
                new WR_UU_PhotomosOffset(1, P, M, Ofsh).ExecCommand();

                new WR_UU_PhotomosOffset(2, P, M, Ofsx).ExecCommand();

                strResult = ToString_bez_res(Bez, $"{Caption}  U1a={Ofsh,5:F2}u  U2a={Ofsx,5:F2}u {(Adjust ? "adj" : "")}");

                // In adjust mode, pass is judged on the new cumulative offsets, not on the
                // measured residuals.
                Pass = Ranges.inRange(0, Ofsh) && Ranges.inRange(0, Ofsx);
                DeviceControlDev.GetInstance().SetMAtosSysInfo(98);
                DeviceControlDev.GetInstance().GetMAtosSysInfo(98);

                DeviceControlDev.GetInstance().GetMAtosSysInfo(5);
            }
        }

        public class PhMosOfs
        {
            /// <summary>
            /// Holds 16 values in row order, so p and m must each be 0 to 3. A position that is
            /// never parsed stays 0.
            /// </summary>
            readonly double[] Values = new double[16];

            public PhMosOfs(string s) => Parse(s);
            /// <summary>
            /// A null object leaves all 16 values at 0.
            /// </summary>
            public PhMosOfs(object s)
            {
                if (s != null)
                {
                    Parse(s.ToString());
                }
            }

            public override string ToString()
            {
                StringBuilder sb = new ();

                foreach (var v in Values)
                {
                    sb.Append($"{v:F1},");
                }

                return sb.ToString().TrimEnd(',');
            }

            public void Parse(string s)
            {
                if (string.IsNullOrEmpty(s))
                {
                    return;
                }

                var ss = s.Split(',');

                // Any count other than 16 fields leaves the values unchanged rather than partly
                // filled.
                if (ss.Length == 16)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        Values[i] = Double.Parse(ss[i]);
                    }
                }
            }

            /// <summary>
            /// For example, p=2 and m=3 map to index 11.
            /// </summary>
            public double GetValue(int p, int m) => Values[p * 4 + m];
            public void SetValue(int p, int m, double Val) => Values[p * 4 + m] = Val;
        }
    }
}
