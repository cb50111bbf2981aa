/*
 * String constants naming meter types, each equal to its identifier.
 */
namespace Peldetix.MeasurementMethod;

public static class MeterType
{
    public const string TrVoltage = "TrVoltage";
    public const string WrCurrent = "WrCurrent";
    public const string MotorCurrent = "MotorCurrent";
}
