using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.License;
using Xunit;

namespace Peldetix.Instrument.Tests;

/// <summary>
/// The server's start: DeviceControlAdapter probes the port with DeviceControl_Dev_Init, hands the
/// result to the driver, which reads the system information and reaches Ready.
/// </summary>
[Collection("Instrument")]
public class DeviceInitTests(InstrumentServer server)
{
    [Fact]
    public void TheServersStartIdentifiesTheInstrumentAndReachesReady()
    {
        var dc = server.Device;

        // Ready at the start (the fixture waits for it); a measurement run by an earlier test of
        // the collection leaves the driver ready in that measurement's mode (e.g. WR/WRReady).
        Assert.True(dc.ActState.isAnyReady(), $"device state {dc.ActState}");
        Assert.True(dc.Device.Equip.mAtosType.ismAtos);
        Assert.IsType<mATOS>(dc.Device.mAtosDevice);
        Assert.Equal(int.Parse(InstrumentStandIn.Setting("serial")), dc.Device.Equip.iSN);
        Assert.Equal(Version.Parse(InstrumentStandIn.Setting("fw_main")), dc.Device.FWMain.Vers);
        Assert.Equal(Version.Parse(InstrumentStandIn.Setting("fw_tr")), dc.Device.FWTR.Vers);
        Assert.Equal(Version.Parse(InstrumentStandIn.Setting("hw_main")), dc.Device.HWMain.Vers);
        Assert.True(dc.Device.Options.Valid);
        Assert.True(dc.Device.Parameter.CalibInfo.ContainsKey("DueDate"));
        // the licence blocks of an instrument hold no option licence
        Assert.False(Licenses.GetInstance.IsLicenseValid(eLicGroup.DRM).valid);
    }
}
