/*
 * Describes one FRSL run: the phase, the tap indices on both sides and the measured results, keyed
 * by test frequency.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Peldetix.Measurement.DbModels;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;

public class FrslRunResult
{
	[Required]
	public string Phase { get; set; } = string.Empty;

	[Required]
	public int HSideTapIndex { get; set; }

	[Required]
	public int XSideTapIndex { get; set; }

	/// <summary>
	/// Keys are exact double frequencies, so a lookup only matches a value that is bit-for-bit
	/// equal, such as 50.0 taken from the settings list.
	/// </summary>
	public Dictionary<double, FrslResult> Results { get; set; } = new Dictionary<double, FrslResult>();

	/// <summary>
	/// Key is computed from Phase and is left out of JSON output.
	/// </summary>
	[JsonIgnore]
	public string Key => CreateKey(Phase);

	/// <summary>
	/// The key is the phase alone. Two runs of the same phase with different taps therefore get the
	/// same key.
	/// </summary>
	public static string CreateKey(string phase)
	{
		return phase;
	}
}
