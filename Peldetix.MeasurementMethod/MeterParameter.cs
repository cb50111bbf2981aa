/*
 * Holds one meter's value type, target value, start value and formatter, plus an active flag that
 * starts true. The short constructor sets target 0 and a start value with an empty label and NaN.
 * The start value is therefore not a number until SetStartValues replaces both the target and the
 * start value. CanBeNegative keeps its default of false unless it is set.
 */
using System.Diagnostics;

namespace Peldetix.MeasurementMethod;

[DebuggerDisplay("{Label} - {Value}")]
public record MeterValue(string Label, double Value);

[DebuggerDisplay("Label={Label}, ValueType={ValueType}")]
public class MeterParameter
{
    public MeterParameter(string valueType, Func<double, string> valueFormatter)
      : this(valueType, 0d, valueFormatter, new MeterValue(string.Empty, Double.NaN))
    { }

    public MeterParameter(string valueType, double targetValue, Func<double, string> valueFormatter, MeterValue initialValue)
    {
        ValueType = valueType;
        TargetValue = targetValue;
        ValueFormatter = valueFormatter;
        InitialValue = initialValue;
        IsActive = true;
    }

    public string ValueType { get; set; }
    public double TargetValue { get; set; }
    public MeterValue InitialValue { get; set; }
    public bool CanBeNegative { get; set; }
    public bool IsActive { get; set; }
    public Func<double, string> ValueFormatter { get; set; }

    /// <summary>
    /// Wraps the label and start value, which defaults to 0.0, into a new MeterValue. The previous
    /// InitialValue is replaced, not changed in place.
    /// </summary>
    public void SetStartValues(double targetValue, string label, double startValue = 0.0)
    {
        SetStartValues(targetValue, new MeterValue(label, startValue));
    }

    public void SetStartValues(double targetValue, MeterValue initialValue)
    {
        TargetValue = targetValue;
        InitialValue = initialValue;
    }
}
