/*
 * Clamp helpers for float and double that return NaN if the value or either bound is NaN, and
 * otherwise pin the value into the range low to high.
 */
namespace Peldetix.Device.Driver.Lib.Extensions.Float;

public static class Extension
{
    public static float Limit(this float num, float low, float high)
    {
        if (float.IsNaN(num))
        {
            return float.NaN;
        }
        
        if (float.IsNaN(low))
        {
            return float.NaN;
        }
        
        if (float.IsNaN(high))
        {
            return float.NaN;
        }
        
        // Bound order is not checked: 3 limited to low 10, high 0 gives 10, since the low test
        // comes first.
        if (num < low) return low;
        if (num > high) return high;
        return num;
    }

    public static double Limit(this double num, double low, double high)
    {
        if (double.IsNaN(num))
        {
            return double.NaN;
        }
        
        if (double.IsNaN(low))
        {
            return double.NaN;
        }
        
        if (double.IsNaN(high))
        {
            return double.NaN;
        }
        
        if (num < low) return low;
        if (num > high) return high;
        return num;
    }
}
