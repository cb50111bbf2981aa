/*
 * Holds a short-circuit impedance method's kind, title, version and settings; the copy
 * constructor copies settings and view settings rather than sharing them.
 */
using System.ComponentModel.DataAnnotations;
using Peldetix.Measurement.DbModels;

namespace Peldetix.MeasurementMethod.ShortCircuitImpedance.DbModels;

public class SciMethodModel : MeasurementMethodBase
{
    public const int ActualMethodVersion = 1;

    public SciMethodModel()
    {
        Kind = MeasurementKind.SciShortCircuitImpedance;
        Title = "SCI";
        Version = ActualMethodVersion;
    }

    public SciMethodModel(SciMethodModel other) : base(other)
    {
        Kind = MeasurementKind.SciShortCircuitImpedance;
        Title = other.Title;
        Settings = new SciMethodSettings(other.Settings);
        if (other.ViewSettings != null)
        {
            ViewSettings = new SciMethodViewSettings(other.ViewSettings);
        }
    }

    [Required]
    public SciMethodSettings Settings { get; set; } = SciMethodSettings.DefaultSettings;

    public SciMethodViewSettings? ViewSettings { get; set; }

    public override MeasurementMethodBase Clone()
    {
        return new SciMethodModel(this);
    }
}
