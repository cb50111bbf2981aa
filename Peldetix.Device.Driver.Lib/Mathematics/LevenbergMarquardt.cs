using System;

namespace Peldetix.Device.Driver.Lib.Mathematics
{
    /// <summary>
    /// Least-squares fit of a model curve y = f(t, Para) to the points (t_n, y_n) by the
    /// Levenberg-Marquardt method with the curve's analytic derivatives.
    /// </summary>
    public class LevenbergMarquardt
    {
        /// <summary>
        /// Curve with the data and the start parameters; Para holds the fit afterwards.
        /// </summary>
        public Curve curve;

        /// <summary>
        /// Relative change of the sum of squares below which the fit has converged.
        /// </summary>
        public double ftol = 1e-12;

        /// <summary>
        /// Relative change of the parameters below which the fit has converged.
        /// </summary>
        public double xtol = 1e-12;

        /// <summary>
        /// Largest cosine between the residuals and a column of the Jacobian at the minimum.
        /// </summary>
        public double gtol = 1e-12;

        public int maxIterations = 500;

        /// <summary>
        /// Result of the last fit:
        /// 0 improper input (fewer points than parameters, NaN in the data),
        /// 1 the sum of squares changes by less than ftol,
        /// 2 the parameters change by less than xtol,
        /// 3 both 1 and 2,
        /// 4 the residuals are orthogonal to the Jacobian (gtol),
        /// 5 maxIterations reached,
        /// 6 no step lowers the sum of squares any more (ftol too small),
        /// -1 the normal equations are singular.
        /// </summary>
        public int info;

        /// <summary>
        /// Iterations of the last fit.
        /// </summary>
        public int iterations;

        /// <summary>
        /// Sum of squared residuals of the last fit.
        /// </summary>
        public double chi2;

        public LevenbergMarquardt()
        {
        }

        private double SumOfSquares(double[] p)
        {
            double sum = 0;
            for (int i = 0; i < curve.m_dat; i++)
            {
                var r = curve.y_n[i] - curve.Fx(curve.t_n[i], p);
                sum += r * r;
            }
            return sum;
        }

        /// <summary>
        /// Fits curve.Para (the first n_par parameters) to the data; sets info.
        /// </summary>
        public void lm_minimize_der()
        {
            iterations = 0;
            int n = curve?.n_par ?? 0;
            int m = curve?.m_dat ?? 0;
            if (curve == null || n <= 0 || m < n || curve.t_n == null || curve.y_n == null
                || curve.t_n.Length < m || curve.y_n.Length < m || curve.Para.Length < n)
            {
                info = 0;
                return;
            }

            for (int i = 0; i < m; i++)
            {
                if (double.IsNaN(curve.t_n[i]) || double.IsNaN(curve.y_n[i]))
                {
                    info = 0;
                    return;
                }
            }

            var p = (double[])curve.Para.Clone();
            double lambda = 1e-3;
            chi2 = SumOfSquares(p);

            var jtj = new double[n, n];
            var jtr = new double[n];
            var grad = new double[n];

            for (iterations = 1; iterations <= maxIterations; iterations++)
            {
                // normal equations J^T J and J^T r
                Array.Clear(jtj);
                Array.Clear(jtr);
                var colNorm = new double[n];
                double rNorm = 0;
                for (int i = 0; i < m; i++)
                {
                    var t = curve.t_n[i];
                    var r = curve.y_n[i] - curve.Fx(t, p);
                    rNorm += r * r;
                    for (int j = 0; j < n; j++) grad[j] = curve.dFx(t, p, j);
                    for (int j = 0; j < n; j++)
                    {
                        jtr[j] += grad[j] * r;
                        colNorm[j] += grad[j] * grad[j];
                        for (int k = 0; k <= j; k++) jtj[j, k] += grad[j] * grad[k];
                    }
                }
                for (int j = 0; j < n; j++)
                    for (int k = j + 1; k < n; k++) jtj[j, k] = jtj[k, j];

                // residuals orthogonal to every column of the Jacobian: at the minimum
                double gmax = 0;
                rNorm = Math.Sqrt(rNorm);
                for (int j = 0; j < n; j++)
                {
                    if (colNorm[j] > 0 && rNorm > 0)
                        gmax = Math.Max(gmax, Math.Abs(jtr[j]) / (Math.Sqrt(colNorm[j]) * rNorm));
                }
                if (rNorm == 0 || gmax <= gtol)
                {
                    info = 4;
                    break;
                }

                // raise the damping until a step lowers the sum of squares
                bool improved = false;
                double[] pNew = null;
                double chi2New = chi2;
                while (lambda < 1e16)
                {
                    var a = new double[n, n];
                    for (int j = 0; j < n; j++)
                    {
                        for (int k = 0; k < n; k++) a[j, k] = jtj[j, k];
                        a[j, j] = jtj[j, j] * (1 + lambda) + (jtj[j, j] == 0 ? lambda : 0);
                    }

                    var delta = Solve(a, jtr);
                    if (delta == null)
                    {
                        lambda *= 10;
                        continue;
                    }

                    pNew = (double[])p.Clone();
                    for (int j = 0; j < n; j++) pNew[j] += delta[j];
                    chi2New = SumOfSquares(pNew);

                    if (!double.IsNaN(chi2New) && chi2New < chi2)
                    {
                        improved = true;
                        break;
                    }
                    lambda *= 10;
                }

                if (!improved)
                {
                    info = Solve(jtj, jtr) == null ? -1 : 6;
                    break;
                }

                bool fConv = (chi2 - chi2New) <= ftol * chi2;
                double dNorm = 0, pNorm = 0;
                for (int j = 0; j < n; j++)
                {
                    dNorm += (pNew[j] - p[j]) * (pNew[j] - p[j]);
                    pNorm += pNew[j] * pNew[j];
                }
                bool xConv = Math.Sqrt(dNorm) <= xtol * (Math.Sqrt(pNorm) + xtol);

                p = pNew;
                chi2 = chi2New;
                lambda = Math.Max(lambda / 10, 1e-12);

                if (fConv || xConv)
                {
                    info = (fConv ? 1 : 0) + (xConv ? 2 : 0);
                    break;
                }
            }

            if (iterations > maxIterations)
            {
                iterations = maxIterations;
                info = 5;
            }

            for (int j = 0; j < n; j++) curve.Para[j] = p[j];
        }

        /// <summary>
        /// Solves a·x = b by Gaussian elimination with pivoting; null if a is singular.
        /// </summary>
        private static double[] Solve(double[,] a, double[] b)
        {
            int n = b.Length;
            var m = (double[,])a.Clone();
            var x = (double[])b.Clone();

            double scale = 0;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++) scale = Math.Max(scale, Math.Abs(m[i, j]));
            if (scale == 0) return null;

            for (int col = 0; col < n; col++)
            {
                int piv = col;
                for (int row = col + 1; row < n; row++)
                    if (Math.Abs(m[row, col]) > Math.Abs(m[piv, col])) piv = row;
                if (Math.Abs(m[piv, col]) <= 1e-300 + scale * 1e-15) return null;

                if (piv != col)
                {
                    for (int k = 0; k < n; k++) (m[col, k], m[piv, k]) = (m[piv, k], m[col, k]);
                    (x[col], x[piv]) = (x[piv], x[col]);
                }

                for (int row = col + 1; row < n; row++)
                {
                    var f = m[row, col] / m[col, col];
                    for (int k = col; k < n; k++) m[row, k] -= f * m[col, k];
                    x[row] -= f * x[col];
                }
            }

            for (int row = n - 1; row >= 0; row--)
            {
                var sum = x[row];
                for (int k = row + 1; k < n; k++) sum -= m[row, k] * x[k];
                x[row] = sum / m[row, row];
            }

            return x;
        }
    }

    /// <summary>
    /// Model of a cooling curve: y = Para[0]·exp(Para[1]·t) + Para[2]
    /// (Para[0] the decaying part at t = 0, -1/Para[1] the time constant, Para[2] the rest).
    /// </summary>
    public class Curve
    {
        /// <summary>
        /// x values (time) of the points.
        /// </summary>
        public double[] t_n;

        /// <summary>
        /// y values of the points.
        /// </summary>
        public double[] y_n;

        /// <summary>
        /// Number of points used.
        /// </summary>
        public int m_dat;

        /// <summary>
        /// Number of parameters to fit.
        /// </summary>
        public int n_par;

        public double[] Para;

        public Curve()
        {
            Para = new double[Ordnung];
        }

        /// <summary>
        /// Number of parameters of the model.
        /// </summary>
        public virtual int Ordnung => 3;

        public double Fx(double t) => Fx(t, Para);

        public virtual double Fx(double t, double[] p) => p[0] * Math.Exp(p[1] * t) + p[2];

        /// <summary>
        /// Derivative of Fx(t, p) by p[j].
        /// </summary>
        public virtual double dFx(double t, double[] p, int j)
        {
            return j switch
            {
                0 => Math.Exp(p[1] * t),
                1 => p[0] * t * Math.Exp(p[1] * t),
                2 => 1.0,
                _ => 0.0
            };
        }
    }

    /// <summary>
    /// Straight line y = Para[0] + Para[1]·t.
    /// </summary>
    public class CurveLinear : Curve
    {
        public override int Ordnung => 2;

        public override double Fx(double t, double[] p) => p[0] + p[1] * t;

        public override double dFx(double t, double[] p, int j)
        {
            return j switch
            {
                0 => 1.0,
                1 => t,
                _ => 0.0
            };
        }
    }
}
