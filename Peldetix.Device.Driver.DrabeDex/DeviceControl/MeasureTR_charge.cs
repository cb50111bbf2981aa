/*
 * Collects readings taken while charging and keeps one only when its CHR_1 voltage is a number and
 * not below the highest kept so far, so the list rises in CHR_1.U. Calc turns the kept readings
 * into a CHR_1.U / CHR_2.U ratio, and Init resets the list and the maximum.
 */
using Peldetix.Device.Driver.Lib.Misc;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl;

public class MeasureTR_charge
{
    private readonly List<GotResultWR> MeasureTRduringCharge = new();
    private double Umax;

    public void Init()
    {
        MeasureTRduringCharge.Clear();
        Umax = 0;
    }

    public void AddResult(GotResultWR s)
    {
        var utr = s.CHR_1.U;
        if (double.IsNaN(utr) || utr < Umax) return;
        Umax = utr;
        MeasureTRduringCharge.Add(s);
    }

    public double  Calc()
    {
        // The first kept reading above 10 wins, else the largest above 1, else NaN; kept values
        // 0.5, 3 and 12 give 12.
        var s = MeasureTRduringCharge.FirstOrDefault(s => s.CHR_1.U > 10);
        if (s != null) return s.CHR_1.U / s.CHR_2.U;
        var s1 = MeasureTRduringCharge.Where(s => s.CHR_1.U > 1).MaxBy(s => s.CHR_1.U);
        if (s1 != null) return s1.CHR_1.U / s1.CHR_2.U;
        return double.NaN;
    }
}
