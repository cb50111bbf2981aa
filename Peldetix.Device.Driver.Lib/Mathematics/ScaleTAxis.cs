/*
 * Chooses the tick spacing and the end value, both in seconds, for a time axis that must reach a
 * given duration. The constructor then lists every tick from zero to the end with a clock-style
 * label. The lookup picks the first row whose bound is at least tmax, so the axis end is never
 * below tmax inside the table.
 */
using System;

namespace Peldetix.Device.Driver.Lib.Mathematics
{
    /// <summary>
    /// Calculation of Spacing for time Axis
    /// </summary>
    public class ScaleTAxis
    {
        /// <summary>
        /// Tick spacing in seconds.
        /// </summary>
        public int Dt_s { get; }
        /// <summary>
        /// Axis end in seconds.
        /// </summary>
        public int TMax_s { get; }
        /// <summary>
        /// Each tick's position in seconds paired with its label.
        /// </summary>
        public List<(int, string)> Values { get; }

        public ScaleTAxis(double tmax)
        {
            var (dt_s, tmax_s) = GetTAxisDatapoints(tmax);
            this.Dt_s = dt_s;
            this.TMax_s = tmax_s;
            this.Values = new List<(int, string)>();
            // Ticks below one hour use mm:ss and later ticks h:mm:ss. Example: tmax 70 selects
            // (15, 75), giving ticks 0, 15, 30, 45, 60 and 75, with the last labelled "01:15".
            for (int i = 0; i <= tmax_s; i += dt_s) this.Values.Add((i, TimeSpan.FromSeconds(i).ToString(i < 3600 ? @"mm\:ss" : @"h\:mm\:ss")));
        }

        public static (int dt_s, int tmax_s) GetTAxisDatapoints(double tmax)
        {
            // Relational patterns are tested top to bottom and the first match wins; zero or
            // negative durations take the first arm, (2, 10). Above 172800 the axis uses five
            // equal steps with truncated integers, so 200000 gives (40000, 200000).
            return tmax switch
            {
                <= 10.0 => (2, 10),
                <= 15.0 => (5, 15),
                <= 20.0 => (5, 20),
                <= 25.0 => (5, 25),
                <= 30.0 => (5, 30),
                <= 40.0 => (10, 40),
                <= 50.0 => (10, 50),
                <= 60.0 => (10, 60),
                <= 75.0 => (15, 75),
                <= 90.0 => (15, 90),
                <= 100.0 => (20, 100),
                <= 120.0 => (20, 120),
                <= 150.0 => (30, 150),
                <= 180.0 => (30, 180),
                <= 240.0 => (60, 240),
                <= 300.0 => (60, 300),
                <= 360.0 => (120, 360),
                <= 480.0 => (120, 480),
                <= 600.0 => (120, 600),
                <= 900.0 => (300, 900),
                <= 1200.0 => (300, 1200),
                <= 1500.0 => (300, 1500),
                <= 1800.0 => (600, 1800),
                <= 2400.0 => (600, 2400),
                <= 3000.0 => (600, 3000),
                <= 3600.0 => (900, 3600),
                <= 4800.0 => (1200, 4800),
                <= 6000.0 => (1200, 6000),
                <= 7200.0 => (1200, 7200),
                <= 9000.0 => (1800, 9000),
                <= 10800.0 => (3600, 10800),
                <= 14400.0 => (3600, 14400),
                <= 21600.0 => (7200, 21600),
                <= 28800.0 => (7200, 28800),
                <= 32400.0 => (10800, 32400),
                <= 43200.0 => (10800, 43200),
                <= 57600.0 => (14400, 57600),
                <= 86400.0 => (21600, 86400),
                <= 115200.0 => (28800, 115200),
                <= 129600.0 => (43200, 129600),
                <= 172800.0 => (43200, 172800),
                _ => ((int)(tmax / 5.0), (int)tmax),
            };
        }
    }
}
