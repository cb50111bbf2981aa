/*
 * Fits synthetic cooling data with LevenbergMarquardt and checks the parameters it converges to.
 * Going by the assertions, Para[0] is the amplitude, Para[1] is −1 over the time constant, Para[2]
 * is the remaining offset, and Fx evaluates the fitted curve. CoolingCurve builds the samples and
 * the fixed start guess.
 */
using Peldetix.Device.Driver.Lib.Mathematics;
using Xunit;

namespace Peldetix.Device.Driver.Lib.Tests;

/// <summary>
/// The cooling-curve fit as the heat-run analysis calls it (start guess 5, -1/300, 1).
/// </summary>
public class LevenbergMarquardtTests
{
    private static Curve CoolingCurve(Func<double, double> f, int points, double dt)
    {
        // Samples start at t = 30 and are dt apart. For example, 40 points with dt 45 cover
        // 30..1785 s.
        var t = Enumerable.Range(0, points).Select(i => 30.0 + i * dt).ToArray();
        var curve = new Curve { t_n = t, y_n = t.Select(f).ToArray(), m_dat = t.Length };
        // The number of fitted parameters is taken from the curve's own Ordnung.
        curve.n_par = curve.Ordnung;
        curve.Para[0] = 5;
        curve.Para[1] = -1.0 / 300.0;
        curve.Para[2] = 1;
        return curve;
    }

    [Fact]
    public void Fit_recovers_the_cooling_curve()
    {
        // 18 K decaying with 420 s, 1.5 K left over
        var curve = CoolingCurve(t => 18.0 * Math.Exp(-t / 420.0) + 1.5, 40, 45);
        var lm = new LevenbergMarquardt { curve = curve };

        lm.lm_minimize_der();

        // The tests treat an info value from 1 to 4 as a converged fit.
        Assert.InRange(lm.info, 1, 4);
        Assert.Equal(18.0, curve.Para[0], 6);
        Assert.Equal(420.0, -1.0 / curve.Para[1], 4);
        Assert.Equal(1.5, curve.Para[2], 6);
        // At t = 0 the curve is 18·e⁰ + 1.5 = 19.5.
        Assert.Equal(19.5, curve.Fx(0.0), 6);
    }

    [Fact]
    public void Fit_of_noisy_points_and_of_a_line()
    {
        // +-0.1 K alternating noise: the fit stays close to the true curve
        var curve = CoolingCurve(t => 30.0 * Math.Exp(-t / 900.0) + 0.5 + ((int)(t / 45) % 2 == 0 ? 0.1 : -0.1), 60, 30);
        var lm = new LevenbergMarquardt { curve = curve };
        lm.lm_minimize_der();
        Assert.InRange(lm.info, 1, 4);
        Assert.InRange(-1.0 / curve.Para[1], 850, 950);
        Assert.InRange(curve.Fx(0.0), 30.0, 31.0);

        // Points on y = 2 + 0.5·t, so the fit must return exactly those two coefficients.
        var line = new CurveLinear { t_n = new[] { 0.0, 10, 20, 30 }, y_n = new[] { 2.0, 7, 12, 17 }, m_dat = 4 };
        line.n_par = line.Ordnung;
        var lmLine = new LevenbergMarquardt { curve = line };
        lmLine.lm_minimize_der();
        Assert.InRange(lmLine.info, 1, 4);
        Assert.Equal(2.0, line.Para[0], 6);
        Assert.Equal(0.5, line.Para[1], 6);
    }

    [Fact]
    public void Fit_with_fewer_points_than_parameters_is_refused()
    {
        // Two points for three parameters: info must be 0, and Para[0] stays at the start guess of
        // 5.
        var curve = CoolingCurve(t => 10 * Math.Exp(-t / 100.0), 2, 60);
        var lm = new LevenbergMarquardt { curve = curve };

        lm.lm_minimize_der();

        Assert.Equal(0, lm.info);
        Assert.Equal(5, curve.Para[0]);
    }
}
