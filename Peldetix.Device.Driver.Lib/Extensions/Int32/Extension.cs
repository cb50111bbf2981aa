/*
 * Integer clamp and inclusive range test; both bounds count as inside, so 5.IsInLimit(0, 5) is
 * true.
 */
namespace Peldetix.Device.Driver.Lib.Extensions.Int32;

public static class Extension
{
    public static int Limit(this int num, int low, int high)
    {
        if (num < low) return low;
        if (num > high) return high;
        return num;
    }

    public static bool IsInLimit(this int num, int low, int high)
    {
        if (num < low) return false;
        if (num > high) return false;
        return true;
    }
}
