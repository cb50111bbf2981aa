/*
 * Holds one raw temperature reading: a reference raw value, the raw values and the time they were
 * taken. The array is stored as passed, so later changes by the caller show through.
 */
using System;

namespace Peldetix.Device.Driver.DrabeDex.Temperature
{
    public class RawValues
    {
        public RawValues(double referenceRawValue, double[] temperatureRawValues, DateTimeOffset time)
        {
            ReferenceRawValue = referenceRawValue;
            TemperatureRawValues = temperatureRawValues;
            Time = time;
        }

        public double ReferenceRawValue { get; }
        public double[] TemperatureRawValues { get; }
        public DateTimeOffset Time { get; }
    }
}
