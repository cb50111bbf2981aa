/*
 * Message type names for FRSL single results, graph results and view results.
 */
namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;

internal static class FrslMessageTypes
{
	public const string FrslResult = "FrslResult";

	public const string FrslGraphResults = "FrslGraphResults";

	public const string FrslViewResults = "FrslViewResults";
}
