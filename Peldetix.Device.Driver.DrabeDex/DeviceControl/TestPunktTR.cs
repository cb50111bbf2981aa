/*
 * Describes one TR test point: the test kind, a test voltage as text and in parsed form, the
 * measurement time and the setup.
 */
using System.Collections.Generic;
using Peldetix.Device.Driver.DrabeDex.Devices;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public class TestPunktTR : TestPunktBase<GotResultTR>
    {
        public string Utest;

        private TRTestVoltage _GetUtestValue;

        public eTRTest Test;
        public TRMeasureTime TrMeasureTime;
        public TRTestVoltage GetUtestValue
        {
            // Parsed from Utest on first read and then cached; later changes to Utest are not
            // picked up unless the setter first stores null.
            get => _GetUtestValue ??= TRTestVoltage.TRTestVoltage_Auto(Utest);
            set => _GetUtestValue = value;
        }

        public TRMeasureSetup Setup { get; set; }

        public TestPunktTR(string             bez,
                          string             cap,
                          eTRTest        test,
                          string             utest = null,
                          string             relH  = null,
                          string             relX  = null)
            : base(bez, cap, relH, relX)
        {
            Test    = test;
            Utest   = utest;
        }

        /// <summary>
        /// Leaves the point unchanged in this class; it is virtual so derived points can evaluate a
        /// GotResultTR.
        /// </summary>
        public virtual void CheckResult(GotResultTR results)
        {
        }

        public void CheckResult(Dictionary<string, GotResultTR> results)
        {
        }

    }
}
