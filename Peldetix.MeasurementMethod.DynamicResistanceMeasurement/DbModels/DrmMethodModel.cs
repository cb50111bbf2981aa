/*
 * Stores a dynamic resistance measurement as a measurement method together with its settings and
 * the optional view settings. Clone goes through the copy constructor, which gives the copy its own
 * settings objects.
 */
using System.ComponentModel.DataAnnotations;
using Peldetix.Measurement.DbModels;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;

public class DrmMethodModel : MeasurementMethodBase
{
    public const int ActualMethodVersion = 1;

    public DrmMethodModel()
    {
        Kind = MeasurementKind.DynamicResistanceMeasurement;
        Title = "DRM";
        Version = ActualMethodVersion;
    }

    public DrmMethodModel(DrmMethodModel other) : base(other)
    {
        Kind = MeasurementKind.DynamicResistanceMeasurement;
        Title = other.Title;
        Settings = new DrmMethodSettings(other.Settings);
        if (other.ViewSettings != null)
        {
            ViewSettings = new DrmMethodViewSettings(other.ViewSettings);
        }
    }

    [Required] public DrmMethodSettings Settings { get; set; } = DrmMethodSettings.DefaultSettings;

    public DrmMethodViewSettings? ViewSettings { get; set; }

    public override MeasurementMethodBase Clone() => new DrmMethodModel(this);
}
