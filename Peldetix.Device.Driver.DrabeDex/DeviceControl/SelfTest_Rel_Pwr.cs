/*
 * Builds a resistance test over the H and X paths, with one test point per relay and Itest value,
 * and checks each reading against ResRel. TestPunkt_Rel_Pwr holds the shared check and reads a
 * single result stored under R1. The H and X subclasses differ only in their test type and in
 * which of relH or relX they pass, the other being null. Both set RelByNames to the same string.
 */
using System;
using System.Collections.Generic;
using Peldetix.Device.Driver.Lib;
using Peldetix.Device.Driver.DrabeDex.Devices;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public class SelfTest_Rel_Pwr : SelfTestWR
    {
        public SelfTest_Rel_Pwr() : base(eSelfTest.WRTest_RT, "Relais Pwr Test", "RPwr")
        { 
            // There are 32 points: eight H relays and eight X relays, each listed twice, once with
            // Itest " 5" and once with "20". A doubled sign in the name marks the second entry.
            // The leading space in " 5" and the padded names and captions are passed on exactly as
            // written.
            Table = new TestPunktWR[]
            {
                new TestPunkt_Rel_H_Pwr("RPwr.H1+ " ,"Re23 " ,"H12-13/S2-1"," 5"),
                new TestPunkt_Rel_H_Pwr("RPwr.H1++" ,"Re23 " ,"H12-13/S2-1","20"),

                new TestPunkt_Rel_H_Pwr("RPwr.H1- " ,"Re24 " ,"H12-13/S1-3"," 5"),
                new TestPunkt_Rel_H_Pwr("RPwr.H1--" ,"Re24 " ,"H12-13/S1-3","20"),

                new TestPunkt_Rel_H_Pwr("RPwr.H2+ " ,"Re26 " ,"H23-20/S3-2"," 5"),
                new TestPunkt_Rel_H_Pwr("RPwr.H2++" ,"Re26 " ,"H23-20/S3-2","20"),

                new TestPunkt_Rel_H_Pwr("RPwr.H2- " ,"Re27 " ,"H23-20/S2-0"," 5"),
                new TestPunkt_Rel_H_Pwr("RPwr.H2--" ,"Re27 " ,"H23-20/S2-0","20"),

                new TestPunkt_Rel_H_Pwr("RPwr.H3+ " ,"Re28 " ,"H30-31/S0-3"," 5"),
                new TestPunkt_Rel_H_Pwr("RPwr.H3++" ,"Re28 " ,"H30-31/S0-3","20"),

                new TestPunkt_Rel_H_Pwr("RPwr.H3- " ,"Re29 " ,"H30-31/S3-1"," 5"),
                new TestPunkt_Rel_H_Pwr("RPwr.H3--" ,"Re29 " ,"H30-31/S3-1","20"),

                new TestPunkt_Rel_H_Pwr("RPwr.H0+ " ,"Re32 " ,"H01-02/S1-0"," 5"),
                new TestPunkt_Rel_H_Pwr("RPwr.H0++" ,"Re32 " ,"H01-02/S1-0","20"),

                new TestPunkt_Rel_H_Pwr("RPwr.H0- " ,"Re33 " ,"H01-02/S0-2"," 5"),
                new TestPunkt_Rel_H_Pwr("RPwr.H0--" ,"Re33 " ,"H01-02/S0-2","20"),
                new TestPunkt_Rel_X_Pwr("RPwr.X1+ " ,"Re2  " ,"X12-13/S2-1"," 5"),
                new TestPunkt_Rel_X_Pwr("RPwr.X1++" ,"Re2  " ,"X12-13/S2-1","20"),

                new TestPunkt_Rel_X_Pwr("RPwr.X1- " ,"Re3  " ,"X12-13/S1-3"," 5"),
                new TestPunkt_Rel_X_Pwr("RPwr.X1--" ,"Re3  " ,"X12-13/S1-3","20"),

                new TestPunkt_Rel_X_Pwr("RPwr.X2+ " ,"Re7  " ,"X23-20/S3-2"," 5"),
                new TestPunkt_Rel_X_Pwr("RPwr.X2++" ,"Re7  " ,"X23-20/S3-2","20"),

                new TestPunkt_Rel_X_Pwr("RPwr.X2- " ,"Re8  " ,"X23-20/S2-0"," 5"),
                new TestPunkt_Rel_X_Pwr("RPwr.X2--" ,"Re8  " ,"X23-20/S2-0","20"),

                new TestPunkt_Rel_X_Pwr("RPwr.X3+ " ,"Re10 " ,"X30-31/S0-3"," 5"),
                new TestPunkt_Rel_X_Pwr("RPwr.X3++" ,"Re10 " ,"X30-31/S0-3","20"),

                new TestPunkt_Rel_X_Pwr("RPwr.X3- " ,"Re11 " ,"X30-31/S3-1"," 5"),
                new TestPunkt_Rel_X_Pwr("RPwr.X3--" ,"Re11 " ,"X30-31/S3-1","20"),

                new TestPunkt_Rel_X_Pwr("RPwr.X0+ " ,"Re13 " ,"X01-02/S1-0"," 5"),
                new TestPunkt_Rel_X_Pwr("RPwr.X0++" ,"Re13 " ,"X01-02/S1-0","20"),

                new TestPunkt_Rel_X_Pwr("RPwr.X0- " ,"Re14 " ,"X01-02/S0-2"," 5"),
                new TestPunkt_Rel_X_Pwr("RPwr.X0--" ,"Re14 " ,"X01-02/S0-2","20")
            };
        }

        /// <summary>
        /// Public, unlike its two subclasses. Its check reads one result, not the R1 and R2 pair
        /// used by the clean test points.
        /// </summary>
        public class TestPunkt_Rel_Pwr : TestPunktWR
        {
            public TestPunkt_Rel_Pwr( string bez, string Caption, eTestRT test, string Itest, string relH, string relX) :
                base(bez, Caption, test, Itest, relH, relX)
            {
                Ranges = ResRel;
            }

            public override void CheckResult(Dictionary<string, GotResult> results)
            {
                // With no results, the point keeps its previous Value, Pass and strResult and
                // sends no info.
                if (results.Count == 0) return;

                LoadWRResult(results, "R1");

                // GetChR is called here without an argument, whereas the clean test point passes
                // Result explicitly.
                Value = GetChR().R;
                Pass = RinRange(Result);
                // FormatValues formats only the single loaded Result, while the clean point shows
                // R1 and R2 side by side.
                strResult = FormatValues(Result);
                SendInfo();
            }
        }
        /// <summary>
        /// H paths use PS_Lh and pass relX as null.
        /// </summary>
        private class TestPunkt_Rel_H_Pwr : TestPunkt_Rel_Pwr
        {
            public TestPunkt_Rel_H_Pwr(String bez, string Caption, string relH, string Itest) :
                base(bez, Caption, eTestRT.PS_Lh, Itest, relH, null)
            {
                RelByNames = "R:RE18";
                Ranges = ResRel;
            }
        }

        /// <summary>
        /// X paths use PS_Ll and pass relH as null. Apart from that, this class matches the H
        /// variant.
        /// </summary>
        private class TestPunkt_Rel_X_Pwr : TestPunkt_Rel_Pwr
        {
            public TestPunkt_Rel_X_Pwr(String bez, string Caption, string relX, string itest) :
                base(bez, Caption, eTestRT.PS_Ll, itest, null, relX)
            {
                RelByNames = "R:RE18";
                Ranges = ResRel;
            }
        }
    }
}
