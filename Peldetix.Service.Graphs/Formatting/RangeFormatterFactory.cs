/*
 * Makes the label formatter of an axis from its value type and from the step between its ticks:
 * the step decides how many decimals a label shows, so neighbouring labels always differ. A percent
 * axis holds fractions and is labelled in percent (0.005 as 0.5); any other axis with its own
 * ValueFormatter keeps it.
 */
using System.Globalization;

namespace Peldetix.Service.Graphs.Formatting;

public class RangeFormatter
{
    private readonly Func<double, string> _format;

    public RangeFormatter(Func<double, string> format)
    {
        _format = format;
    }

    public string Format(double value) => _format(value);
}

public static class RangeFormatterFactory
{
    private const int DefaultIntervalCount = 10;

    private static readonly string[] SiPrefixes = { "p", "n", "µ", "m", "", "k", "M", "G", "T" };

    /// <summary>
    /// For an axis whose ticks are not known yet; category axes use this one.
    /// </summary>
    public static RangeFormatter CreateRangeFormatter(GraphAxis axis, bool isXAxis)
    {
        return CreateRangeFormatter(axis, OptimalRange.GetOptimalRange(axis.Range, DefaultIntervalCount), isXAxis);
    }

    public static RangeFormatter CreateRangeFormatter(GraphAxis axis, OptimalRange range, bool isXAxis)
    {
        return CreateRangeFormatter(axis, range.Minimum, range.Maximum, range.Step, isXAxis);
    }

    public static RangeFormatter CreateRangeFormatter(GraphAxis axis, double minimum, double maximum, double step, bool isXAxis)
    {
        if (axis.ValueFormatter != null && axis.ValueType != AxisValueType.Percent)
            return new RangeFormatter(axis.ValueFormatter);

        var culture = CultureInfo.InvariantCulture;
        var decimals = GetDecimals(step);
        var largest = Math.Max(Math.Abs(minimum), Math.Abs(maximum));

        return axis.ValueType switch
        {
            AxisValueType.Category => new RangeFormatter(value => FormatCategory(axis, value)),
            AxisValueType.Eng => new RangeFormatter(value => FormatEngineering(value, largest, step)),
            AxisValueType.Percent => new RangeFormatter(value => (value * 100).ToString("F" + GetDecimals(step * 100), culture)),
            AxisValueType.Time or AxisValueType.TimeInSeconds when largest >= 60 && step >= 1 =>
                new RangeFormatter(value => FormatElapsedTime(value, largest)),
            _ => new RangeFormatter(value => value.ToString("F" + decimals, culture))
        };
    }

    /// <summary>
    /// The tick positions from the minimum to the maximum of the range.
    /// </summary>
    public static IEnumerable<double> GetOptimalTicks(GraphAxis axis, OptimalRange range)
    {
        if (range.Step <= 0)
            yield break;

        var count = (int)Math.Floor((range.Maximum - range.Minimum) / range.Step + 1e-9);
        for (var index = 0; index <= count; index++)
        {
            var tick = range.Minimum + index * range.Step;

            // Categories are whole indexes only.
            if (axis.ValueType == AxisValueType.Category && Math.Abs(tick - Math.Round(tick)) > 1e-9)
                continue;

            yield return Math.Round(tick, Math.Clamp(GetDecimals(range.Step) + 2, 0, 15));
        }
    }

    /// <summary>
    /// The decimals needed to tell ticks this far apart: 0.25 needs 2, 0.5 needs 1, 20 needs 0.
    /// </summary>
    internal static int GetDecimals(double step)
    {
        if (!double.IsFinite(step) || step <= 0)
            return 0;

        for (var decimals = 0; decimals < 10; decimals++)
        {
            var scaled = step * Math.Pow(10, decimals);
            if (Math.Abs(scaled - Math.Round(scaled)) < 1e-6 * Math.Max(1, scaled))
                return decimals;
        }

        return 10;
    }

    private static string FormatCategory(GraphAxis axis, double value)
    {
        var index = (int)Math.Round(value);
        return index >= 0 && index < axis.Values.Count ? axis.Values[index] : string.Empty;
    }

    private static string FormatEngineering(double value, double largest, double step)
    {
        // One prefix for the whole axis, chosen by its largest value, so the labels line up.
        var exponent = largest > 0 ? (int)Math.Floor(Math.Log10(largest) / 3) : 0;
        exponent = Math.Clamp(exponent, -4, 4);
        var scale = Math.Pow(1000, exponent);
        var decimals = GetDecimals(step / scale);
        var text = (value / scale).ToString("F" + Math.Min(decimals, 6), CultureInfo.InvariantCulture);
        return text + SiPrefixes[exponent + 4];
    }

    private static string FormatElapsedTime(double seconds, double largest)
    {
        var time = TimeSpan.FromSeconds(Math.Round(Math.Abs(seconds)));
        var sign = seconds < 0 ? "-" : string.Empty;

        return largest >= 3600
            ? $"{sign}{(int)time.TotalHours}:{time.Minutes:D2}:{time.Seconds:D2}"
            : $"{sign}{(int)time.TotalMinutes}:{time.Seconds:D2}";
    }
}
