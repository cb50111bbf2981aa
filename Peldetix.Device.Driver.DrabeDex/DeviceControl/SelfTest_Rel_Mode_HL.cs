using System;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    /// <summary>
    /// Relay test in mode HL: both supplies drive, and each H power relay is measured together
    /// with its X counterpart on the same path, at 5 A and 20 A like the power test.
    /// </summary>
    public class SelfTest_Rel_Mode_HL : SelfTestWR
    {
        public SelfTest_Rel_Mode_HL() : base(eSelfTest.WRTest_RT, "Relais Mode HL Test", "RHL")
        {
            Table = new TestPunktWR[]
            {
                new TestPunkt_Rel_Mode_HL("RHL.1+ ", "Re23/Re2 ", "H12-13/S2-1", "X12-13/S2-1", " 5"),
                new TestPunkt_Rel_Mode_HL("RHL.1++", "Re23/Re2 ", "H12-13/S2-1", "X12-13/S2-1", "20"),
                new TestPunkt_Rel_Mode_HL("RHL.2+ ", "Re26/Re7 ", "H23-20/S3-2", "X23-20/S3-2", " 5"),
                new TestPunkt_Rel_Mode_HL("RHL.2++", "Re26/Re7 ", "H23-20/S3-2", "X23-20/S3-2", "20"),
                new TestPunkt_Rel_Mode_HL("RHL.3+ ", "Re28/Re10", "H30-31/S0-3", "X30-31/S0-3", " 5"),
                new TestPunkt_Rel_Mode_HL("RHL.3++", "Re28/Re10", "H30-31/S0-3", "X30-31/S0-3", "20"),
                new TestPunkt_Rel_Mode_HL("RHL.0+ ", "Re32/Re13", "H01-02/S1-0", "X01-02/S1-0", " 5"),
                new TestPunkt_Rel_Mode_HL("RHL.0++", "Re32/Re13", "H01-02/S1-0", "X01-02/S1-0", "20"),
            };
        }

        private class TestPunkt_Rel_Mode_HL : SelfTest_Rel_Pwr.TestPunkt_Rel_Pwr
        {
            public TestPunkt_Rel_Mode_HL(string bez, string Caption, string relH, string relX, string itest) :
                base(bez, Caption, eTestRT.PS_LH, itest, relH, relX)
            {
                RelByNames = "R:RE18";
            }
        }
    }

    /// <summary>
    /// Cleans the relays of the mode HL paths: each relay pair is switched repeatedly, then
    /// measured in mode HL.
    /// </summary>
    public class SelfTest_Rel_Mode_HL_Clean : SelfTest_Rel_Clean
    {
        public SelfTest_Rel_Mode_HL_Clean() : base(eSelfTest.WRClean_H, "Relais Mode HL Clean", "RHLC")
        {
            Table = new TestPunktWR[]
            {
                new TestPunkt_Rel_Mode_HL_Clean("RHLC.1", "Re23 ", "H12-13/S2-1", "X12-13/S2-1"),
                new TestPunkt_Rel_Mode_HL_Clean("RHLC.2", "Re26 ", "H23-20/S3-2", "X23-20/S3-2"),
                new TestPunkt_Rel_Mode_HL_Clean("RHLC.3", "Re28 ", "H30-31/S0-3", "X30-31/S0-3"),
                new TestPunkt_Rel_Mode_HL_Clean("RHLC.0", "Re32 ", "H01-02/S1-0", "X01-02/S1-0"),
            };
        }

        private class TestPunkt_Rel_Mode_HL_Clean : TestPunkt_Rel_Clean
        {
            public TestPunkt_Rel_Mode_HL_Clean(string bez, string Caption, string relH, string relX) :
                base(bez, Caption, eTestRT.PS_LH, "5", relH, relX)
            {
                RelByNames = "R:RE18";
            }
        }
    }

    /// <summary>
    /// Test of the measuring cables: the clamps of each side are joined, and the loop through
    /// current and sense leads is measured; it must stay below 1 Ohm.
    /// </summary>
    public class SelfTest_Cable : SelfTestWR
    {
        private static readonly Ranges Rng_Cable = new Ranges(new LowerUpperPair(0, 1.0));

        public SelfTest_Cable() : base(eSelfTest.WRCable, "WR Cable", "Cab")
        {
            Table = new TestPunktWR[]
            {
                new TestPunktCable("Cab.H1-2", "H1-H2 ", eTestRT.PS_Hh, "H1-2/S1-2", null),
                new TestPunktCable("Cab.H3-0", "H3-H0 ", eTestRT.PS_Hh, "H3-0/S3-0", null),
                new TestPunktCable("Cab.X1-2", "X1-X2 ", eTestRT.PS_Ll, null, "X1-2/S1-2"),
                new TestPunktCable("Cab.X3-0", "X3-X0 ", eTestRT.PS_Ll, null, "X3-0/S3-0"),
            };
        }

        private class TestPunktCable : TestPunktWR
        {
            public TestPunktCable(string bez, string Caption, eTestRT test, string relH, string relX) :
                base(bez, Caption, test, "1", relH, relX)
            {
                Ranges = Rng_Cable;
            }

            public override void CheckResult(System.Collections.Generic.Dictionary<string, GotResult> results)
            {
                if (results.Count == 0) return;

                LoadWRResult(results, "R1");
                Value = GetChR().R;
                Pass = RinRange(Result);
                strResult = ToString($"R= {Value,6:F3} Ohm");
                SendInfo();
            }
        }
    }
}
