using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.HeatRunTest.Report;

internal partial class HrtReport
{
    /// <summary>
    /// The reading of temperature probe <paramref name="index"/> (1 to 5); empty when the array has
    /// no such probe or the reading is missing.
    /// </summary>
    private static string FormatTemperatures(double[] temperatures, int index, bool withUnit)
    {
        if (index < 0 || index >= temperatures.Length)
            return string.Empty;

        return withUnit ? temperatures[index].FormatTemperatureWithUnit() : temperatures[index].FormatTemperature();
    }
}
