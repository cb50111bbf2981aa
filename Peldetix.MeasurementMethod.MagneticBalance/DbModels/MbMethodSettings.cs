/*
 * Test voltage and frequency of the magnetic balance test. DefaultSettings builds a new object on
 * each read.
 */
namespace Peldetix.MeasurementMethod.MagneticBalance.DbModels
{
    public class MbMethodSettings
    {
        public static MbMethodSettings DefaultSettings => new() { Voltage = 10.0, Frequency = 55.0 };

        public MbMethodSettings() { }

        public MbMethodSettings(MbMethodSettings other)
        {
            Voltage   = other.Voltage;
            Frequency = other.Frequency;
        }

        /// <summary>
        /// Test voltage in V.
        /// </summary>
        public double Voltage { get; set; } = 10.0;

        /// <summary>
        /// Test frequency in Hz.
        /// </summary>
        public double Frequency { get; set; } = 55.0;
    }
}
