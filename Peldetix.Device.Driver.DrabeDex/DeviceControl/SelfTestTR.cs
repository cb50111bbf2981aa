/*
 * Holds the table of TR self tests and the lookups over it. GetAllTests builds seven test objects
 * on first access and returns that same array afterwards. FindTest and FindEnum pass the array to
 * the base class lookups.
 */
using Peldetix.Device.Driver.DrabeDex.Devices;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public class SelfTestTR : SelfTestBase<GotResultTR, TestPunktTR>
    {
        private static SelfTestBase<GotResultTR, TestPunktTR>[] _GetAllTests;

        public SelfTestTR(eSelfTest eST, string caption, string prefix)
            : base(eST, caption, prefix)
        {
        }

        public static TestPunktTR FindTest(string test) => FindTest(test, GetAllTests);
        public static eSelfTest FindEnum(string prefix) => FindEnum(prefix, GetAllTests);
        public override bool isTR => true;

        public static SelfTestBase<GotResultTR, TestPunktTR>[] GetAllTests
        {
            get
            {
                // Built once and then reused, so any state stored on these test objects is shared
                // by every caller.
                return _GetAllTests ??
                       (_GetAllTests = new SelfTestBase<GotResultTR, TestPunktTR>[]
                                       {
                                         new SelfTest_Imp(),
                                         new SelfTest_ASwitch_On(),
                                         new SelfTest_Protect_H(),
                                         new SelfTest_Protect_X(),
                                         new SelfTest_AC_adj(),
                                         new SelfTest_AC(),
                                         new SelfTest_ACNoise()
                                       });
            }
        }
    }
}
