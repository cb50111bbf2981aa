using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Xunit;

namespace Peldetix.Device.Driver.DrabeDex.Tests;

/// <summary>
/// Test helper: the one driver instance of the process, started as DeviceControlAdapter starts
/// it (probe, Initialize, Initialize2) against the instrument on a FakeInstrumentPort. Once the
/// device thread has left Init for Ready (identity, system information, licences read), the
/// thread is stopped so the tests can poll the instrument themselves.
/// </summary>
public sealed class DriverFixture
{
    internal Instrument Instrument { get; } = new();
    internal FakeInstrumentPort Port { get; }
    public DeviceControlDev Dc { get; }
    public bool ReachedReady { get; }

    public DriverFixture()
    {
        Port = new FakeInstrumentPort { Answer = Instrument.Answer };
        var init = new DeviceControl_Dev_Init("/dev/null/no-port");
        init.Drv = new RYI_SerialDriver(Port, 100);
        DeviceControl_Dev_Init.GetmAtosSysInfo0(init.Drv, init.Device);

        Dc = DeviceControlDev.GetInstance();
        mATOSCommand.Dev = Dc;
        Dc.Initialize(init);
        Dc.Initialize2();

        var until = DateTime.Now.AddSeconds(30);
        while (!Dc.ActState.isAnyReady() && DateTime.Now < until) Thread.Sleep(50);
        ReachedReady = Dc.ActState.isAnyReady();

        // The thread closes the port when it ends; the tests talk to the instrument directly.
        Dc.TaskStop = true;
        Thread.Sleep(500);
        Port.Open();
    }
}

[CollectionDefinition("DeviceControlDev")]
public class DriverCollection : ICollectionFixture<DriverFixture>
{
}
