/*
 * Carries a full FrslMethodSettings object as the payload of an FRSL settings update.
 */
using System.ComponentModel.DataAnnotations;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;

public class FrslSettingsUpdateDto : MeasurementSettingsUpdate
{
	public FrslMethodSettings Settings { get; set; }
}
