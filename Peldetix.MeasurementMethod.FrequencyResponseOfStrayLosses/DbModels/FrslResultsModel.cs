/*
 * Stores the outcome of an FRSL measurement: phase configurations and run results, both in
 * string-keyed dictionaries, and the indices of the two windings under test.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;

public class FrslResultsModel : MeasurementResultBase
{
	public const int ActualDocumentVersion = 1;

	[Required]
	public Dictionary<string, TurnsRatioPhaseConfiguration> PhaseConfigurations { get; set; } = new Dictionary<string, TurnsRatioPhaseConfiguration>();

	/// <summary>
	/// Both dictionaries start empty rather than null, which satisfies the Required attributes.
	/// </summary>
	[Required]
	public Dictionary<string, FrslRunResult> RunResults { get; set; } = new Dictionary<string, FrslRunResult>();

	public int HSideWindingIndex { get; set; }

	public int XSideWindingIndex { get; set; }

	public FrslResultsModel()
	{
		base.Kind = MeasurementKind.FRSL;
	}

	/// <summary>
	/// Returns the literal 1. It must be kept equal to ActualDocumentVersion whenever either value
	/// changes.
	/// </summary>
	public override int GetActualDocumentVersion()
	{
		return 1;
	}
}
