/*
 * What the values along an axis stand for, which decides how its labels are formatted: category
 * names, plain numbers, percent, engineering notation or time.
 */
namespace Peldetix.Service.Graphs;

public enum AxisValueType
{
    Number,
    Float,
    Decimal,
    Scaling,
    Percent,
    Temperature,
    /// <summary> Numbers with an SI prefix, e.g. 1.2m for 0.0012. </summary>
    Eng,
    /// <summary> Each whole value is an index into the axis's Values. </summary>
    Category,
    /// <summary> Seconds; a long range is written as minutes and seconds or hours. </summary>
    Time,
    /// <summary> Seconds elapsed since the start of a measurement. </summary>
    TimeInSeconds
}
