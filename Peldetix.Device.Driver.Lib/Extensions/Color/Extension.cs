/*
 * Grades a quality value into a three-level enum and turns that grade into a drawing colour.
 * QualityColor grades by the absolute value, and QualityColor_from_stdev grades by a value rounded
 * to one decimal, only while enabled. toColor and isStable then read the grade, and Green is the
 * only stable one.
 */
using static Peldetix.Device.Driver.Lib.Extensions.Color.Extension.eQualityColor;
using System;

namespace Peldetix.Device.Driver.Lib.Extensions.Color
{
    public static class Extension
    {
        public enum eQualityColor
        {
            Transparent,
            Green,
            Orange
        }


        /// <summary>
        /// eQualitycolor to color
        /// </summary>
        /// <param name="col">color as eQualityColor</param>
        public static System.Drawing.Color toColor(this Extension.eQualityColor col)
        {
            switch (col)
            {
                case Green:
                    return System.Drawing.Color.Green;
                case Orange:
                    return System.Drawing.Color.Orange;

                default:
                    return System.Drawing.Color.Transparent;
            }
        }



        public static bool isStable(this eQualityColor col)
        {
            return col == Green;
        }



        public static eQualityColor QualityColor(double quality)
        {
            var q = Math.Abs(quality);

            // Example: -1.05 gives 1.05, which is Green; 1.5 is Orange; exactly 2.2 is already
            // Transparent.
            if (q < 1.1)
            {
                return Green;
            }
            else if (q < 2.2)
            {
                return Orange;
            }
            else
            {
                return Transparent;
            }
        }



        public static eQualityColor QualityColor_from_stdev(this double quality, bool enabled, bool AvgFull)
        {
            // Rounding decides the band: -0.34 becomes -0.3 and stays Orange, while -0.36 becomes
            // -0.4 and falls to Transparent.
            var dblval = Math.Round(quality, 1);

            if (enabled)
            {
                if (double.IsNaN(dblval)) //NaN = Oberflächenkompensation inaktiv
                    return Green;
                // Without AvgFull, a non-negative value is only Orange, through the next check.
                if (AvgFull && (dblval >= 0))
                    return Green;
                if (dblval >= -0.3)
                    return Orange;
            }

            return Transparent;
        }

    }
}
