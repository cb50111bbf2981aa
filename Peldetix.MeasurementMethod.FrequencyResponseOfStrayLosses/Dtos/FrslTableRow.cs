/*
 * A printable or displayable table row. It combines a measured or empty point with its phase
 * information, its tap indices and labels, and its rated voltages.
 */
using System.Diagnostics.CodeAnalysis;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;

public class FrslTableRow : FrslResultExtended
{
	public PhaseInfo PhaseInfo { get; set; } = new PhaseInfo();

	public int HSideTapIndex { get; set; }

	public int XSideTapIndex { get; set; }

	public string HSideTapLabel { get; set; } = string.Empty;

	public string XSideTapLabel { get; set; } = string.Empty;

	/// <summary>
	/// Phase is read from PhaseInfo on every access, so replacing PhaseInfo changes it. A null
	/// PhaseInfo makes this property throw NullReferenceException.
	/// </summary>
	public string Phase => PhaseInfo.Phase;

	public double? HSideRatedVoltage { get; set; }

	public double? XSideRatedVoltage { get; set; }

	public FrslTableRow()
	{
	}

	/// <summary>
	/// Builds a row that holds only the test frequency, with every measured value null.
	/// </summary>
	public FrslTableRow(int hSideTapIndex, int xSideTapIndex, PhaseInfo phaseInfo, double testFrequency)
		: base(testFrequency)
	{
		PhaseInfo = phaseInfo;
		HSideTapIndex = hSideTapIndex;
		XSideTapIndex = xSideTapIndex;
	}

	/// <summary>
	/// Copies the measured values from the result. Tap labels and rated voltages keep their
	/// defaults until the caller sets them.
	/// </summary>
	public FrslTableRow(FrslResult result, int hSideTapIndex, int xSideTapIndex, PhaseInfo phaseInfo)
		: base(result)
	{
		PhaseInfo = phaseInfo;
		HSideTapIndex = hSideTapIndex;
		XSideTapIndex = xSideTapIndex;
	}
}
