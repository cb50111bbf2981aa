using Peldetix.MeasurementMethod.Dtos;

// Added here because of code analysis warning
#pragma warning disable IDE1006 // Naming Styles

namespace Peldetix.MeasurementMethod.TurnsRatio.Dtos;

/// <summary>
/// Carries the TR settings in an update; a null Settings value means no settings are sent.
/// </summary>
public class TrSettingsUpdate : Peldetix.MeasurementMethod.TurnsRatioPst.Dtos.TrpsSettingsUpdate
{
}
