/*
 * Fits a straight line y = a + b·x to paired samples by least squares, once in double precision
 * and once with float storage that widens to double for the divisions. Each constructor keeps the
 * input arrays, builds five running sums in one pass and derives slope b and intercept a from
 * them. Fx, r, cov, SmartCpy and the variance helpers all read those sums, N and the kept arrays,
 * so they describe only the data given at construction. SmartCpy uses the fitted line to drop
 * outliers, while CpyWithoutZero is a standalone filter that removes zero and NaN y values.
 */
namespace Peldetix.Device.Driver.Lib.Mathematics
{
    public class LineareRegression
    {
        private double[] _x;
        private double[] _y;

        /// <summary>
        /// Intercept of the fitted line; Fx returns a + b·x.
        /// </summary>
        public double a;
        public double b;

        /// <summary>
        /// Running sums over all points; the closed-form slope, variances, covariance and r are
        /// computed from these instead of rereading the arrays.
        /// </summary>
        public double sum_x;
        public double sum_x2;
        public double sum_y;
        public double sum_y2;
        public double sum_xy;

        /// <summary>
        /// Sample count used by every formula; it stays 0 for empty input, a single point or
        /// mismatched X and Y lengths, because the constructor returns before setting it.
        /// </summary>
        public int N;

        public LineareRegression(double[] X, double[] Y)
        {
            _x = X;
            _y = Y;

            // A single point gives a horizontal line through it (a = Y[0], b = 0), with N and the
            // sums left at zero.
            if (X.Length == 0)
                return;

            else if (X.Length == 1)
            {
                a = Y[0];
                b = 0;
                return;
            }

            if (X.Length != Y.Length)
                return;

            N = X.Length;
            double xx, yy;

            for (int i = 0; i < X.Length; i++)
            {
                xx = _x[i];
                yy = _y[i];
                sum_x += xx;
                sum_x2 += xx * xx;
                sum_y += yy;
                sum_y2 += yy * yy;
                sum_xy += xx * yy;
            }

            try
            {
                // Slope b = (NΣxy − ΣxΣy)/(NΣx² − (Σx)²). Example: points (0,1), (1,3), (2,5) give
                // N=3, Σx=3, Σy=9, Σx²=5, Σxy=13, so b = (39−27)/(15−9) = 2. Floating-point
                // division by zero yields NaN or infinity rather than an exception.
                b = (N * sum_xy - sum_x * sum_y) / (N * sum_x2 - sum_x * sum_x);
            }
            catch
            {
                b = 0;
            }


            try
            {
                // Intercept from the means, a = ȳ − b·x̄; in the example (9 − 2·3)/3 = 1.
                a = (sum_y - b * sum_x) / N;
            }
            catch
            {
                a = 0;
            }

            // A NaN result, as from 0/0 when all x are equal or from NaN inputs, resets the line
            // to zero so that Fx returns 0 rather than NaN.
            if (Double.IsNaN(a) || Double.IsNaN(b))
            {
                a = 0;
                b = 0;
            }
        }

        /// <summary>
        /// Returns copies of the points whose absolute residual is below Fac times the sample
        /// standard deviation of y, keeping their original order. Example: Fac = 2 and sigma = 1.5
        /// keep points within 3 of the line.
        /// </summary>
        public void SmartCpy(double Fac, out double[] X, out double[] Y)
        {
            // Determine Number of valid
            int[] f = new int[N];
            double sigma = Math.Sqrt(this.VarianzY);
            int ac = 0;
            for (int i = 0; i < _x.Length; i++)
            {
                if (Math.Abs(_y[i] - Fx(_x[i])) < Fac * sigma)
                    f[ac++] = i;
            }

            X = new double[ac];
            Y = new double[ac];
            ac = 0;
            for (; ac < X.Length; ac++)
            {
                X[ac] = _x[f[ac]];
                Y[ac] = _y[f[ac]];
            }
        }

        /// <summary>
        /// Keeps the pairs whose Y is neither NaN nor zero; X is not inspected, and the output
        /// arrays are sized exactly to the survivors.
        /// </summary>
        public static void CpyWithoutZero(double[] Xin, double[] Yin, out double[] X, out double[] Y)
        {
            // Determine Number of valid
            int[] f = new int[Xin.Length];
            int ac = 0;
            for (int i = 0; i < Xin.Length; i++)
            {
                if ((Double.IsNaN(Yin[i]) == false) && (Yin[i] != 0))
                    f[ac++] = i;
            }

            X = new double[ac];
            Y = new double[ac];
            ac = 0;
            for (; ac < X.Length; ac++)
            {
                X[ac] = Xin[f[ac]];
                Y[ac] = Yin[f[ac]];
            }
        }

        /// <summary>
        /// Sample variance with the N−1 denominator, (NΣx² − (Σx)²)/(N(N−1)); the example gives
        /// (15−9)/6 = 1 for x and (105−81)/6 = 4 for y.
        /// </summary>
        private double VarianzX => (N * sum_x2 - (sum_x * sum_x)) / (N * (N - 1));
        private double VarianzY => (N * sum_y2 - (sum_y * sum_y)) / (N * (N - 1));
        /// <summary>
        /// Sample covariance (Σxy − ΣxΣy/N)/(N−1); the example gives (13−9)/2 = 2.
        /// </summary>
        private double CoVarianz => (sum_xy - (sum_x * sum_y / N)) / (N - 1);

        /// <summary>
        /// Computes covariance from the stored arrays through Statistics.CoVar rather than from the
        /// sums, and returns 0 below two points.
        /// </summary>
        public double cov => N < 2 ? 0 : Statistics.CoVar(_x, _y);

        public double r
        {
            get
            {
                try
                {
                    if (N < 2)
                        return 0;
                    // Pearson correlation, covariance over the root of both variances; the example
                    // gives 2/√(1·4) = 1.
                    return this.CoVarianz / (Math.Sqrt(this.VarianzX * this.VarianzY));
                }
                catch
                {
                    return 0;
                }
            }
        }

        public double Fx(double x)
        {
            return a + (b * x);
        }
    }

    /// <summary>
    /// The same algorithm with float arrays. Sums accumulate in float, while slope, intercept, r
    /// and Fx widen to double before dividing and then cast back.
    /// </summary>
    public class LineareRegression_flt
    {
        private float[] _x;
        private float[] _y;

        public float a;
        public float b;

        public float sum_x;
        public float sum_x2;
        public float sum_y;
        public float sum_y2;
        public float sum_xy;

        public int N;

        public LineareRegression_flt(float[] X, float[] Y)
        {
            _x = X;
            _y = Y;

            if (X.Length == 0)
                return;
            else if (X.Length == 1)
            {
                a = Y[0];
                b = 0;
                return;
            }

            if (X.Length != Y.Length)
                return;

            N = X.Length;
            float xx, yy;

            for (int i = 0; i < X.Length; i++)
            {
                xx = _x[i];
                yy = _y[i];
                sum_x += xx;
                sum_x2 += xx * xx;
                sum_y += yy;
                sum_y2 += yy * yy;
                sum_xy += xx * yy;
            }

            try
            {
                b = (float)(((double)N * sum_xy - (double)sum_x * sum_y) / ((double)N * sum_x2 - (double)sum_x * sum_x));
            }
            catch
            {
                b = 0;
            }


            try
            {
                a = (float)((sum_y - (double)b * sum_x) / N);
            }
            catch
            {
                a = 0;
            }

            if (float.IsNaN(a) || float.IsNaN(b))
            {
                a = 0;
                b = 0;
            }
        }

        public void SmartCpy(float Fac, out float[] X, out float[] Y)
        {
            // Determine Number of valid
            int[] f = new int[N];
            float sigma = (float)Math.Sqrt(this.VarianzY);
            int ac = 0;
            for (int i = 0; i < _x.Length; i++)
            {
                if (Math.Abs(_y[i] - Fx(_x[i])) < Fac * sigma)
                    f[ac++] = i;
            }

            X = new float[ac];
            Y = new float[ac];
            ac = 0;
            for (; ac < X.Length; ac++)
            {
                X[ac] = _x[f[ac]];
                Y[ac] = _y[f[ac]];
            }
        }

        public static void CpyWithoutZero(float[] Xin, float[] Yin, out float[] X, out float[] Y)
        {
            // Determine Number of valid
            int[] f = new int[Xin.Length];
            int ac = 0;
            for (int i = 0; i < Xin.Length; i++)
            {
                // The float is widened to double for the NaN test, and NaN stays NaN on widening.
                if ((Double.IsNaN(Yin[i]) == false) && (Yin[i] != 0))
                    f[ac++] = i;
            }

            X = new float[ac];
            Y = new float[ac];
            ac = 0;
            for (; ac < X.Length; ac++)
            {
                X[ac] = Xin[f[ac]];
                Y[ac] = Yin[f[ac]];
            }
        }

        /// <summary>
        /// Overload that filters float input the same way and returns the kept values converted to
        /// double.
        /// </summary>
        public static void CpyWithoutZero(float[] Xin, float[] Yin, out double[] X, out double[] Y)
        {
            // Determine Number of valid
            int[] f = new int[Xin.Length];
            int ac = 0;
            for (int i = 0; i < Xin.Length; i++)
            {
                if ((Double.IsNaN(Yin[i]) == false) && (Yin[i] != 0))
                    f[ac++] = i;
            }

            X = new double[ac];
            Y = new double[ac];
            ac = 0;
            for (; ac < X.Length; ac++)
            {
                X[ac] = Xin[f[ac]];
                Y[ac] = Yin[f[ac]];
            }
        }

        /// <summary>
        /// These variants are computed entirely in float arithmetic, with N·(N−1) formed in int.
        /// </summary>
        private float VarianzX => (N * sum_x2 - (sum_x * sum_x)) / (N * (N - 1));
        private float VarianzY => (N * sum_y2 - (sum_y * sum_y)) / (N * (N - 1));
        private float CoVarianz => (sum_xy - (sum_x * sum_y / N)) / (N - 1);

        /// <summary>
        /// Unlike the double class, this uses the sum-based CoVarianz.
        /// </summary>
        public float cov => N < 2 ? 0 : this.CoVarianz;

        public float r
        {
            get
            {
                try
                {
                    if (N < 2)
                        return 0;
                    return (float)((double)(this.CoVarianz) / Math.Sqrt(this.VarianzX * this.VarianzY));
                }
                catch
                {
                    return 0;
                }
            }
        }

        public float Fx(float x)
        {
            return (float)(a + ((double)b * x));
        }
    }
}
