using System.Collections.Concurrent;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.License;
using Xunit;

namespace Peldetix.Instrument.Tests;

public class DeviceInitTests
{
    [Fact]
    public void DevInitIdentifiesTheInstrumentOnTheSerialPort()
    {
        InstrumentStandIn.EnsureRunning();

        var init = new DeviceControl_Dev_Init(InstrumentStandIn.Port);

        Assert.True(init.Device.Equip.mAtosType.ismAtos);
        Assert.IsType<mATOS>(init.mAtosDevice);
        Assert.Equal(int.Parse(InstrumentStandIn.Setting("serial")), init.Device.Equip.iSN);
        Assert.Equal(Version.Parse(InstrumentStandIn.Setting("fw_main")), init.Device.Equip.Vers);
        Assert.Equal(Version.Parse(InstrumentStandIn.Setting("fw_main")), init.Device.FWMain.Vers);
        Assert.Equal(Version.Parse(InstrumentStandIn.Setting("fw_tr")), init.Device.FWTR.Vers);
        Assert.True(init.Device.Options.Valid);
        // the probe leaves the port closed for the device handler to open
        Assert.False(init.Drv.SerPort.IsOpen);
    }

    [Fact]
    public void DeviceHandlerReadsTheSystemInformationAndReachesReady()
    {
        InstrumentStandIn.EnsureRunning();
        var init = new DeviceControl_Dev_Init(InstrumentStandIn.Port);
        var dc = DeviceControlDev.GetInstance();
        var exceptions = new ConcurrentQueue<Exception>();
        dc.Notification += (_, args) => exceptions.Enqueue(args.ex);

        // as the server's DeviceControlAdapter starts it
        dc.Initialize(init);
        dc.ComPortHostII = "/dev/ttyLP2";
        dc.Initialize2();
        try
        {
            var end = DateTime.Now.AddSeconds(20);
            while (!dc.ActState.isReady() && DateTime.Now < end)
                Thread.Sleep(50);

            Assert.True(dc.ActState.isReady(), $"device state {dc.ActState}");
            Assert.Empty(exceptions);
            Assert.Equal(Version.Parse(InstrumentStandIn.Setting("hw_main")), dc.Device.HWMain.Vers);
            Assert.Equal(int.Parse(InstrumentStandIn.Setting("serial")), dc.Device.Equip.iSN);
            Assert.True(dc.Device.Parameter.CalibInfo.ContainsKey("DueDate"));
            // the licence blocks of an instrument hold no option licence
            Assert.False(Licenses.GetInstance.IsLicenseValid(eLicGroup.DRM).valid);
        }
        finally
        {
            dc.TaskStop = true;
        }
    }
}
