/*
 * Tests two formatters. FormatPrefix.FormatNumber is checked on zero, a tiny value and a large
 * value, and TRTestVoltage.Verify must turn the auto caption back into the auto test voltage.
 */
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.Format;
using Xunit;

namespace Peldetix.Device.Driver.DrabeDex.Tests;

/// <summary>
/// The four-digit prefix format of a value, and a test voltage made from its text.
/// </summary>
public class FormatAndTestVoltageTests
{
    [Fact]
    public void PrefixFormat_GivesZeroTinyAndLargeValuesInItsBuffer()
    {
        Assert.Equal(" 0.000 n", FormatPrefix.FormatNumber(0, FormatPrefix.FormatCmd.Format1000_S));
        Assert.Equal(" 0.00000000100 n", FormatPrefix.FormatNumber(1e-18f, FormatPrefix.FormatCmd.Format1000_S));
        // Builds a format with no prefix so that a large value is shown without a unit prefix.
        var noPrefix = new FormatPrefix.FormatCmd(1000, FormatPrefix.Prefixes.PrefixType.NoPrefix, FormatPrefix.FormatCmd.Reso.Auto, " ++++  ", ' ', '-', 0, 1e9f);
        Assert.Equal(" 12345.  ", FormatPrefix.FormatNumber(12345, noPrefix));
    }

    [Fact]
    public void TestVoltageFromTheAutoCaption_IsTheAutoTestVoltage()
    {
        // Round trip: verifying the caption of Ut_Auto must give that same voltage with auto
        // detection set.
        var voltage = TRTestVoltage.Verify(TRTestVoltage.Ut_Auto.Caption);

        Assert.Equal((true, TRTestVoltage.Ut_Auto.Cmd), (voltage.AutoDetect, voltage.Cmd));
    }
}
