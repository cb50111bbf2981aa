/*
 * Basic descriptive statistics over double arrays and collections: sums, covariance, correlation,
 * population standard deviation and a resolution measure in decimal digits. All deviations divide
 * by the item count, not count minus one, and the generic overloads take a selector that maps each
 * item to a double.
 */
using System.Collections.Generic;
using System;
using System.Linq;

namespace Peldetix.Device.Driver.Lib.Mathematics
{
    public class Statistics
    {
        public double sum_x { get; set; }
        public double sum_x2 { get; set; }
        public int N { get; set; }

        public Statistics(double[] X)
        {
            sum_x = Summe(X);
            sum_x2 = SummeProd(X, X);
            N = X.Length;
            // An empty array leaves both sums at 0 and N at 1, so N is never 0.
            if (N == 0) N = 1;
        }

        public static double Summe(double[] x)
        {
            double summe = 0.0;
            for (int i = 0; i < x.Length; i++)
                summe += x[i];
            return summe;
        }

        public static double SummeProd(double[] x, double[] y)
        {
            // Empty or unequal-length inputs yield 0 instead of an exception.
            if ((x.Length == 0) || (y.Length == 0) || (x.Length != y.Length))
                return 0;
            double prod = 0;
            for (int i = 0; i < x.Length; i++)
                prod += x[i] * y[i];
            return prod;
        }

        public static double CoVar(double[] x, double[] y)
        {
            if ((x.Length == 0) || (y.Length == 0) || (x.Length != y.Length))
                return 0;
            double cov = 0;
            double mx = Summe(x) / x.Length;
            double my = Summe(y) / y.Length;
            for (int i = 0; i < x.Length; i++)
                cov += (x[i] - mx) * (y[i] - my);
            // Population covariance: x = {1,2,3}, y = {2,4,6} give (2 + 0 + 2) / 3 = 4/3.
            return (cov / x.Length);		// Ausgabe in Einheit der Quelldaten
        }

        public static double Kor(double[] x, double[] y)
        {
            double sum_sq_x = 0, sum_sq_y = 0, prod = 0;

            double mx = Summe(x) / x.Length;
            double my = Summe(y) / y.Length;

            for (var i = 0; i < x.Length; ++i)
            {
                var xx = x[i] - mx;
                var yy = y[i] - my;
                prod += (xx * yy);
                sum_sq_x += (xx * xx);
                sum_sq_y += (yy * yy);
            }

            var div = Math.Sqrt(sum_sq_x * sum_sq_y);
            // Pearson correlation; when either series is constant the product of squared
            // deviations is zero and 0 is returned.
            if (Math.Abs(div) < 1e-20) // Sicherheitsabfrage
                return (0);

            return (prod / div);
        }

        public static double StandardDeviation(ICollection<double> doubleList)
        {
            if (doubleList.Count <= 1) return 0;
            var average = doubleList.Average();
            var sumOfDerivation = doubleList.Sum(value => value * value);
            // Uses mean of squares minus square of mean; Abs keeps the root real when rounding
            // pushes the difference slightly below zero.
            return Math.Sqrt(Math.Abs(sumOfDerivation / doubleList.Count - average * average));
        }

        public static double StdDev_ResoDigits(ICollection<double> doubleList)
        {
            if (doubleList.Count <= 1) return 0;
            var average = doubleList.Average();
            var sumOfDerivation = doubleList.Sum(value => value * value);
            var StdDev = Math.Abs(Math.Sqrt(Math.Abs(sumOfDerivation / doubleList.Count - average * average)));
            // Resolution digits are -log10 of deviation over mean: mean 100 with deviation 0.1
            // gives 0.001, so 3 digits. A zero mean with nonzero spread gives an infinite ratio
            // and returns 0; a ratio below 1e-10 returns 9.9, and results are capped at 9.9. A
            // deviation larger than the mean gives a negative result, e.g. ratio 10 gives -1.
            var reso = Math.Abs(StdDev / average);
            if (double.IsInfinity(reso)) return 0;
            if (reso < 1e-10) return 9.9f;
            return Math.Min(-Math.Log10(reso), 9.9);
        }

        public static (double stdev, double avg, double reso, double resodigits) StdDev_Avg_Reso<t>(ICollection<t> doubleList, Func<t, double> f)
        {
            // With one item or none, the average is the selector applied to the first item or to
            // the default value of t, and the other results are 0.
            if (doubleList.Count <= 1)
                return (0, f(doubleList.FirstOrDefault()), 0, 0);

            var average = doubleList.Sum(f) / doubleList.Count;

            static double square(double value) => value * value;
            var sumOfDerivation = doubleList.Sum(e => square(f(e) - average));
            var StdDev = Math.Sqrt(Math.Abs(sumOfDerivation / doubleList.Count));
            var reso = Math.Abs(StdDev / average);

            // Unlike StdDev_ResoDigits this clamps the digits to 0 through 9.9, so ratio 10 gives
            // 0 instead of -1, and a ratio below 1e-10 gives 9.9.
            var resodigits = Math.Max(0, Math.Min(9.9, -Math.Log10(Math.Max(1e-10, reso))));
            return (StdDev, average, reso, resodigits);
        }

        public static (double stdev, double avg, double reso, double resodigits) StdDev_Avg_Reso(ICollection<double> doubleList)
        {
            return StdDev_Avg_Reso(doubleList, f => f);
        }


        public static double StdDev_ResoDigits<t>(ICollection<t> doubleList, Func<t, double> f)
        {
            if (doubleList.Count <= 1) return 0;

            var average = doubleList.Sum(f) / doubleList.Count;
            double sumDerivation = 0;

            // pre sum
            foreach (var itm in doubleList)
            {
                var deri = f(itm) - average;
                sumDerivation += deri * deri;
            }

            var StdDev = Math.Abs(Math.Sqrt(sumDerivation / doubleList.Count));
            var reso = Math.Abs(StdDev / average);
            if (double.IsInfinity(reso)) return 0;

            if (reso < 1e-10) return 9.9f;
            return Math.Min(-Math.Log10(reso), 9.9);

        }

            /// <summary>
            /// Single pass collecting sum and sum of squares, giving the same population deviation
            /// as the non-generic overload.
            /// </summary>
            public static double StandardDeviation<t>(ICollection<t> doubleList, Func<t, double> f)
        {
            if (doubleList.Count <= 1) return 0;

            double total = 0;
            double total2 = 0;

            foreach (var itm in doubleList)
            {
                var temp = f(itm);
                total += temp;
                total2 += temp * temp;
            }

            var avg = total / doubleList.Count;

            return Math.Sqrt(Math.Abs(total2 / doubleList.Count - avg * avg));

        }


    }
}
