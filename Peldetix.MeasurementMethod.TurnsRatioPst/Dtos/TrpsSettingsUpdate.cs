using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;

// Added here because of code analysis warning
#pragma warning disable IDE1006 // Naming Styles

namespace Peldetix.MeasurementMethod.TurnsRatioPst.Dtos;

/// <summary>
/// Carries the TRPS settings in an update; a null Settings value means no settings are sent.
/// </summary>
public class TrpsSettingsUpdate : MeasurementSettingsUpdate
{
    public TrpsMethodSettings? Settings { get; set; }
}
