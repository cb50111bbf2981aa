/*
 * One winding tap with a label and an optional rated voltage, plus a shared Unknown placeholder
 * labelled "?" whose voltage is NaN.
 */
namespace Peldetix.TestObject.DbModels;

public class TransformerTap
{
    public string Label { get; set; } = string.Empty;
    public TransformerTap()
    { }
    public TransformerTap(TransformerTap other)
    {
        Label = other.Label;
        RatedVoltage = other.RatedVoltage;
    }
    public double? RatedVoltage { get; set; }
    public static readonly TransformerTap Unknown = new()
    {
        Label = "?",
        RatedVoltage = double.NaN
    };
}
