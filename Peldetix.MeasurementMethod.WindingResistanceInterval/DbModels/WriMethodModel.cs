/*
 * Stores a winding resistance interval test as a measurement method together with its settings.
 */
using System.ComponentModel.DataAnnotations;
using Peldetix.Measurement.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistanceInterval.DbModels;

/// <summary>
/// Stores the test as a measurement method. Kind is fixed to the interval kind in both
/// constructors.
/// </summary>
public class WriMethodModel : MeasurementMethodBase
{
    public const int ActualMethodVersion = 1;

    /// <summary>
    /// Only this constructor assigns the current method version and the short name as title.
    /// </summary>
    public WriMethodModel()
    {
        Kind = MeasurementKind.WrInterval;
        Title = WriHelpers.Shortname;
        Version = ActualMethodVersion;
    }

    public WriMethodModel(WriMethodModel other) : base(other)
    {
        Kind = MeasurementKind.WrInterval;
        Title = other.Title;
        // Copying the settings gives the clone its own settings object, including its own
        // temperature settings, so editing one model leaves the other untouched.
        Settings = new WriMethodSettings(other.Settings);
    }

    [Required] public WriMethodSettings Settings { get; set; } = WriMethodSettings.DefaultSettings;

    public override MeasurementMethodBase Clone() => new WriMethodModel(this);
}
