/*
 * Converts between three-terminal resistor network models: measured terminal-pair resistances, a
 * star of three legs meeting at a common node, and a delta of three resistors between terminal
 * pairs. Star4 built from measurements solves for the legs, and Delta built from a Star4 applies
 * the star-to-delta transform. Each model's *_total values give the resistance seen between two
 * terminals.
 */
namespace Peldetix.Device.Driver.Lib.Mathematics
{
    public class ModelTrafo_Delta
    {
        public double R12 { get; }
        public double R23 { get; }
        public double R31 { get; }


        /// <summary>
        /// Parallel combination s1·s2/(s1+s2); 6 and 3 give 2. An infinite value acts as an open
        /// branch, so the other value is returned, and a zero sum returns 0 instead of dividing.
        /// </summary>
        private double calc(double s1, double s2)
        {
            if (Double.IsInfinity(s1))
                return s2;
            if (Double.IsInfinity(s2))
                return s1;
            if (s1 + s2 == 0.0)
                return 0.0;
            return (s1 * s2) / (s1 + s2);
        }


        /// <summary>
        /// Between two terminals, one delta edge lies in parallel with the series path through the
        /// other two.
        /// </summary>
        public double R12_total => calc(this.R12, (this.R23 + this.R31));

        public double R23_total => calc(this.R23, (this.R31 + this.R12));

        public double R31_total => calc(this.R31, (this.R12 + this.R23));


        public ModelTrafo_Delta(ModelTrafo_Star4 star4)
        {
            // Each delta edge equals SumR divided by the opposite star leg. Legs of 1 give SumR =
            // 3 and edges of 3, and R12_total = 3 ∥ 6 = 2, which equals R10 + R20. When SumR is 0,
            // the edges stay 0.
            double SumR = star4.R10 * star4.R20 + star4.R20 * star4.R30 + star4.R30 * star4.R10;
            if (SumR != 0.0)
            {
                this.R12 = SumR / star4.R30;
                this.R23 = SumR / star4.R10;
                this.R31 = SumR / star4.R20;
            }
        }

        public ModelTrafo_Delta(double r12_m, double r23_m, double r31_m)
        {
            this.R12 = r12_m;
            this.R23 = r23_m;
            this.R31 = r31_m;
        }
    }

    public class ModelTrafo_Star4
    {
        public double R10 { get; }
        public double R20 { get; }
        public double R30 { get; }

        public double R12_total { get; private set; }
        public double R23_total { get; private set; }
        public double R31_total { get; private set; }


        public ModelTrafo_Star4(ModelTrafo_Measured measured)
        {
            // Solves R12 = R10+R20, R23 = R20+R30 and R31 = R30+R10 for the legs; measured values
            // of 2, 2, 2 give legs of 1.
            this.R10 = 0.5 * (measured.R12_m - measured.R23_m + measured.R31_m);
            this.R20 = 0.5 * (measured.R12_m + measured.R23_m - measured.R31_m);
            this.R30 = 0.5 * (-measured.R12_m + measured.R23_m + measured.R31_m);

            this.R12_total = measured.R12_m;
            this.R23_total = measured.R23_m;
            this.R31_total = measured.R31_m;
        }

        public ModelTrafo_Star4(double R10, double R20, double R30)
        {
            this.R10 = R10;
            this.R20 = R20;
            this.R30 = R30;

            // Between two star terminals the two legs are in series.
            this.R12_total = (R10 + R20);
            this.R23_total = (R20 + R30);
            this.R31_total = (R30 + R10);
        }

    }
}
