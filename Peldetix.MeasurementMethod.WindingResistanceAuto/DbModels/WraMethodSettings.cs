/*
 * Which winding parts are measured, from which side the current is injected, the test current,
 * stability condition, allowed phase deviation and temperature probes.
 */
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.TestObject.AutoTransformer.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistanceAuto.DbModels
{
    public class WraMethodSettings
    {
        public static WraMethodSettings DefaultSettings => new();

        public WraMethodSettings() { }

        public WraMethodSettings(WraMethodSettings other)
        {
            Measure = other.Measure;
            ChargeHSide = other.ChargeHSide;
            TestCurrent = other.TestCurrent;
            StabilityCondition = other.StabilityCondition;
            MaximumDeviation = other.MaximumDeviation;
            TemperatureSettings = new TemperatureSettings(other.TemperatureSettings);
        }

        public AutoMeasure Measure { get; set; } = AutoMeasure.RSerieAndRCommon;
        /// <summary>
        /// True injects the test current from the H side, false from the X side.
        /// </summary>
        public bool ChargeHSide { get; set; } = true;
        public double TestCurrent { get; set; } = 1.0;
        public string StabilityCondition { get; set; } = "0.1%/5s";
        public double MaximumDeviation { get; set; } = 0.02;
        public TemperatureSettings TemperatureSettings { get; set; } = new();
    }
}
