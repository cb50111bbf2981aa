/*
 * Key figures of the motor current of one transition: recording time, motor run time, inrush
 * current, the motor current integrals and the delay between motor start and DRM transition.
 */
namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;

public class SummaryMotor
{
    public SummaryMotor() { }

    public SummaryMotor(SummaryMotor other)
    {
        MotorTotalRecordingTime = other.MotorTotalRecordingTime;
        MotorTotalTime = other.MotorTotalTime;
        MotorInrushCurrent = other.MotorInrushCurrent;
        MotorMciAcycle = other.MotorMciAcycle;
        MotorMciAsec = other.MotorMciAsec;
        MotorDrmDelayTime = other.MotorDrmDelayTime;
    }

    public double? MotorTotalRecordingTime { get; set; }
    public double? MotorTotalTime { get; set; }
    public double? MotorInrushCurrent { get; set; }
    public double? MotorMciAcycle { get; set; }
    public double? MotorMciAsec { get; set; }
    public double? MotorDrmDelayTime { get; set; }
}
