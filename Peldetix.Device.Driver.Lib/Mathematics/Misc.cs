/*
 * Static helpers that clamp a number to a range and round it up or down to a multiple of a step,
 * with float, double and int overloads. RangeY.Round in ScaleYAxis uses RoundDn for the minimum
 * and RoundUp for the maximum.
 */
namespace Peldetix.Device.Driver.Lib.Mathematics
{
    public class Misc
    {

        /// <summary>
        /// restricts a value to given range/limits
        /// </summary>
        /// <param name="x">input value</param>
        /// <param name="min">smallest value</param>
        /// <param name="max">largest value</param>
        /// <returns>limited result</returns>
        public static float LimitNumber(float x, float min, float max)
        {
            if (x < min)
                return min;
            if (x > max)
                return max;
            return x;
        }

        public static double LimitNumber(double x, double min, double max)
        {
            if (x < min)
                return min;
            if (x > max)
                return max;
            return x;
        }

        public static int LimitNumber(int x, int min, int max)
        {
            if (x < min)
                return min;
            if (x > max)
                return max;
            return x;
        }

        /// <summary>
        /// Rounds up to the next multiple of rnd and then to 8 decimals to remove binary noise.
        /// Example: x = 0.23 and rnd = 0.1 give ceil(2.3)·0.1 = 0.3. A non-positive step returns x
        /// unchanged.
        /// </summary>
        public static double RoundUp(double x, double rnd)
        {
            if (rnd <= 0) return x;
            return Math.Round(rnd * Math.Ceiling(x / rnd), 8);
        }

        public static float RoundUp(float x, float rnd)
        {
            if (rnd <= 0) return x;
            return (float)Math.Round(rnd * Math.Ceiling(x / rnd), 6);
        }

        public static int RoundUp(int x, int rnd)
        {
            if (rnd <= 1) return x;
            // Adds one step when a positive remainder exists. 7 with step 5 gives 10, while −7
            // gives −5 because C# division truncates toward zero.
            return rnd * (x / rnd + ((x % rnd > 0) ? 1 : 0));
        }

        public static double RoundDn(double x, double rnd)
        {
            if (rnd <= 0) return x;
            // The 1e-9 shift makes a value lying exactly on a multiple drop one step. Example: x =
            // 10 with rnd = 5 gives 5, while x = 11 gives 10.
            return Math.Round(rnd * Math.Floor(x / rnd - 1e-9), 8);
        }

        public static float RoundDn(float x, float rnd)
        {
            if (rnd <= 0) return x;
            return (float)Math.Round(rnd * Math.Floor(x / rnd - 1e-9), 6);
        }
        public static int RoundDn(int x, int rnd)
        {
            if (rnd <= 1) return x;
            // Truncating division rounds negatives toward zero; −7 with step 5 gives −5.
            return rnd * (x / rnd);
        }
    }
}
