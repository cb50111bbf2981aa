/*
 * Extends a measured point with impedance and AC resistance values corrected to a reference
 * temperature.
 */
using System.ComponentModel.DataAnnotations;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;

public class FrslResultExtended : FrslResult
{

	public double? CorrectedImpedance { get; set; }

	public double? CorrectedAcResistance { get; set; }

	public FrslResultExtended()
	{
	}

	/// <summary>
	/// Builds an empty point with only TestFrequency filled in.
	/// </summary>
	public FrslResultExtended(double testFrequency)
	{
		base.TestFrequency = testFrequency;
	}

	/// <summary>
	/// Copies all measured fields through the FrslResult copy constructor; the corrected values
	/// start as null.
	/// </summary>
	public FrslResultExtended(FrslResult result)
		: base(result)
	{
	}
}
