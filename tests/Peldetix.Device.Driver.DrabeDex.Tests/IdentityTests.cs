using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Xunit;

namespace Peldetix.Device.Driver.DrabeDex.Tests;

/// <summary>
/// The identity exchange of the device probe (wgid, wgv, tgv) as DeviceControl_Dev_Init runs it.
/// </summary>
public class IdentityTests
{
    private static DeviceParameter Identify(Instrument instrument)
    {
        var port = new FakeInstrumentPort { Answer = instrument.Answer };
        var device = new DeviceParameter();
        DeviceControl_Dev_Init.GetmAtosSysInfo0(new RYI_SerialDriver(port, 100), device);
        return device;
    }

    [Fact]
    public void IdentityAnswer_IsParsedIntoInstrumentTypeSerialAndFirmware()
    {
        var device = Identify(new Instrument());

        Assert.True(device.Equip.mAtosType.ismAtos);
        Assert.Equal("80072", device.Equip.RAN);
        Assert.Equal(123456, device.Equip.iSN);
        Assert.Equal(new Version(2, 70), device.Equip.Vers);
        Assert.Equal(new Version(2, 70), device.FWMain.Vers);
        Assert.Equal(new Version(2, 30), device.FWTR.Vers);
    }

    [Theory]
    // Type code 0 counts as mATOS (type 1).
    [InlineData("gid,mATOS,80072,2.70,123456,0,16388", true)]
    // A type code the driver has no device for is unknown.
    [InlineData("gid,mATOS,80072,2.70,123456,2,16388", false)]
    public void IdentityTypeCode_SelectsTheInstrumentType(string identity, bool isMatos)
    {
        var device = Identify(new Instrument { Identity = identity });

        Assert.Equal(isMatos, device.Equip.mAtosType.ismAtos);
        Assert.True(device.Equip.mAtosType.isPresent);
    }

    [Theory]
    // Another device on the port, or an answer cut short, identifies nothing.
    [InlineData("gid,CAPO,80072,2.70,123456,1,16388")]
    [InlineData("gid,mATOS,80072,2.70")]
    public void ForeignOrShortIdentity_LeavesTheInstrumentUnidentified(string identity)
    {
        var device = Identify(new Instrument { Identity = identity });

        Assert.False(device.Equip.mAtosType.ismAtos);
    }
}
