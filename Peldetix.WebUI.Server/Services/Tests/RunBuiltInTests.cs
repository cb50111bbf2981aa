/*
 * Runs the test sequences built into the instrument's TR or WR side and passes on what the device
 * reports. Start writes a header to the client and to the update log, then calls the start
 * delegate given by the subclass. It sets IsRunning only if the device accepted the start. After
 * that, PreProcessMessage sends every result or process-data line to the client and appends it to
 * the update log, and counts a test as finished when its last line arrives. The two subclasses
 * differ only in their name and in which device call starts their parameter list.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Service.Device;
using Peldetix.WebUI.Server.Hubs;

namespace Peldetix.WebUI.Server.Services.Tests;

/// <summary>
/// Built-in tests run by the device itself; the lines it reports go to the client and to the update log.
/// </summary>
public abstract class RunBuiltInTestsBase : RunTestsBase
{
    /// <summary>
    /// Every reported line is written here, so a run can be followed in the update log.
    /// </summary>
    private readonly IUpdateLogService _updateLogService;

    protected RunBuiltInTestsBase(ILogger<AutoDetect> logger, DeviceControlDev device, IHubController hub, IUpdateLogService updateLogService) : base(logger, device, hub)
    {
        _updateLogService = updateLogService;
    }

    /// <summary>
    /// The header and log entries are written before the device is asked to start, so even a failed
    /// start is recorded in the log.
    /// </summary>
    protected bool Start(IEnumerable<string> testNames, Func<bool> startOnDevice)
    {
        var tests = testNames.ToList();
        Logger.LogInformation($"## {Name} Start. ## '{string.Join(", ", tests)}'");
        // TestCount and TestFinished start a new count for this run; TestFinished goes up once per
        // LogResultMessageLast.
        TestCount = tests.Count;
        TestFinished = 0;

        SendBuiltInTestHeader();
        _updateLogService.WriteStartHeader();
        _updateLogService.WriteEntry($"{Name}: {string.Join(", ", tests)}");

        if (!startOnDevice())
        {
            Logger.LogWarning("## " + Name + ": unable to start. ##");
            SendStartError();
            return false;
        }

        // Set only after the device accepted the start, so PreProcessMessage takes no messages
        // from a run that never started.
        IsRunning = true;
        return true;
    }

    public override bool PreProcessMessage(DCMessage.Data msg)
    {
        if (!IsRunning)
        {
            return false;
        }

        if (msg.DeviceMessage == MAtosMessage.LogResultMessageNew)
        {
            // Taken without output; the lines that follow carry the content.
            return true;
        }

        if (msg.DeviceMessage == MAtosMessage.LogResultMessageLast)
        {
            // Marks one test done and sends an empty line to the client, for example the 2nd of 3
            // tests ends with TestFinished = 2.
            ++TestFinished;
            SendTestResult(string.Empty);
            return true;
        }

        // the values a test measures come as the TR board's (DataCalib) and the main board's (DataWR) process data
        if (msg.DeviceMessage == MAtosMessage.LogResultMessage || msg.DeviceMessage == MAtosMessage.LogResultMessageText
            || msg.DeviceMessage == MAtosMessage.DataCalib || msg.DeviceMessage == MAtosMessage.DataWR)
        {
            var line = msg.Message;
            SendTestResult(line);
            _updateLogService.WriteEntry(line);
            return true;
        }

        // Any other message is left for other handlers.
        return false;
    }
}

public class RunBuiltInTrTests : RunBuiltInTestsBase
{
    public RunBuiltInTrTests(ILogger<AutoDetect> logger, DeviceControlDev device, IHubController hub, IUpdateLogService updateLogService) : base(logger, device, hub, updateLogService)
    {
    }

    public override string Name => "Built-in TR Tests";

    public bool StartBuiltInTests(IEnumerable<BuiltInTrTestType> builtInTestTypes)
    {
        var types = builtInTestTypes.ToList();
        // The list is built once, so the names shown and the parameters sent to the device come
        // from the same sequence in the same order.
        return Start(types.Select(x => x.ToString()),
            () => Device.StartTRTestParameter(types.Select(BuiltInTrTestHelpers.GetBuiltInTrTestParameter).ToArray()));
    }
}

public class RunBuiltInWrTests : RunBuiltInTestsBase
{
    public RunBuiltInWrTests(ILogger<AutoDetect> logger, DeviceControlDev device, IHubController hub, IUpdateLogService updateLogService) : base(logger, device, hub, updateLogService)
    {
    }

    public override string Name => "Built-in WR Tests";

    public bool StartBuiltInTests(IEnumerable<BuiltInWrTestType> builtInTestTypes)
    {
        var types = builtInTestTypes.ToList();
        return Start(types.Select(x => x.ToString()),
            () => Device.StartCalibWR(types.Select(BuiltInWrTestHelpers.GetBuiltInWrTestParameter).ToArray()));
    }
}
