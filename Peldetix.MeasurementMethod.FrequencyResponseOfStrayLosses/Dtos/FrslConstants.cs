/*
 * String identifiers for the FRSL view, its result views and its printable graphs. AllReportGraphs
 * lists the three graphs the thermal printout can offer.
 */
namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;

internal static class FrslConstants
{
	public const string FrslView = "FrslView";

	public const string ResultViewTable = "FRSL-Table";

	public const string ResultViewResistanceGraph = "FRSL-GraphResistance";

	public const string ResultViewInductanceGraph = "FRSL-GraphInductance";

	public const string GraphMeasurementView = "FRSL-GraphMeasurementView";

	public const string GraphMeasured = "FRSL-GraphMeasured";

	public const string GraphCorrected = "FRSL-GraphCorrected";

	/// <summary>
	/// This value is the same as ResultViewInductanceGraph, so a string check for either one
	/// matches both.
	/// </summary>
	public const string GraphInductance = "FRSL-GraphInductance";

	/// <summary>
	/// The array repeats the literal values instead of naming the constants. Renaming a constant
	/// requires updating this list as well.
	/// </summary>
	public static readonly string[] AllReportGraphs = new string[3] { "FRSL-GraphMeasured", "FRSL-GraphCorrected", "FRSL-GraphInductance" };
}
