/*
 * Runs a chosen set of device self tests and relays their output to the hub. StartSelfTests builds
 * the test objects, sums their test points into TestCount, sends the header lines and then asks
 * the device to start. IsRunning becomes true only when the device accepts the start. While
 * running, PreProcessMessage takes self-test result messages from the device stream, forwarding
 * test names and counting finished test points.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging;

using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.WebUI.Server.Hubs;

namespace Peldetix.WebUI.Server.Services.Tests
{
    public class RunSelfTests : RunTestsBase
    {
        public RunSelfTests(ILogger<AutoDetect> logger, DeviceControlDev device, IHubController hub) : base(logger, device, hub)
        {
        }

        public override string Name => "Self Tests";

        /// <summary>
        /// Start self tests for the given self test types
        /// </summary>
        /// <param name="selfTestTypes"></param>
        /// <returns></returns>
        public bool StartSelfTests(IEnumerable<SelfTestType> selfTestTypes)
        {
            var selftests = selfTestTypes.ToList();
            Logger.LogInformation($"## {Name} Start. ## '{string.Join(", ", selftests)}'");
            var _selftests = selftests.Select(SelfTestHelpers.CreateSelfTest).ToList();
            // The total is summed over the created tests, e.g. tests with 3 and 5 points give 8,
            // which each later line sends along with TestFinished.
            TestCount = _selftests.Sum(x => x.TestCount);
            TestFinished = 0;

            // Header lines are sent before the device start, so they appear even when starting
            // fails.
            foreach (SelfTestHeader st in SelfTestHeader.GetHeader)
            {
                SendTestResult(st.ToString());
            }



            if (!Device.StartTestRelais(_selftests))
            {
                Logger.LogWarning("## " + Name + ": unable to start. ##");
                SendStartError();
                return false;
            }

            IsRunning = true;
            return true;
        }

        /// <summary>
        /// Message was received from the Device Control
        /// </summary>
        /// <param name="msg"></param>
        /// <returns>Return true if the message should be ignored</returns>
        public override bool PreProcessMessage(Peldetix.Device.Driver.Lib.DeviceControl.DCMessage.Data msg)
        {
            // While no test run is active, every message passes through to other handlers.
            if (!IsRunning)
            {
                return false;
            }

            bool isUsed = false;
            // Only USB data messages carrying the SelftestResultMessage instance are handled;
            // casting both sides to object makes this a reference comparison.
            if (msg.Kat == Peldetix.Device.Driver.Lib.DeviceControl.DCMessage.eMessageCat.USBDATA && (object)msg.DeviceMessage == (object)MAtosMessage.SelftestResultMessage)
            {
                // The payload is read as the first element of an object array.
                object msgData = ((object[])msg.Obj)[0];
                if (msgData is SelfTestBase bst)
                {
                    SendTestName(bst.ToString());
                }
                else if (msgData is TestPunktBase)
                {
                    // Only test points advance the finished counter; a test object just opens a
                    // new named block.
                    ++TestFinished;
                    SendTestResult(msgData.ToString());
                }

                // Any matching message is claimed, even when its item is neither type, so the
                // caller ignores it.
                isUsed = true;
            }

            return isUsed;

        }


    }
}
