using Peldetix.Device.Driver.DrabeDex.License;
using Xunit;

namespace Peldetix.Device.Driver.DrabeDex.Tests;

/// <summary>
/// The licences as the driver creates them at start (device thread, Init state) from the
/// instrument's EEPROM blocks, which start blank.
/// </summary>
[Collection("DeviceControlDev")]
public class LicenseTests
{
    private readonly DriverFixture _driver;

    public LicenseTests(DriverFixture driver) => _driver = driver;

    [Fact]
    public void BlankEeprom_GivesOnlyTheFirmwareItsTrialDays()
    {
        Assert.True(_driver.ReachedReady);
        var firmware = Licenses.GetInstance.IsLicenseValid(eLicGroup.Firmware);
        var heatRun = Licenses.GetInstance.IsLicenseValid(eLicGroup.AHRT);

        Assert.True(firmware.valid);
        Assert.Equal(10, firmware.RemainingDays);
        Assert.Equal("Remaining 10 days", firmware.Text);
        Assert.False(heatRun.valid);
        Assert.False(Licenses.GetInstance.IsLicenseValid(eLicGroup.DRM).valid);
        // The initialisation is stored: block 18 carries the signature 0x5A73 in bytes 4-5.
        Assert.Equal(0x73, _driver.Instrument.Eeprom[18][4]);
        Assert.Equal(0x5A, _driver.Instrument.Eeprom[18][5]);
    }

    [Theory]
    [InlineData("ABCDE-FGHIJ")]
    [InlineData("00000000")]
    public void CodeNotMadeForThisInstrument_IsRefusedAndChangesNothing(string code)
    {
        var before = _driver.Instrument.Eeprom.Select(b => b.ToArray()).ToArray();

        var response = Licenses.GetInstance.License_Check_Code(code);

        Assert.Equal(CheckLicenseResult.Invalid, response.Result);
        Assert.False(Licenses.GetInstance.IsLicenseValid(eLicGroup.AHRT).valid);
        Assert.Equal(before, _driver.Instrument.Eeprom);
    }
}
