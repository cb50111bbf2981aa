using Peldetix.Device.Driver.Lib.Mathematics;
using Xunit;

namespace Peldetix.Device.Driver.Lib.Tests;

/// <summary>
/// The resolution digits of a channel's readings, as the winding resistance results give them.
/// </summary>
public class StatisticsTests
{
    [Fact]
    public void Readings_around_zero_give_no_resolution_digits()
    {
        var readings = new List<double> { -0.001, 0.001 };

        Assert.Equal(0, Statistics.StdDev_ResoDigits(readings));
        Assert.Equal(0, Statistics.StdDev_ResoDigits(readings, u => u));
    }
}
