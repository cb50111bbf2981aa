/*
 * Test currents per side, the stability condition handed to the instrument, the allowed deviation
 * between phases and the temperature probes used for the correction to reference temperature.
 */
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistance.DbModels
{
    public class WrMethodSettings
    {
        /// <summary>
        /// A new instance on every read, so changing it leaves the defaults untouched.
        /// </summary>
        public static WrMethodSettings DefaultSettings => new();

        public WrMethodSettings() { }

        public WrMethodSettings(WrMethodSettings other)
        {
            HSideCurrent = other.HSideCurrent;
            XSideCurrent = other.XSideCurrent;
            StabilityCondition = other.StabilityCondition;
            MaximumDeviation = other.MaximumDeviation;
            TemperatureSettings = new TemperatureSettings(other.TemperatureSettings);
        }

        public double HSideCurrent { get; set; } = 1.0;
        public double XSideCurrent { get; set; } = 1.0;
        /// <summary>
        /// In the text form the instrument's stability assistant parses, e.g. "0.1%/5s" or "No".
        /// </summary>
        public string StabilityCondition { get; set; } = "0.1%/5s";
        /// <summary>
        /// Allowed deviation of a phase from the mean of its tap, as a fraction (0.02 is 2 %).
        /// </summary>
        public double MaximumDeviation { get; set; } = 0.02;
        public TemperatureSettings TemperatureSettings { get; set; } = new();
    }
}
