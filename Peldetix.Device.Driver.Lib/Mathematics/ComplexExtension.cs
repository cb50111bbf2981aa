/*
 * Small helpers: a complex value with both parts NaN, the phase in degrees, the squared magnitude
 * without a square root, and an extension that forwards to Statistics.StdDev_Avg_Reso.
 */
using System.Numerics;

namespace Peldetix.Device.Driver.Lib.Mathematics
{
    public static class ComplexExtension
    {
        /// <summary>
        /// A complex value that stands for "no value".
        /// </summary>
        public static Complex NaN() => new Complex(double.NaN, double.NaN);

        /// <summary>
        /// Phase comes from Atan2 and lies in -π..π, so the result lies in -180..180 degrees; for
        /// example, i gives 90.
        /// </summary>
        public static double AngleInDegree(this Complex c) => c.Phase * 180.0 / Math.PI;

        public static double MagnitudeSquared(this Complex c) => c.Real * c.Real + c.Imaginary * c.Imaginary;
    }

    public static class StatisticsExtension
    {
        /// <inheritdoc cref="Statistics.StdDev_Avg_Reso(ICollection{double})"/>
        public static (double stdev, double avg, double reso, double resodigits) StdDev_Avg_Reso(this ICollection<double> doubleList)
            => Statistics.StdDev_Avg_Reso(doubleList);
    }
}
