/*
 * Stores a winding resistance test as a measurement method together with its settings. Clone goes
 * through the copy constructor, which gives the copy its own settings object.
 */
using System.ComponentModel.DataAnnotations;
using Peldetix.Measurement.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistance.DbModels
{
    public class WrMethodModel : MeasurementMethodBase
    {
        public const int ActualMethodVersion = 1;

        public WrMethodModel()
        {
            Kind = MeasurementKind.WindingResistance;
            Title = WrHelpers.Shortname;
            Version = ActualMethodVersion;
        }

        public WrMethodModel(WrMethodModel other) : base(other)
        {
            Kind = MeasurementKind.WindingResistance;
            Title = other.Title;
            Settings = new WrMethodSettings(other.Settings);
        }

        [Required] public WrMethodSettings Settings { get; set; } = WrMethodSettings.DefaultSettings;

        public override MeasurementMethodBase Clone()
        {
            return new WrMethodModel(this);
        }
    }
}
