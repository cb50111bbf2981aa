/*
 * One heat-run table row for a single winding at one interval, holding time, test current,
 * resistance and temperatures. Temperatures starts from TemperatureHelpers' empty-temperatures
 * array instead of null, so it is set even when no temperatures were recorded.
 */
using Peldetix.TestObject.Dtos;

using System;

namespace Peldetix.MeasurementMethod.HeatRunTest.Dtos;

public class HrtTableRow
{
    public int IntervalNumber { get; set; }
    public int WindingIndex { get; set; }
    public DateTimeOffset? Timestamp { get; set; }
    public double? ElapsedSeconds { get; set; }
    public double? ITest { get; set; }
    public double? ActualResistance { get; set; }
    public double? WindingTemperature { get; set; }
    public double? OilTemperature { get; set; }
    public double? EstimatedWindingTemperature { get; set; }
    public double[] Temperatures { get; set; } = TemperatureHelpers.GetEmptyTemperaturesArray();
    public bool IsSkipped { get; set; }
}
