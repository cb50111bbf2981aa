/*
 * One measured phase pair: the voltage on the injected phase (Voltage100), the voltage induced on
 * the other phase and their ratio, with the test current.
 */
namespace Peldetix.MeasurementMethod.MagneticBalance.DbModels
{
    using System;

    public class MbResult
    {
        public DateTimeOffset? Timestamp { get; set; }
        public double? ITest { get; set; }
        public double? Voltage100 { get; set; }
        public double? Voltage { get; set; }
        public double? VoltageRelative { get; set; }
    }
}
