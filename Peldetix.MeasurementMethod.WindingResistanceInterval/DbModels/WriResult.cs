/*
 * One interval reading: the time since the start of the run, both sides' resistances (null for a
 * side not measured) and the temperatures.
 */
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistanceInterval.DbModels;

public class WriResult
{
    public DateTimeOffset? Timestamp { get; set; }
    public double ElapsedSeconds { get; set; }
    public double? HSideResistance { get; set; }
    public double? HSideITest { get; set; }
    public double? XSideResistance { get; set; }
    public double? XSideITest { get; set; }
    public double[] Temperatures { get; set; } = TemperatureHelpers.GetEmptyTemperaturesArray();
    public double CalculatedTemperature { get; set; } = double.NaN;
}
