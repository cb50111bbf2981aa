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
    // Like Urated_V, but in volts without a prefix: 9000 prints "9000", 110000 prints "110000".
    public static readonly Formater2 FormatterTap = new("UtapV", "V", new Formater2.FormatInfoGrp("Utap_V", 7) { FmtTab = [new Formater2.FormatInfo2(9.9e6, "{0:0.###}", '1')] }, 1, 9.9e6);
    public static readonly FormatTR.TR_diff FormatterError = TurnsRatioHelpers.FormatterError;
    public static readonly FormatTR.TR_U FormatterVoltage = TurnsRatioHelpers.FormatterURange;
    }
