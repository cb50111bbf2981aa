namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;

/// <summary>
/// The recorded curves of one transition: fast and slow (extended) test current, motor current and
/// transition resistance.
/// </summary>
public enum DrmDataType
{
    DrmFast,
    DrmSlow,
    Motor,
    Resistance
}
