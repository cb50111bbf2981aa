/*
 * Stores an auto-transformer winding resistance test as a measurement method together with its
 * settings.
 */
using System.ComponentModel.DataAnnotations;
using Peldetix.Measurement.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistanceAuto.DbModels
{
    public class WraMethodModel : MeasurementMethodBase
    {
        public const int ActualMethodVersion = 1;

        public WraMethodModel()
        {
            Kind = MeasurementKind.WRA;
            Title = WraHelpers.Shortname;
            Version = ActualMethodVersion;
        }

        /// <summary>
        /// The copy gets its own settings instance, so changing the clone's settings leaves the
        /// original untouched. Its title comes from the source, not from the short name.
        /// </summary>
        public WraMethodModel(WraMethodModel other) : base(other)
        {
            Kind = MeasurementKind.WRA;
            Title = other.Title;
            Settings = new WraMethodSettings(other.Settings);
        }

        /// <summary>
        /// DefaultSettings creates a new instance on every read, so models never share their
        /// default settings.
        /// </summary>
        [Required] public WraMethodSettings Settings { get; set; } = WraMethodSettings.DefaultSettings;

        public override MeasurementMethodBase Clone() => new WraMethodModel(this);
    }
}
