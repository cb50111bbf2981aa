/*
 * Holds a turns-ratio method's kind, title, version and settings, and builds independent copies
 * through the copy constructor so that a stored method can be edited without changing the
 * original.
 */
using Peldetix.Measurement.DbModels;
using System.ComponentModel.DataAnnotations;

namespace Peldetix.MeasurementMethod.TurnsRatio.DbModels
{
    /// <summary>
    /// Measurement settings for TR
    /// </summary>
    public class TrMethodModel : MeasurementMethodBase, ITurnsRatioMethodModel
    {
        /// <summary>
        /// Actual method version
        /// </summary>
        public const int ActualMethodVersion = 1;

        /// <summary>
        /// Constructor
        /// </summary>
        public TrMethodModel()
        {
            // A new method always starts as the turns-ratio kind, with version 1.
            this.Kind = MeasurementKind.TrRatio;
            this.Title = "TR";
            this.Version = TrMethodModel.ActualMethodVersion;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other"></param>
        public TrMethodModel(TrMethodModel other) : base(other)
        {
            // Kind is set here regardless of the source, so every copy stays the turns-ratio kind.
            this.Kind = MeasurementKind.TrRatio;
            this.Title = other.Title;
            // Settings get a new object, so edits to the copy's settings leave the source
            // untouched.
            this.Settings = new TrpsMethodSettings(other.Settings);
            // When the source has no view settings, the copy keeps its default of null.
            if (other.ViewSettings != null)
            {
                this.ViewSettings = new TrpsMethodViewSettings(other.ViewSettings);
            }
        }

        /// <summary>
        /// Required measurement settings
        /// </summary>
        [Required]
        public TrpsMethodSettings Settings { get; set; } = TrpsMethodSettings.DefaultSettings;

        /// <summary>
        /// Optionale Anzeige Settings
        /// </summary>
        public TrpsMethodViewSettings ViewSettings { get; set; } = null;

        /// <summary>
        /// Clone generic
        /// </summary>
        /// <returns></returns>
        public override MeasurementMethodBase Clone()
        {
            // Lets callers holding only the base type get a full copy of this method.
            return new TrMethodModel(this);
        }

    }

}
