using Peldetix.Device.Driver.Lib.DeviceControl;
using Xunit;

namespace Peldetix.Device.Driver.Lib.Tests;

/// <summary>
/// A job handed to the device loop and waited for, as the calibration due date is written.
/// </summary>
public class ExecAsyncTests
{
    [Fact]
    public async Task A_job_the_device_loop_fails_is_reported_as_error()
    {
        var exe = new ExecAsync();
        var device = Task.Run(() =>
        {
            while (!exe.isGoAndRun()) Thread.Sleep(1);
            exe.FINISH(true);
        });

        Assert.Equal(ExecAsync.eResp.Error, exe.GOandWAIT(2000, 5));
        await device;
    }
}
