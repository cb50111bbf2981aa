namespace Peldetix.Device.Driver.Lib.Mathematics
{
    /// <summary>
    /// Calculation of Spacing for Axis
    /// Selects factor of 1, 2, 5 steps
    /// </summary>
    public class RoundNumber_1_2_5
    {
        public double Normalized;
        public double Factor;
        public int Step;
        public double Grid;

        /// <summary>
        /// Caclculates Step distance for Axis
        /// </summary>
        /// <param name="f">Range of Axis</param>
        public RoundNumber_1_2_5(double f)
        {
            this.Normalized = Math.Abs(f);
            this.Factor = 1.0;

            for (int i = 0; i < 9; i++)
            {
                if (this.Normalized >= 10)
                    break;
                this.Normalized *= 10;
                this.Factor /= 10;
            }

            for (int i = 0; i < 8; i++)
            {
                if (this.Normalized <= 100)
                    break;
                this.Normalized /= 10;
                this.Factor *= 10;
            }
            this.Step = (this.Normalized <= 12) ? 2 : (this.Normalized <= 30) ? 5 : (this.Normalized <= 60) ? 10 : 20;
            this.Grid = this.Step * this.Factor;
        }
    }

    /// <summary>
    /// Range of Y-Axis
    /// </summary>
    public class RangeY
    {
        public double Min;
        public double Max;

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="min">Min Value</param>
        /// <param name="max">Max Value</param>
        public RangeY(double min, double max)
        {
            this.Min = Double.IsInfinity(min) ? 1 : min; ;
            this.Max = Double.IsInfinity(max) ? 1 : max; ;
        }

        /// <summary>
        /// Copy-Constructor 
        /// </summary>
        public RangeY(RangeY rng) : this(rng.Min, rng.Max)
        {
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="mm">MinMax from class</param>
        public RangeY(MinMax mm) : this(mm.MinVal, mm.MaxVal)
        {
        }

        /// <summary>
        /// Rounds both, Min and Max
        /// </summary>
        /// <param name="step">Value to roundup to</param>
        /// <returns>Rounded RangeY</returns>
        public RangeY Round(double step)
        {
            return new RangeY(Misc.RoundDn(this.Min, step), Misc.RoundUp(this.Max, step));
        }

        // Helper-Calculations
        public double Average => (this.Min + this.Max) * 0.5;
        public double Diff => (this.Max - this.Min);
        public double DiffAbs => Math.Abs(this.Max - this.Min);
    }

    /// <summary>
    /// Class for Scaling Y given Axis
    /// </summary>
    public class ScaleYAxis
    {
        public readonly double Ymin;
        public readonly double Ymax;
        public readonly int YScaleIntervals;

        /// <summary>
        /// Constructor of ScaleYAxis
        /// </summary>
        /// <param name="rng">Range</param>
        /// <param name="LimitRngAbs">Min. Range absolute</param>
        /// <param name="LimitRngRel">Relative Limit</param>
        public ScaleYAxis(RangeY rng, double LimitRngAbs, double LimitRngRel)
        {
            double Limit = Math.Max(LimitRngRel * rng.Average, LimitRngAbs);
            RoundNumber_1_2_5 rnd;
            if (rng.DiffAbs < Limit)
            {
                rng = new RangeY(rng.Average - (Limit * 0.5), rng.Average + (Limit * 0.5));
                rnd = new RoundNumber_1_2_5(rng.DiffAbs);
            }
            else
            {
                rnd = new RoundNumber_1_2_5(rng.DiffAbs);
            }

            RangeY rng2nd = rng.Round(rnd.Grid);
            this.YScaleIntervals = (int)System.Math.Round(rng2nd.DiffAbs / rnd.Grid);
            this.Ymin = rng2nd.Min;
            this.Ymax = rng2nd.Max;
        }
    }
}
