/*
 * Stores a magnetic balance test as a measurement method together with its settings and the
 * optional view settings. Clone goes through the copy constructor, which gives the copy its own
 * settings objects.
 */
namespace Peldetix.MeasurementMethod.MagneticBalance.DbModels
{
    using System.ComponentModel.DataAnnotations;

    using Peldetix.Measurement.DbModels;

    public class MbMethodModel : MeasurementMethodBase
    {
        public const int ActualMethodVersion = 1;

        public MbMethodModel()
        {
            Kind    = MeasurementKind.MB;
            Title   = "MB";
            Version = ActualMethodVersion;
        }

        public MbMethodModel(MbMethodModel other) : base(other)
        {
            Kind     = MeasurementKind.MB;
            Title    = other.Title;
            Settings = new MbMethodSettings(other.Settings);
            if(other.ViewSettings != null)
            {
                ViewSettings = new MbMethodViewSettings(other.ViewSettings);
            }
        }

        [Required] public MbMethodSettings Settings { get; set; } = MbMethodSettings.DefaultSettings;

        public MbMethodViewSettings? ViewSettings { get; set; }

        public override MeasurementMethodBase Clone() => new MbMethodModel(this);
    }
}
