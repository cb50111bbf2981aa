/*
 * Holds shared number formatters for magnetic balance values. The relative-voltage and TCI
 * formatters are the same instance, and test current reuses the turns-ratio formatter.
 */
namespace Peldetix.MeasurementMethod.MagneticBalance
{
    using Peldetix.Device.Driver.DrabeDex.Devices;
    using Peldetix.Device.Driver.DrabeDex.Format;

    internal static class MbFormatHelpers
    {
        public static readonly FormatMB.MB_P1   FormatterVoltageRelative = DrabeDexFormatter.Fmt_MB_P1;
        public static readonly FormatMB.MB_P1   FormatterTci             = DrabeDexFormatter.Fmt_MB_P1;
        public static readonly FormatMB.MB_Volt FormatterVoltage         = DrabeDexFormatter.Fmt_MB_Volt;
        public static readonly FormatTR.TR_I    FormatterITest           = TurnsRatioHelpers.FormatterITest;
    }
}
