using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Dtos;

/// <summary>
/// Carries new DRM settings; a null Settings value means no settings are sent.
/// </summary>
public class DrmSettingsUpdateDto : MeasurementSettingsUpdate
{
    public DrmSettingsUpdateDto()
    {
        Kind = MeasurementKind.DynamicResistanceMeasurement;
    }

    public DrmMethodSettings? Settings { get; set; }
}
