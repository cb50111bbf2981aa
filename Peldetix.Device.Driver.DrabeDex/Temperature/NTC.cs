using System;

namespace Peldetix.Device.Driver.DrabeDex.Temperature
{
    /// <summary>
    /// Converts the divider ratio of an NTC input (NTC reading / reference reading, the NTC
    /// being the lower leg of a divider with a series resistor equal to its R25) into °C, and
    /// filters successive readings with an exponential average.
    /// </summary>
    public class NTC
    {
        public enum eNTC
        {
            /// <summary>
            /// 10 kOhm at 25 °C, B25/85 = 3977 K.
            /// </summary>
            Thermistor,
        }

        private const double T0_K = 273.15;
        private const double T25_K = T0_K + 25.0;

        private readonly double _b;

        /// <summary>
        /// Weight of a new reading in CalcTemperature, 0..1 (1 = no filtering).
        /// </summary>
        public double AverageWeight { get; set; }

        public NTC(eNTC type, double averageWeight)
        {
            _b = type == eNTC.Thermistor ? 3977.0 : throw new ArgumentOutOfRangeException(nameof(type));
            AverageWeight = averageWeight;
        }

        /// <summary>
        /// Temperature in °C for divider ratio r = Rntc / (Rntc + R25); NaN outside 0 &lt; r &lt; 1.
        /// </summary>
        public double CalcInterp(double ratio)
        {
            if (double.IsNaN(ratio) || ratio <= 0 || ratio >= 1)
                return double.NaN;
            var rRel = ratio / (1.0 - ratio); // Rntc / R25
            return 1.0 / (1.0 / T25_K + Math.Log(rRel) / _b) - T0_K;
        }

        /// <summary>
        /// Moves temperature towards the reading of ratio by AverageWeight; a NaN temperature
        /// takes the reading as it is, a NaN reading gives NaN.
        /// </summary>
        public void CalcTemperature(ref double temperature, double ratio)
        {
            var t = CalcInterp(ratio);
            if (double.IsNaN(t) || double.IsNaN(temperature))
                temperature = t;
            else
                temperature += AverageWeight * (t - temperature);
        }
    }
}
