/*
 * Carries the graph data for one phase at one HSide/XSide tap pair.
 */
using System.Diagnostics.CodeAnalysis;
using Peldetix.Service.Graphs;
using Microsoft.Extensions.Logging;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;
using Peldetix.MeasurementMethod.Report;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;

public class FrslGraphResultsDto
{
	public string Phase { get; set; } = string.Empty;

	public int HSideTapIndex { get; set; }

	/// <summary>
	/// When built with the parameterless constructor, the XSide index is 1 while the HSide index is
	/// 0.
	/// </summary>
	public int XSideTapIndex { get; set; } = 1;

	public GraphData GraphData { get; set; } = new GraphData();

	public FrslGraphResultsDto()
	{
	}

	/// <summary>
	/// GraphData stays the new empty instance, and the caller fills it in.
	/// </summary>
	public FrslGraphResultsDto(string phase, int hSideTapIndex, int xSideTapIndex)
	{
		Phase = phase;
		HSideTapIndex = hSideTapIndex;
		XSideTapIndex = xSideTapIndex;
	}
}
