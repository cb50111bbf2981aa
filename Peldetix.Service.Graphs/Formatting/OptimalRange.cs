/*
 * Rounds an axis range outward to a step of 1, 2, 2.5 or 5 times a power of ten, so that the
 * range holds about the wished number of intervals and every tick has a short label. A fixed range
 * keeps its bounds and only gets a round step.
 */
namespace Peldetix.Service.Graphs.Formatting;

public class OptimalRange
{
    private static readonly double[] NiceSteps = { 1d, 2d, 2.5d, 5d, 10d };

    public OptimalRange(double minimum, double maximum, double step)
    {
        Minimum = minimum;
        Maximum = maximum;
        Step = step;
    }

    public double Minimum { get; }
    public double Maximum { get; }
    public double Step { get; }

    public int OptimalIntervalCount => Step > 0 ? Math.Max(1, (int)Math.Round((Maximum - Minimum) / Step)) : 1;

    /// <summary>
    /// E.g. 0.13 to 0.97 with 6 intervals gives 0 to 1 in steps of 0.2.
    /// </summary>
    public static OptimalRange GetOptimalRange(GraphAxisRange axisRange, int intervalCount)
    {
        double minimum = axisRange.Minimum;
        double maximum = axisRange.Maximum;
        intervalCount = Math.Max(1, intervalCount);

        // An axis without values keeps the float limits; it gets a plain 0 to 1 range.
        if (!double.IsFinite(minimum) || !double.IsFinite(maximum) || minimum <= float.MinValue || maximum >= float.MaxValue)
        {
            minimum = 0;
            maximum = 1;
        }

        if (maximum < minimum)
            (minimum, maximum) = (maximum, minimum);

        if (maximum - minimum <= 0)
        {
            var spread = minimum == 0 ? 1 : Math.Abs(minimum) * 0.1;
            minimum -= spread;
            maximum += spread;
        }

        var step = GetNiceStep((maximum - minimum) / intervalCount);

        if (axisRange.IsFixRange)
            return new OptimalRange(minimum, maximum, step);

        var optimalMinimum = Math.Floor(minimum / step + 1e-9) * step;
        var optimalMaximum = Math.Ceiling(maximum / step - 1e-9) * step;

        return new OptimalRange(Round(optimalMinimum, step), Round(optimalMaximum, step), step);
    }

    private static double GetNiceStep(double rawStep)
    {
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(rawStep)));
        var normalized = rawStep / magnitude;
        var nice = NiceSteps.First(x => x >= normalized - 1e-9);
        return nice * magnitude;
    }

    /// <summary>
    /// Removes the binary noise that multiplying by the step leaves, e.g. 0.30000000000000004.
    /// </summary>
    private static double Round(double value, double step)
    {
        var decimals = Math.Clamp(RangeFormatterFactory.GetDecimals(step) + 2, 0, 15);
        return Math.Round(value, decimals);
    }
}
