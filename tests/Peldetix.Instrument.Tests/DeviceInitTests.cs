using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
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
}
