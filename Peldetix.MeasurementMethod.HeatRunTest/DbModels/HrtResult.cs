/*
 * One stored interval measurement: its time, the seconds since the timer start, the temperatures
 * read by the probes and the resistance and test current of each side.
 */
namespace Peldetix.MeasurementMethod.HeatRunTest.DbModels;

public class HrtResult
{
    public HrtResult() { }

    public HrtResult(HrtResult other)
    {
        Timestamp = other.Timestamp;
        ElapsedSeconds = other.ElapsedSeconds;
        Temperatures = other.Temperatures.ToArray();
        HSideResistance = other.HSideResistance;
        HSideITest = other.HSideITest;
        XSideResistance = other.XSideResistance;
        XSideITest = other.XSideITest;
    }

    public DateTimeOffset? Timestamp { get; set; }
    public double ElapsedSeconds { get; set; }
    public double[] Temperatures { get; set; } = TemperatureHelpers.GetEmptyTemperaturesArray();
    public double? HSideResistance { get; set; }
    public double? HSideITest { get; set; }
    public double? XSideResistance { get; set; }
    public double? XSideITest { get; set; }
}
