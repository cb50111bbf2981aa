/*
 * Defines a clean test point that builds a repeated command sequence from its caption and reports
 * resistance as two readings side by side. CheckResult shows the results stored under R1 and R2,
 * while Value and Pass are set after R2 is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.Lib;
using mA = Peldetix.Device.Driver.DrabeDex;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public class SelfTest_Rel_Clean : SelfTestWR
    { 
        public SelfTest_Rel_Clean(eSelfTest eST, string Cap, string prefix) : base(eST, Cap, prefix)
        {
        }

        public class TestPunkt_Rel_Clean : TestPunktWR
        {
            public mATOSCommand CleanCmd;

            public TestPunkt_Rel_Clean(string bez, string Caption, 
                eTestRT test, string Itest, string relH, string relX) : 
                base(bez, Caption, test, Itest, relH, relX)
            {
                Ranges = ResRel;

                List<string> cmds = new();
                // Trimming and upper-casing turns a padded caption such as "Re2      " into "RE2".
                // The loop then adds "R:RE2", "W:50", "S:RE2" and "W:50" five times, giving 20
                // strings in all.
                string r = Caption.Trim().ToUpper();
                for (int i=0; i<5; i++)
                {
                    cmds.Add("R:" + r); cmds.Add("W:50");
                    cmds.Add("S:" + r); cmds.Add("W:50");
                }

                CleanCmd = new WRRelByName(cmds.ToArray());
            }

            public string FormatCleanValues(GotResultWR res1, GotResultWR res2)
            {
                // An entry of another type also ends up here, because as yields null for it. A
                // missing key throws before this method is reached.
                if (res1 == null || res2 == null) return ToString("NaN ");
                var v1 = isCh1 ? res1.CHR_1 : res1.CHR_2;
                var v2 = isCh1 ? res2.CHR_1 : res2.CHR_2;

                // Each R is scaled by 1000 and written five wide with two decimals, so an R of
                // 0.0123 becomes "12.30m".
                return ToString($"R= {v1.R* 1000,5:F2}m" +  
                     $" -> {v2.R*1000,5:F2}m");
            }

            public override void CheckResult(Dictionary<string, GotResult> results)
            {
                // An empty dictionary leaves Value, Pass and strResult unchanged and sends no
                // info.
                if (results.Count == 0) return;

                LoadWRResult(results, "R2");

                Value = GetChR(Result).R;
                Pass = RinRange(Result);
                strResult = FormatCleanValues(
                    results["R1"] as GotResultWR,
                    results["R2"] as GotResultWR);
                SendInfo();
            }
        }
     }
}
