using System;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    /// <summary>
    /// Self-test of the AC source: the H switch PR16 is closed and the voltage at the TR input is
    /// measured at each test voltage; it must lie within 4 % of the set voltage.
    /// </summary>
    public class SelfTest_AC : SelfTestTR
    {
        private static readonly Ranges Rng_AC = new Ranges(new LowerUpperPair(0.96, 1.04));

        public SelfTest_AC() : base(eSelfTest.TRTest_AC, "TR AC", "AC")
        {
            Table = new TestPunktTR[]
            {
                new TestPunktAC("AC.1V  ", "Ut 1V   ", "1"),
                new TestPunktAC("AC.4V  ", "Ut 4V   ", "4"),
                new TestPunktAC("AC.10V ", "Ut 10V  ", "10"),
                new TestPunktAC("AC.40V ", "Ut 40V  ", "40"),
                new TestPunktAC("AC.100V", "Ut 100V ", "100"),
                new TestPunktAC("AC.250V", "Ut 250V ", "250"),
            };
        }

        /// <summary>
        /// Closed H switch at test voltage utest: Value is U1 / Ut.
        /// </summary>
        public class TestPunktAC : SelfTest_Imp.TestPunktImp_Low_H
        {
            public TestPunktAC(string bez, string caption, string utest) : base(bez, caption, "H1-2/S1-2")
            {
                Utest = utest;
                Ranges = Rng_AC;
            }

            public override void CheckResult(GotResultTR result)
            {
                if (result == null)
                    return;

                Result = result;
                Value = result.U1.Magnitude / GetUtestValue.Utest_V;
                Pass = Ranges.inRange(0.0, Value);
                strResult = ToString($"U={result.U1.Magnitude,6:F2}V  U/Ut={Value,6:F3}");
                SendInfo();
            }
        }
    }

    /// <summary>
    /// Adjustment view of the AC source: the same closed-switch measurement on the H and the X
    /// side at 10 V, reporting the factor U1/Ut to apply, with no pass/fail verdict.
    /// </summary>
    public class SelfTest_AC_adj : SelfTestTR
    {
        public SelfTest_AC_adj() : base(eSelfTest.TRTest_AC, "TR AC adj", "ACadj")
        {
            Table = new TestPunktTR[]
            {
                new TestPunktACadj_H("ACadj.H", "H 10V   ", "H1-2/S1-2"),
                new TestPunktACadj_X("ACadj.X", "X 10V   ", "X1-2/S1-2"),
            };
        }

        private static void ShowFactor(TestPunktTR tp, GotResultTR result)
        {
            if (result == null)
                return;

            tp.Result = result;
            tp.Value = tp.GetUtestValue.Utest_V / result.U1.Magnitude;
            tp.Pass = null;
            tp.strResult = tp.ToString($"U={result.U1.Magnitude,6:F3}V  adj={tp.Value,6:F4}");
            tp.SendInfo();
        }

        private class TestPunktACadj_H : SelfTest_Imp.TestPunktImp_Low_H
        {
            public TestPunktACadj_H(string bez, string caption, string relH) : base(bez, caption, relH)
            {
                Utest = "10";
            }

            public override void CheckResult(GotResultTR result) => ShowFactor(this, result);
        }

        private class TestPunktACadj_X : SelfTest_Imp.TestPunktImp_Low_X
        {
            public TestPunktACadj_X(string bez, string caption, string relX) : base(bez, caption, relX)
            {
                Utest = "10";
            }

            public override void CheckResult(GotResultTR result) => ShowFactor(this, result);
        }
    }
}
