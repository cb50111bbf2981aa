/*
 * Stores a phase-shifting transformer winding resistance test as a measurement method; the
 * settings are those of the winding resistance test.
 */
using System.ComponentModel.DataAnnotations;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.WindingResistance.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistancePst.DbModels
{
    /// <summary>
    /// Method document of the test; both constructors set Kind to WrpsResistance, and Clone goes
    /// through the copy constructor.
    /// </summary>
    public class WrpsMethodModel : MeasurementMethodBase
    {
        public const int ActualMethodVersion = 1;

        public WrpsMethodModel()
        {
            Kind = MeasurementKind.WrpsResistance;
            Title = WrpsHelpers.Shortname;
            // Only a new model gets the current method version; the copy constructor does not set
            // Version itself.
            Version = ActualMethodVersion;
        }

        public WrpsMethodModel(WrpsMethodModel other) : base(other)
        {
            Kind = MeasurementKind.WrpsResistance;
            Title = other.Title;
            // Settings and view settings are copied into new objects, so a clone can be edited
            // without changing its source; a missing ViewSettings stays null in the copy.
            Settings = new WrMethodSettings(other.Settings);
            if (other.ViewSettings != null)
            {
                ViewSettings = new WrpsMethodViewSettings(other.ViewSettings);
            }
        }

        [Required] public WrMethodSettings Settings { get; set; } = WrMethodSettings.DefaultSettings;

        public WrpsMethodViewSettings? ViewSettings { get; set; }

        public override MeasurementMethodBase Clone() => new WrpsMethodModel(this);
    }
}
