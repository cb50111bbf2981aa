/*
 * Holds display choices for the FRSL view: an optional corrected-values flag and the shown phase,
 * which starts as "A".
 */
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;

public class FrslMethodViewSettings
{
	/// <summary>
	/// Null leaves the corrected-display choice unset.
	/// </summary>
	public bool? DisplayCorrected { get; set; }

	public string Phase { get; set; }

	public FrslMethodViewSettings()
	{
		Phase = "A";
	}

	public FrslMethodViewSettings(FrslMethodViewSettings other)
	{
		Phase = other.Phase;
		DisplayCorrected = other.DisplayCorrected;
	}
}
