/*
 * Defines the stored configuration of an FRSL measurement method, which has required test settings
 * and optional view settings. The copy constructor builds new settings objects instead of sharing
 * them, and Clone relies on it, so an edited clone never changes the source method.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using Peldetix.Measurement.DbModels;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;

public class FrslMethodModel : MeasurementMethodBase
{
	public const int ActualMethodVersion = 1;

	[Required]
	public FrslMethodSettings Settings { get; set; } = FrslMethodSettings.DefaultSettings;

	public FrslMethodViewSettings? ViewSettings { get; set; }

	public FrslMethodModel()
	{
		base.Kind = MeasurementKind.FRSL;
		base.Title = "FRSL";
		// Version is set to the plain value 1 here and is not taken from ActualMethodVersion.
		base.Version = 1L;
	}

	public FrslMethodModel(FrslMethodModel other)
		: base(other)
	{
		base.Kind = MeasurementKind.FRSL;
		base.Title = other.Title;
		// A new FrslMethodSettings is built so the clone has its own frequency array and
		// temperature settings.
		Settings = new FrslMethodSettings(other.Settings);
		// ViewSettings stays null in the copy when the source has none.
		if (other.ViewSettings != null)
		{
			ViewSettings = new FrslMethodViewSettings(other.ViewSettings);
		}
	}

	public override MeasurementMethodBase Clone()
	{
		return new FrslMethodModel(this);
	}
}
