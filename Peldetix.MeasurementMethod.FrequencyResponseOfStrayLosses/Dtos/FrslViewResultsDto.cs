/*
 * Results for one phase and tap pair as shown in the view, with one extended point per run result
 * and the reference temperature.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;

public class FrslViewResultsDto
{
	public int HSideTapIndex { get; set; }

	public int XSideTapIndex { get; set; }

	public PhaseInfo PhaseInfo { get; set; } = new PhaseInfo();

	/// <summary>
	/// NaN until set, which separates "no reference temperature" from 0 degrees.
	/// </summary>
	public double ReferenceTemperature { get; set; } = double.NaN;

	public List<FrslResultExtended> RunResults { get; set; } = new List<FrslResultExtended>();
}
