/*
 * Compares measured and set values, which pass through JSON and arithmetic, without demanding
 * bit-for-bit equality. Two NaN (or two missing) values count as equal.
 */
namespace Peldetix.Service.Models;

public static class NumberHelpers
{
    private const double RelativeTolerance = 1e-9;

    public static bool AreValuesEquals(this double value1, double value2)
    {
        if (double.IsNaN(value1) || double.IsNaN(value2))
            return double.IsNaN(value1) && double.IsNaN(value2);

        if (value1 == value2)
            return true;

        var scale = Math.Max(1d, Math.Max(Math.Abs(value1), Math.Abs(value2)));
        return Math.Abs(value1 - value2) <= RelativeTolerance * scale;
    }

    public static bool AreValuesEquals(this double? value1, double? value2)
    {
        if (!value1.HasValue || !value2.HasValue)
            return !value1.HasValue && !value2.HasValue;

        return AreValuesEquals(value1.Value, value2.Value);
    }
}
