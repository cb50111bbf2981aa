/*
 * Stores a heat run test as a measurement method together with its settings and the optional view
 * settings. Clone goes through the copy constructor, which gives the copy its own settings objects.
 */
using System.ComponentModel.DataAnnotations;
using Peldetix.Measurement.DbModels;

namespace Peldetix.MeasurementMethod.HeatRunTest.DbModels;

public class HrtMethodModel : MeasurementMethodBase
{
    public const int ActualMethodVersion = 1;

    public HrtMethodModel()
    {
        Kind = MeasurementKind.HeatRunTest;
        Title = "HRT";
        Version = ActualMethodVersion;
    }

    public HrtMethodModel(HrtMethodModel other) : base(other)
    {
        Kind = MeasurementKind.HeatRunTest;
        Title = other.Title;
        Settings = new HrtMethodSettings(other.Settings);
        if (other.ViewSettings != null)
        {
            ViewSettings = new HrtMethodViewSettings(other.ViewSettings);
        }
    }

    [Required] public HrtMethodSettings Settings { get; set; } = HrtMethodSettings.DefaultSettings;

    public HrtMethodViewSettings? ViewSettings { get; set; }

    public override MeasurementMethodBase Clone() => new HrtMethodModel(this);
}
