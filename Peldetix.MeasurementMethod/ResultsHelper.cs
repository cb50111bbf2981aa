/*
 * Computes the relative deviation of a value from the mean of a sequence, checks that deviation
 * against a tolerance, and halves the mean of a three-element sequence. Results that cannot be
 * computed come back as NaN in the double overloads and as null in the nullable ones.
 */
namespace Peldetix.MeasurementMethod;

public static class ResultsHelper
{
    /// <summary>
    /// A null value gives null; any other value goes to the double overload.
    /// </summary>
    public static double? CalculateDeviation(IEnumerable<double> sequence, double? value)
    {
        if (value == null)
        {
            return null;
        }

        return CalculateDeviation(sequence, value.Value);
    }

    /// <summary>
    /// Returns value / mean - 1. For example, sequence {9, 10, 11} with value 11 gives 11 / 10 - 1
    /// = 0.1. A sequence with zero or one element gives NaN.
    /// </summary>
    public static double CalculateDeviation(IEnumerable<double> sequence, double value)
    {
        // An array passed in is reused, and any other sequence is enumerated only once.
        var sequenceArray = sequence as double[] ?? sequence.ToArray();
        if (sequenceArray.Length <= 1)
        {
            return double.NaN;
        }

        return value / sequenceArray.Average() - 1;
    }

    /// <summary>
    /// Returns null when either input is NaN or missing. For example, -0.03 against 0.05 passes
    /// because only the magnitude is compared.
    /// </summary>
    public static bool? GetDeviationPassed(double? deviation, double maxDeviation)
    {
        if (deviation == null || double.IsNaN(deviation.Value) || double.IsNaN(maxDeviation))
        {
            return null;
        }

        return Math.Abs(deviation.Value) <= maxDeviation;
    }

    /// <summary>
    /// A single element comes back unhalved. Three finite values give mean / 2, so {2, 4, 6} gives
    /// 2. Any other count, or a NaN or infinity, gives NaN.
    /// </summary>
    public static double CalculateHalfAverage(IEnumerable<double> sequence)
    {
        var sequenceArray = sequence as double[] ?? sequence.ToArray();
        if (sequenceArray.Length == 1)
        {
            return sequenceArray[0];
        }

        if (sequenceArray.Length != 3 || sequenceArray.Any(x => !double.IsFinite(x)))
        {
            return double.NaN;
        }

        return sequenceArray.Average() / 2;
    }

    /// <summary>
    /// Same rules as the double overload, but with null where that one returns NaN; a single null
    /// or NaN element gives null.
    /// </summary>
    public static double? CalculateHalfAverage(IEnumerable<double?> sequence)
    {
        var sequenceArray = sequence as double?[] ?? sequence.ToArray();
        if (sequenceArray.Length == 1)
        {
            if (!double.IsNaN(sequenceArray[0] ?? double.NaN))
            {
                return sequenceArray[0];
            }
            return null;
        }

        if (sequenceArray.Length != 3 || sequenceArray.Any(x => x == null || !double.IsFinite(x.Value)))
        {
            return null;
        }

        return sequenceArray.Average() / 2;
    }
}
