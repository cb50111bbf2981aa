/*
 * Exposes the turns-ratio formatters under TRPS names, each taken directly from TurnsRatioHelpers:
 * test current, ratio in full and short form, angle, rated voltage and error; and a tap's rated
 * voltage in volts.
 */
using Peldetix.Device.Driver.DrabeDex.Format;
using static Peldetix.Device.Driver.DrabeDex.Format.FormatGeneric;

namespace Peldetix.MeasurementMethod.TurnsRatioPst;

internal static class TrpsFormatHelpers
    {
    public static readonly FormatTR.TR_I FormatterITest = TurnsRatioHelpers.FormatterITest;
    public static readonly FormatTR.TR_Ratio FormatterVoltageRatio = TurnsRatioHelpers.FormatterTurnsRatio;
    public static readonly FormatTR.TR_Ratio FormatterVoltageRatioShort = TurnsRatioHelpers.FormatterTurnsRatioShort;
    public static readonly FormatTR.TR_Angle FormatterAngle = TurnsRatioHelpers.FormatterAngle;
    public static readonly Urated_kV FormatterRatedVoltage = TurnsRatioHelpers.FormatterRatedVoltage;
    public static readonly Urated_V FormatterTap = new ();
    public static readonly FormatTR.TR_diff FormatterError = TurnsRatioHelpers.FormatterError;
    public static readonly FormatTR.TR_U FormatterVoltage = TurnsRatioHelpers.FormatterURange;
    }
