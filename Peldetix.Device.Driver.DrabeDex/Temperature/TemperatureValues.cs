/*
 * Pairs converted temperatures with their time stamp; the array is stored as passed, not copied.
 */
using System;

namespace Peldetix.Device.Driver.DrabeDex.Temperature
{
    public class TemperatureValues
    {
        public TemperatureValues(double[] temperatures, DateTimeOffset time)
        {
            Temperatures = temperatures;
            Time = time;
        }

        public double[] Temperatures { get; }
        public DateTimeOffset Time { get; }
    }
}
