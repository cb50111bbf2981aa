/*
 * An FRSL result point with an extra flag telling whether its test is still running.
 */
using System.ComponentModel.DataAnnotations;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;

public class FrslMeasurementResultDto : FrslResultExtended
{
	public bool IsTestRunning { get; set; }

	public FrslMeasurementResultDto()
	{
	}

	/// <summary>
	/// Only TestFrequency is set through the base class; every measured value stays null.
	/// </summary>
	public FrslMeasurementResultDto(double testFrequency)
		: base(testFrequency)
	{
	}
}
