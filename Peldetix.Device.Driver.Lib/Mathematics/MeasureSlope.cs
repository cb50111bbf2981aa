/*
 * Estimates the local average and least-squares slope of equally spaced samples over a symmetric
 * window. MeasureSlope centres a window of 2N+1 shorts on an index and works in integers until the
 * final division. MeasureSlope_dbl takes an odd number of values from the end of a collection and
 * assigns each an x coordinate that rises with its index.
 */
using System.Collections.Concurrent;

namespace Peldetix.Device.Driver.Lib.Mathematics
{
    public class MeasureSlope
    {
        public int N;
        private readonly int NP;
        private readonly long SumX2;

        public MeasureSlope(int N)
        {
            this.N = N;
            // The window width is 2N+1, and SumX2 = Σp² for p = −N..N; for N = 2 this is 2·(1+4) =
            // 10.
            this.NP = 2 * N + 1;
            for (int i = 1; i <= N; i++) this.SumX2 += 2 * (i * i);
        }

        /// <summary>
        /// Indices x−N through x+N must lie inside data. Avg is integer-divided and truncates
        /// toward zero. Example: 1,2,3,4,5 centred on 3 gives Avg 3 and Sum = 4+1+0+1+4 = 10, so
        /// the slope is 10/10 = 1.
        /// </summary>
        public (int x, int avg, float slope) CalcSlope(short[] data, int x)
        {
            int Avg = 0;
            long Sum = 0;
            for (int p = -this.N; p <= this.N; p++)
            {
                Avg += data[x + p];
            }

            Avg /= this.NP;

            for (int p = -this.N; p <= this.N; p++)
            {
                Sum += (p * (data[x + p] - Avg));
            }

            return (x, Avg, ((float)Sum) / ((float)this.SumX2));
        }
    }
    public static class MeasureSlope_dbl // Same again but for Doubles
    {
        public static (double avg, double slope, int num) Calc_Avg_Slope(ICollection<double> Vals)
        {

            if ((Vals == null) || (Vals.Count < 3))
                return (0, 0, 0);

            int num = Vals.Count - 1;
            int NP = Vals.Count;

            // Enforce odd numbers of Values
            if (NP % 2 == 0)
                NP--;
            // With an even count the lowest-index value is left out, so the window covers indices
            // num down to 1.
            int N = NP / 2;

            double Sum = 0;
            double SProd = 0;
            // Closed form of Σp² over −N..N; N = 2 gives 2·2·3·5/6 = 10, and the product is always
            // divisible by 6.
            int SumX2 = (2 * N * (N + 1) * (2 * N + 1)) / 6;

            for (int p = 0; p < NP; p++)
            {
                double value = Vals.ElementAt(num - p);
                Sum += value;
                // The element at index i gets weight i − num + N, so the highest index has +N;
                // when the collection holds its newest value first, a positive slope means the
                // values fall over time.
                SProd += value * (N - p);
            }

            double Avg = Sum / NP;
            double Slope = SProd / SumX2;

            return (Avg, Slope, NP);
        }
    }
}
