/*
 * Sets up the H-side clean test as eight test points. Each reuses the command sequence and
 * two-result check of SelfTest_Rel_Clean.TestPunkt_Rel_Clean, with test type PS_Lh, Itest "5" and
 * relX null. The owning class derives from SelfTestWR directly, so only the test points share the
 * clean logic.
 */
using System;
using mA = Peldetix.Device.Driver.DrabeDex;
using Peldetix.Device.Driver.Lib;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
  public class SelfTest_Rel_H_Pwr_Clean : SelfTestWR
    { 
        public SelfTest_Rel_H_Pwr_Clean() : base(eSelfTest.WRClean_H,"Relais H Pwr Clean", "RHC")
        { 
            Table = new TestPunktWR[]
            {
                new TestPunkt_Rel_H_Pwr_Clean("RHC.H1+","Re23 ","H12-13/S2-1"),
                new TestPunkt_Rel_H_Pwr_Clean("RHC.H1-","Re24 ","H12-13/S1-3"),
                new TestPunkt_Rel_H_Pwr_Clean("RHC.H2+","Re26 ","H23-20/S3-2"),
                new TestPunkt_Rel_H_Pwr_Clean("RHC.H2-","Re27 ","H23-20/S2-0"),
                new TestPunkt_Rel_H_Pwr_Clean("RHC.H3+","Re28 ","H30-31/S0-3"),
                new TestPunkt_Rel_H_Pwr_Clean("RHC.H3-","Re29 ","H30-31/S3-1"),
                new TestPunkt_Rel_H_Pwr_Clean("RHC.H0+","Re32 ","H01-02/S1-0"),
                new TestPunkt_Rel_H_Pwr_Clean("RHC.H0-","Re33 ","H01-02/S0-2")
            };
        }

        
        private class TestPunkt_Rel_H_Pwr_Clean : SelfTest_Rel_Clean.TestPunkt_Rel_Clean
        {
            public TestPunkt_Rel_H_Pwr_Clean(String bez, string Caption, 
                string relH) : base(bez, Caption, eTestRT.PS_Lh, 
                               "5", relH, null)
            {
                // Assigned after the base constructor has run, so this value is the one left in
                // place. Every point in this table carries the same string.
                RelByNames = "R:RE18";
                Ranges = ResRel;
            }
        }
    }
}
