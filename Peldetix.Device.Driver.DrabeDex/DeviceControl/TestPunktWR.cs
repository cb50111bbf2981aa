using System.Collections.Generic;
using System.Globalization;
using Peldetix.Device.Driver.DrabeDex.Devices;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    /// <summary>
    /// One WR self-test point: a quick WR measurement in the supply/sense mode Test at test
    /// current Itest over the relays RelH/RelX, judged by CheckResult. Channel 1 (R1, H side) or
    /// channel 2 (R2, X side) is the one the point reads.
    /// </summary>
    public class TestPunktWR : TestPunktBase<GotResultWR>
    {
        /// <summary>
        /// Relay contact resistance accepted by the relay tests, in Ohm: 0 to 50 mOhm.
        /// </summary>
        public static readonly Ranges ResRel = new Ranges(new LowerUpperPair(0, 0.05));

        public eTestRT Test;
        public string Itest;
        public bool isCh1;
        public Abort AbortCond = Abort.No;

        public TestPunktWR(string bez, string cap, eTestRT test, string itest, string relH = null, string relX = null)
            : base(bez, cap, relH, relX)
        {
            Test = test;
            Itest = itest;
            isCh1 = ModeHL.WR_R1valid;
        }

        /// <summary>
        /// Measuring mode of Test: PS_ then the supply (H, L or both for LH) and the sensed side
        /// (h, l or both).
        /// </summary>
        public mAtosMeasMode ModeHL => Test switch
        {
            eTestRT.PS_Hh => mAtosMeasMode.H_h_,
            eTestRT.PS_Hl => mAtosMeasMode.H__l,
            eTestRT.PS_LH => mAtosMeasMode.HLh_,
            eTestRT.PS_Lh => mAtosMeasMode._Lh_,
            eTestRT.PS_Lhl => mAtosMeasMode._Lhl,
            _ => mAtosMeasMode._L_l,
        };

        /// <summary>
        /// Itest in A (invariant culture, blanks allowed); NaN when not given.
        /// </summary>
        public double GetItestValue =>
            double.TryParse(Itest?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var i) ? i : double.NaN;

        /// <summary>
        /// Takes results[key] as this point's Result; a missing or non-WR result leaves null.
        /// </summary>
        public void LoadWRResult(Dictionary<string, GotResult> results, string key)
        {
            Result = results.TryGetValue(key, out var r) ? r as GotResultWR : null;
        }

        /// <summary>
        /// The channel this point reads, of res or else of Result; all NaN without a result.
        /// </summary>
        public GotResultWR.ChR GetChR(GotResultWR res = null)
        {
            res ??= Result;
            if (res == null)
                return new GotResultWR.ChR { U = double.NaN, I = double.NaN, R = double.NaN };
            return isCh1 ? res.CHR_1 : res.CHR_2;
        }

        /// <summary>
        /// True when the resistance of the read channel lies in Ranges (band chosen by the test
        /// current).
        /// </summary>
        public bool RinRange(GotResultWR res)
        {
            if (res == null || Ranges == null)
                return false;
            return Ranges.inRange(GetItestValue, GetChR(res).R);
        }

        public string FormatValues(GotResultWR res)
        {
            if (res == null) return ToString("NaN ");
            var ch = GetChR(res);
            return ToString($"R= {ch.R * 1000,5:F2}m I= {ch.I,5:F2} A");
        }

        /// <summary>
        /// Does nothing here; the points of the self-test tables override it.
        /// </summary>
        public virtual void CheckResult(Dictionary<string, GotResult> results)
        {
        }
    }
}
