/*
 * Turns values into the text of CSV exports, reports and printouts. Numbers use the invariant
 * culture, so a CSV file reads the same on every device; a missing or NaN value gives an empty
 * string. Percent values are stored as fractions (0.95) and written as percent (95). Winding
 * indexes count from 0 (primary) and are named as the transformer table names winding systems.
 * Temperatures are stored in degrees Celsius and shown in the unit DrabeDexFormatter is set to.
 */
using System.Globalization;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.Format;
using Peldetix.Device.TransformerTable.Transformer;

namespace Peldetix.Service.Models;

public static class FormatHelpers
{
    public static IFormatProvider FormatProvider { get; } = CultureInfo.InvariantCulture;

    public static string TemperatureUnit => DrabeDexFormatter.TemperatureUnit;

    public static string DoubleToString(this double value)
    {
        return double.IsNaN(value) ? string.Empty : value.ToString(FormatProvider);
    }

    public static string DoubleToString(this double? value)
    {
        return value.HasValue ? DoubleToString(value.Value) : string.Empty;
    }

    public static string FloatToString(this float value)
    {
        return float.IsNaN(value) ? string.Empty : value.ToString(FormatProvider);
    }

    public static string FloatToString(this float? value)
    {
        return value.HasValue ? FloatToString(value.Value) : string.Empty;
    }

    public static string NumberToString(double value)
    {
        return DoubleToString(value);
    }

    /// <summary>
    /// 0.95 gives "95".
    /// </summary>
    public static string PercentToString(this double value)
    {
        return double.IsNaN(value) ? string.Empty : Math.Round(value * 100d, 10).ToString(FormatProvider);
    }

    public static string PercentToString(this double? value)
    {
        return value.HasValue ? PercentToString(value.Value) : string.Empty;
    }

    public static string BooleanToString(this bool value)
    {
        return value ? "Yes" : "No";
    }

    public static string BooleanToString(this bool? value)
    {
        return value.HasValue ? BooleanToString(value.Value) : string.Empty;
    }

    public static string DateTimeToString(DateTimeOffset? value)
    {
        return value?.ToString("yyyy-MM-dd HH:mm:ss", FormatProvider) ?? string.Empty;
    }

    public static string WindingIndexToShortString(this int windingIndex)
    {
        return WindingSystem.GetWSShortName((WS)(windingIndex + 1));
    }

    public static string WindingIndexToLongString(this int windingIndex)
    {
        return WindingSystem.GetWSLongName((WS)(windingIndex + 1));
    }

    /// <summary>
    /// The full value in the display unit, for data files.
    /// </summary>
    public static string TemperatureToString(this double value)
    {
        return DoubleToString(DrabeDexFormatter.DoFormatTemperatureAsFahrenheit ? FormatBase.Celcius2Fahrenheit(value) : value);
    }

    public static string TemperatureToString(this double? value)
    {
        return value.HasValue ? TemperatureToString(value.Value) : string.Empty;
    }

    /// <summary>
    /// The value in the display unit, rounded as the temperature formatter rounds it.
    /// </summary>
    public static string FormatTemperature(this double value)
    {
        return double.IsNaN(value) ? string.Empty : DrabeDexFormatter.Fmt_Temp.FormatNumber(FormatProvider, value);
    }

    public static string FormatTemperature(this double? value)
    {
        return value.HasValue ? FormatTemperature(value.Value) : string.Empty;
    }

    public static string FormatTemperatureWithUnit(this double value)
    {
        return double.IsNaN(value) ? string.Empty : $"{FormatTemperature(value)} {TemperatureUnit}";
    }

    public static string FormatTemperatureWithUnit(this double? value)
    {
        return value.HasValue ? FormatTemperatureWithUnit(value.Value) : string.Empty;
    }

    /// <summary>
    /// The temperature constant of a winding material, e.g. 234.5 for copper.
    /// </summary>
    public static string FormatTemperatureCoefficent(double value)
    {
        // In Fahrenheit the constant is 1.8 * T - 32, e.g. 390.1 for copper.
        var coefficient = DrabeDexFormatter.DoFormatTemperatureAsFahrenheit ? value * 1.8 - 32 : value;
        return double.IsNaN(coefficient) ? string.Empty : coefficient.ToString("0.0##", FormatProvider);
    }

    /// <summary>
    /// 330 gives "330°".
    /// </summary>
    public static string PhaseShiftAngleToString(double value)
    {
        return double.IsNaN(value) ? string.Empty : value.ToString("0.###", FormatProvider) + "°";
    }

    /// <summary>
    /// Rated power in kVA; withUnit appends the unit.
    /// </summary>
    public static string RatedPowerToString(this double value, bool withUnit)
    {
        if (double.IsNaN(value))
            return string.Empty;

        var text = DoubleToString(value);
        return withUnit ? text + " kVA" : text;
    }

    public static string RatedPowerToString(this double? value, bool withUnit)
    {
        return value.HasValue ? RatedPowerToString(value.Value, withUnit) : string.Empty;
    }

    /// <summary>
    /// Formats a value that may be missing: null or NaN give an empty string, anything else goes
    /// to format.
    /// </summary>
    public static string FormatOrEmpty(this double? value, Func<double, string> format)
    {
        if (!value.HasValue || double.IsNaN(value.Value))
            return string.Empty;

        return format(value.Value);
    }

    public static string FormatOrEmpty(this double value, Func<double, string> format)
    {
        return FormatOrEmpty((double?)value, format);
    }

    /// <summary>
    /// Formats with a device formatter and its format codes, e.g. "vpu" for value, prefix and unit.
    /// </summary>
    public static string FormatOrEmpty(this double? value, FormatBase formatter, string format)
    {
        return FormatOrEmpty(value, x => formatter.Format(x, format));
    }
}
