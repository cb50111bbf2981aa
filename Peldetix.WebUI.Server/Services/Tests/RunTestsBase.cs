/*
 * Shared base for test runners that stream text lines to the master client through the hub. Every
 * line goes out as a SelfTestResultDto holding the current TestCount and TestFinished, so derived
 * classes update those counters before sending. When a measurement stops, OnMeasurementRunning
 * clears the running flag and both counters for the next run.
 */
using Microsoft.Extensions.Logging;

using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.WebUI.Server.Hubs;
using Peldetix.WebUI.Server.WebAPI.Models;

using System;

namespace Peldetix.WebUI.Server.Services.Tests
{
    public abstract class RunTestsBase : DetectBase
    {
        protected RunTestsBase(ILogger<AutoDetect> logger, DeviceControlDev device, IHubController hub) : base(logger, device)
        {
            Hub = hub;
        }

        protected IHubController Hub { get; }

        protected int TestCount { get; set; } = 0;

        protected int TestFinished { get; set; } = 0;

        public override void OnMeasurementRunning(bool isMeasurementRunning)
        {
            // The base handling runs first, then the test state is reset.
            base.OnMeasurementRunning(isMeasurementRunning);
            if (!isMeasurementRunning) // reset 
            {
                IsRunning = false;

                TestCount = 0;
                TestFinished = 0;
            }
        }

        protected void SendTestName(string testName)
        {
            // A blank line goes before each test name to separate the blocks in the output.
            SendTestResult(string.Empty);
            SendTestResult(testName);
        }

        protected void SendTestResult(string result)
        {
            // The counters are read at send time, e.g. after 3 of 8 points each line carries 8 and
            // 3.
            var selfTestResult = new SelfTestResultDto(TestCount, TestFinished, result);
            Hub.SendToMaster("SelfTestResult", selfTestResult);
        }

        protected void SendStartError()
        {
            // The error text is framed by blank lines so it stands apart from the header.
            SendTestResult(string.Empty);
            SendTestResult("ERROR: Unable to start tests.");
            SendTestResult(string.Empty);
        }

        protected void SendBuiltInTestHeader()
        {
            SendTestResult(" ____        _ _ _    _     _____         _      ");
            SendTestResult("| __ ) _   _(_) | |_ | |_ _|_   _|__  ___| |_    ");
            SendTestResult("|  _ \\| | | | | | __|| | '_ \\| |/ _ \\/ __| __|   ");
            SendTestResult("| |_) | |_| | | | |_ | | | | | |  __/\\__ \\ |_    ");
            SendTestResult("|____/ \\__,_|_|_|\\__||_|_| |_|_|\\___||___/\\__|   ");
            SendTestResult("");
            // Device version, serial number and local time identify this report.
            SendTestResult($"Built-in,  {Device.Device.Equip.StrVers} {Device.Device.Equip.StrSN}, {DateTime.Now:yyyy-MM-dd HH:mm}");
            SendTestResult("=========================================");
        }
    }
}
