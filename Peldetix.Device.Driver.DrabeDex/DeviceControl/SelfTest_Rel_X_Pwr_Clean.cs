/*
 * Sets up the X-side clean test as eight test points built on TestPunkt_Rel_Clean, with test type
 * PS_Ll, Itest "5" and relH null. Each point runs the fivefold command sequence derived from its
 * caption and judges the R2 result. Unlike the H clean test, the owning class itself derives from
 * SelfTest_Rel_Clean.
 */
using System;
using mA = Peldetix.Device.Driver.DrabeDex;
using Peldetix.Device.Driver.Lib;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
  public class SelfTest_Rel_X_Pwr_Clean : SelfTest_Rel_Clean
    { 
        public SelfTest_Rel_X_Pwr_Clean() : base(eSelfTest.WRClean_X,"Relais X Pwr Clean", "RXC")
        { 
            // Captions are padded with spaces, which the base constructor trims before building
            // commands, so "Re10     " yields "RE10".
            Table = new TestPunktWR[]
            {
                new TestPunkt_Rel_X_Pwr_Clean("RXC.X1+" ,"Re2      " ,"X12-13/S2-1"),
                new TestPunkt_Rel_X_Pwr_Clean("RXC.X1-" ,"Re3      " ,"X12-13/S1-3"),
                new TestPunkt_Rel_X_Pwr_Clean("RXC.X2+" ,"Re7      " ,"X23-20/S3-2"),
                new TestPunkt_Rel_X_Pwr_Clean("RXC.X2-" ,"Re8      " ,"X23-20/S2-0"),
                new TestPunkt_Rel_X_Pwr_Clean("RXC.X3+" ,"Re10     " ,"X30-31/S0-3"),
                new TestPunkt_Rel_X_Pwr_Clean("RXC.X3-" ,"Re11     " ,"X30-31/S3-1"),
                new TestPunkt_Rel_X_Pwr_Clean("RXC.X0+" ,"Re13     " ,"X01-02/S1-0"),
                new TestPunkt_Rel_X_Pwr_Clean("RXC.X0-" ,"Re14     " ,"X01-02/S0-2")
            };
        }
        private class TestPunkt_Rel_X_Pwr_Clean : TestPunkt_Rel_Clean
        {
            public TestPunkt_Rel_X_Pwr_Clean(String bez, string Caption, string relX) : 
                base(bez, Caption, eTestRT.PS_Ll, 
                               "5", null, relX)
            {
                RelByNames = "R:RE18";
                Ranges = ResRel;
            }
        }
    }
}
