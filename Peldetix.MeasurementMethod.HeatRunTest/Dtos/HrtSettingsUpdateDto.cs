using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.HeatRunTest.DbModels;

namespace Peldetix.MeasurementMethod.HeatRunTest.Dtos;

/// <summary>
/// Carries a complete HRT settings object, which is not checked for null here.
/// </summary>
public class HrtSettingsUpdateDto : MeasurementSettingsUpdate
{
    /// <summary>
    /// Gets or sets settings.
    /// </summary>
    /// <value>
    /// The settings.
    /// </value>
    public HrtMethodSettings Settings { get; set; }
}
